/*
 * Fixed installer configuration, namely the window title, log file path, app names and deployment
 * URL, read statically by MainWindow and Updater.
 */
namespace SquirrelDownloadInstaller
{
    internal class Settings
    {
        static public string TitleExe = "Installeur lanrobex connect";
        static public string LogsPath = "C:\\ProgramData\\fensatix\\quatetix\\lanrobex_log.txt";
        static public string SquirrelAppName = "lanrobex-connect";
        static public string Url = "https://deploy.example/lanrobex/";
        static public string ClickonceAppName = "lanrobex connect";
    }
}
