/*
 * Writes log lines to one file, appending each line immediately under a lock so that callers on
 * the UI thread and on worker threads do not interleave. The constructor deletes any existing
 * file, so each run starts a fresh log. Every ILogger method, including the Notify and
 * method-trace methods, funnels into log with a fixed priority.
 */
using System;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Security;

namespace Logs
{
    class Logger : ILogger
    {
        private StreamWriter LogFile = null;
        private LogPriority LogLevel = LogPriority.DEBUG; // Default level is DEBUG
        private string LogPath = "";
        private object Mutex = new object();
        public Logger(string path)
        {
            LogPath = path;
            try
            {
                // File.Delete does not throw for a missing file. Other failures, such as a missing
                // directory or a locked file, are swallowed, and the old content then stays and is
                // appended to.
                File.Delete(LogPath);
            }
            catch (Exception)
            {

            }
        }

        ~Logger()
        {
            if (LogFile != null)
            {
                LogFile.Close();
            }
        }

        public void Info(string message)
        {
            log(LogPriority.INFO, message);
        }
        public void Debug(string message)
        {
            log(LogPriority.DEBUG, message);
        }
        public void Trace(string message)
        {
            log(LogPriority.TRACE, message);
        }
        public void Warning(string message)
        {
            log(LogPriority.WARN, message);
        }
        public void Error(string message)
        {
            log(LogPriority.ERROR, message);
        }
        public void Error(string message, Exception exception)
        {
            // Only the stack trace is appended, not the exception's message.
            log(LogPriority.ERROR, message + " StackTrace : \n" + exception.StackTrace);
        }
        public void NotifyInfo(string message)
        {
            log(LogPriority.INFO, message);
        }
        public void NotifyError(string message)
        {
            log(LogPriority.ERROR, message);
        }
        public void MethodCallStart()
        {
            // StackFrame(1) is the frame of the method that called MethodCallStart, so its name is
            // logged.
            log(LogPriority.TRACE, "Method start :" + new System.Diagnostics.StackFrame(1).GetMethod().Name);
        }
        public void MethodCallFinish()
        {
            log(LogPriority.TRACE, "Method finish :" + new System.Diagnostics.StackFrame(1).GetMethod().Name);
        }

        public LogPriority GetLogLevel()
        {
            return LogLevel;
        }
        public void SetLogLevel(LogPriority level)
        {
            LogLevel = level;
        }
        public string GetLogPath()
        {
            return LogPath;
        }

        /// <summary>
        /// On .NET Framework these attributes let the catch below also receive corrupted-state
        /// exceptions, so a write failure never propagates to the caller.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void log(LogPriority priority, String trace)
        {
            lock (Mutex)
            {
                try
                {
                    // Each line reads "[<month/day/year hour:min:sec:ms>][INFO] message". The
                    // priority is printed by its enum name.
                    File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:fff") + "]" + "[" + priority.ToString() + "] " + trace + Environment.NewLine);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("EXCEPTION: " + e.Message + ": " + e.StackTrace.ToString());
                }
            }
        }
    }
}
