/*
 * Hosts the installer window. Once content is rendered, it creates the file logger, runs
 * Updater.InstallSquirrel and closes when that finishes. The window's text and progress bar are
 * driven by UpdateProgress, which the updater calls as its progress callback.
 */
using System;
using System.Windows;
using Logs;

namespace SquirrelDownloadInstaller
{
    public partial class MainWindow : System.Windows.Window
    {
        Logger logger;
        
        public MainWindow()
        {
            InitializeComponent();
            this.Title = Settings.TitleExe;
        }

        async private void Window_ContentRendered(object sender, EventArgs e)
        {
            logger = new Logger(Settings.LogsPath);

            logger.Info("Lancement de l'Updater");
            var up = new ClickOnceToSquirrel.Updater(logger, UpdateProgress);
            await up.InstallSquirrel();

            logger.Info("Fin du programme d'installation");
            this.Close();
        }

        // Update the graphical progress and the text message
        public int UpdateProgress(string message, int current_step, int range_start, int range_end)
        {
            // Step 50 in the range 3–90 gives a scale of 0.87 and a total of 3 + 43.5 = 46.5,
            // returned as 46.
            current_step = Math.Max(Math.Min(current_step, 100), 0); // clamp to 0-100
            var percent_scale = ((double)(range_end - range_start))/100;
            var total = percent_scale * current_step + range_start;

            // Squirrel may report progress from worker threads, so the controls are updated
            // through the UI dispatcher. Invoke blocks until the update completes.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                information.Text = message;
                progress_bar.Value = total;

                logger.Info(message + " -> " + total + "%");
            }));

            return (int)total;
        }
    }
}
