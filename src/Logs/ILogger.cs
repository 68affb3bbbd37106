using System;

namespace Logs
{
    public interface ILogger
    {
        // Methods
        void Info(string message);
        void Debug(string message);
        void Trace(string message);
        void Warning(string message);
        void Error(string message);
        void Error(string message, Exception exception);

        // Methods de notification
        void NotifyInfo(string message);
        void NotifyError(string message);

        // Méthodes pour donner les entrées et sorties de fonctions
        void MethodCallStart();
        void MethodCallFinish();

        // Methods for level settings
        LogPriority GetLogLevel();
        void SetLogLevel(LogPriority level);
        string GetLogPath();
    }

    /// <summary>
    /// Higher values are more verbose; NONE is 0.
    /// </summary>
    public enum LogPriority
    {
        NONE = 0,       // Rien
        ERROR = 300,    // Erreurs
        WARN = 400,     // Avertissement
        INFO = 600,     // Messages d'information
        DEBUG = 700,    // Messages de debug
        TRACE = 800,    // Trace de l'éxécution
    }
}
