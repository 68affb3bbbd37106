/*
 * Installs the Squirrel-packaged application and then removes what remains of the earlier
 * ClickOnce install. InstallSquirrel loops, building an optional proxy from the static values of
 * ProxyDialogView, and runs the Squirrel check, download and apply steps, reporting each phase as
 * a slice of one overall progress scale through the update_progress callback. A proxy-related
 * WebException opens the proxy dialog and retries the whole attempt with the new values. Any other
 * failure is logged and ends the method, so ClickOnce cleanup runs only after a successful or
 * skipped install. Errors are logged rather than thrown.
 */
using Squirrel;
using System;
using System.IO;
using System.Net;
using System.Linq;
using Logs;
using System.Threading.Tasks;

namespace ClickOnceToSquirrel
{
    class Updater
    {
        readonly string squirrel_app_name;
        readonly string clickonce_app_name;
        readonly string url;
        readonly ILogger log;     

        /// <summary>
        /// Takes a message, a step from 0 to 100, and the start and end of the overall range that
        /// the step maps into; its int result is ignored here.
        /// </summary>
        readonly Func<string, int, int, int, int> update_progress;

        // loading update info from config
        public Updater(ILogger logger, Func<string, int, int, int, int> update_progress)
        {
            // These values are copied once at construction, so later changes to Settings do not
            // reach this instance.
            squirrel_app_name = SquirrelDownloadInstaller.Settings.SquirrelAppName;
            clickonce_app_name = SquirrelDownloadInstaller.Settings.ClickonceAppName;
            url = SquirrelDownloadInstaller.Settings.Url;
            log = logger;     
            this.update_progress = update_progress;
        }

        public async Task InstallSquirrel()
        {
            try
            {
                
                log.Info(String.Format("URL de deploiement = {0}", url));

                // Repeats only after a proxy error. Each pass rereads the dialog's static values,
                // so settings confirmed in the dialog take effect on the next attempt.
                while (true)
                {
                    WebProxy proxyEx = null;

                    // Le port n'est ajouté à l'adresse que s'il est un nombre non nul
                    string proxyPort = "";
                    int port = 0;
                    // A port text of "8080" gives ":8080". An empty, non-numeric or "0" port adds
                    // nothing, so the address is used without an explicit port.
                    if (int.TryParse(SquirrelDownloadInstaller.ProxyDialogView.GetProxyPort(), out port) && port != 0)
                    {
                        proxyPort = ":" + port;
                    }

                    // Si un proxy spécifique est utilisé, on construit le WebProxy correspondant
                    if (!SquirrelDownloadInstaller.ProxyDialogView.GetIsUsingSystemProxy())
                    {
                        // Credentials si credentials systèmes
                        if (SquirrelDownloadInstaller.ProxyDialogView.GetIsUsingSystemCredentials())
                        {
                            // An address that does not form a valid URI throws here, outside the
                            // inner try, so the outer catch logs the failure and the install ends.
                            proxyEx = new WebProxy
                            {
                                Address = new Uri("http://" + SquirrelDownloadInstaller.ProxyDialogView.GetProxyAddress() + proxyPort),
                                UseDefaultCredentials = true
                            };
                        }
                        // Credentials sinon, en fonction de ce qui a été spécifié
                        else
                        {
                            proxyEx = new WebProxy
                            {
                                Address = new Uri("http://" + SquirrelDownloadInstaller.ProxyDialogView.GetProxyAddress() + proxyPort),
                                UseDefaultCredentials = false,
                                Credentials = new NetworkCredential(SquirrelDownloadInstaller.ProxyDialogView.GetProxyUsername(), SquirrelDownloadInstaller.ProxyDialogView.GetProxyPassword())
                            };
                        }
                    }

                    // Si le proxy a été défini, on l'applique au client à l'origine du check update de squirrel
                    FileDownloader fd = null;

                    if (proxyEx != null)
                    {
                        // The custom WebClient carries the explicit proxy. When the system proxy
                        // is chosen, fd stays null and no custom downloader is handed to
                        // UpdateManager.
                        fd = new FileDownloader(new WebClient() { Proxy = proxyEx });
                    }

                    // Le proxy et l'UpdateManager sont recréés à chaque tentative, avec les paramètres
                    // validés dans la boîte de dialogue du proxy.
                    using (var updateManager = new UpdateManager(url, squirrel_app_name, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fd))
                    {
                        log.Info("Tentative d'installation de l'app Squirrel");
                        try
                        {
                            // The check phase fills 0–3% of the bar, the download fills 3–90% and
                            // the apply step fills 90–100%.
                            var updateInfo = await updateManager.CheckForUpdate(false, (x) => { update_progress("Vérification de l'état du logiciel", x, 0, 3); }, UpdaterIntention.Install);
                            // Squirrel's versioned folder for the target release. Its presence is
                            // used below to detect an existing install.
                            var installDirectory = Path.Combine(updateManager.RootAppDirectory, "app-" + updateInfo.FutureReleaseEntry.Version);

                            bool do_install = true;
                            if (Directory.Exists(installDirectory))
                            {
                                do_install = await Task.Run(() => {
                                    // The folder's size is summed on a worker thread, keeping the
                                    // file walk off the calling UI thread. Installation still
                                    // proceeds if the folder holds under 5,000,000 bytes. For
                                    // example, a 12 MB folder is taken as already installed and
                                    // skipped, while a 2 MB folder is reinstalled.
                                    return new DirectoryInfo(installDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum((file) => file.Length) < 5000000;
                                });
                            }

                            if (do_install)
                            {
                                foreach (var entry in updateInfo.ReleasesToApply)
                                {
                                    log.Info("Installation requise: ");
                                    log.Info(" - Version: " + entry.Version.Version.ToString());
                                    log.Info(" - Nom: " + entry.Filename);
                                    log.Info(" - Taille: " + entry.Filesize);
                                    log.Info(" - Delta: " + entry.IsDelta);
                                }

                                await updateManager.DownloadReleases(updateInfo.ReleasesToApply, (x) => { update_progress("Téléchargement en cours", x, 3, 90); });
                                await updateManager.ApplyReleases(updateInfo, (x) => { update_progress("Installation en cours", x, 90, 100); });

                                log.Info("Création du désinstalleur");
                                await updateManager.CreateUninstallerRegistryEntry();

                                log.Info("Création des raccourcis");
                                // The shortcut target is in the root application directory, not in
                                // the app-<version> folder.
                                var shortcutTarget = updateManager.RootAppDirectory + Path.DirectorySeparatorChar + "lanrobex.exe";
                                updateManager.CreateShortcutsForExecutable(shortcutTarget, ShortcutLocation.Desktop, false, null, null);
                                updateManager.CreateShortcutsForExecutable(shortcutTarget, ShortcutLocation.StartMenu, false, null, null);
                            }
                            else
                            {
                                log.Info("Aucune action à effectuer");
                            }

                            // Both the installed and the skipped paths leave the retry loop here.
                            break;
                        }
                        catch(WebException e)
                        {
                            // Si update manager a eu une erreur de résolutions de proxy
                            if (e.Status == WebExceptionStatus.ProxyNameResolutionFailure || e.Status == WebExceptionStatus.RequestProhibitedByProxy || e.Message.Contains("407"))
                            {
                                // The dialog is modal. Confirming stores new static proxy values,
                                // and cancelling shuts the application down. The continue then
                                // rebuilds the proxy and UpdateManager from the new values.
                                log.Error("Erreur proxy lors du FullInstall de Squirrel: " + e.ToString());
                                SquirrelDownloadInstaller.ProxyDialogView proxyDialog = new SquirrelDownloadInstaller.ProxyDialogView();
                                proxyDialog.ShowDialog();
                                continue;
                            }
                            else
                            {
                                log.Error("Erreur lors du FullInstall de Squirrel: " + e.ToString());
                                // Returning here, rather than breaking, skips the ClickOnce
                                // cleanup after the loop.
                                return;
                            }
                        }
                        catch(Exception e)
                        {
                            log.Error("Erreur lors du FullInstall de Squirrel: " + e.ToString());
                            return;
                        }
                    }
                }
                
                log.Info("Fin d'installation de l'app Squirrel");

                // A null or empty ClickOnce name skips the cleanup entirely.
                if (clickonce_app_name != null && clickonce_app_name.Length > 0)
                {
                    log.Info("Recherche des shortcuts clickonce");
                    var appInfo = ClickOnceAppInfo.Find(clickonce_app_name);
                    if (appInfo != null)
                    {
                        log.Info("Suppression des shortcuts clickonce");
                        var uninstaller = new Uninstaller(log);
                        await Task.Run(() => {
                            // This runs on a worker thread and passes only the last flag as true,
                            // unlike RemoveClickOnce, which passes all four as true.
                            uninstaller.Uninstall(appInfo, false, false, false, true);
                        });
                    }
                    else
                    {
                        log.Info("Shortcuts clickonce non détectés");
                    }
                }
            }
            catch (Exception e)
            {
                // This catches anything thrown outside the inner try, such as a bad proxy URI or a
                // failure during ClickOnce cleanup, so the awaiting caller always resumes
                // normally.
                log.Error("Echec de la fonction d'installation de l'application Squirrel: " + e.ToString());
            }
        }

        public async Task RemoveClickOnce()
        {
            try
            {
                
                log.Info(String.Format("URL de deploiement = {0}", url));

                // The install path is not involved here. The method only looks up the ClickOnce
                // app and, if found, uninstalls it.
                using (var updateManager = new UpdateManager(url, squirrel_app_name, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null))
                {
                    var appInfo = ClickOnceAppInfo.Find(clickonce_app_name);
                    if (appInfo == null)
                    {
                        log.Info("Aucune application ClickOnce trouvée");
                        return;
                    }

                    log.Info("Désinstallation de l'app ClickOnce");
                    var uninstaller = new Uninstaller(log);
                    await Task.Run(() => {
                        // This runs on a worker thread with all four flags set to true.
                        uninstaller.Uninstall(appInfo, true, true, true, true);
                    });
                    log.Info("Désinstallation du clickonce terminée");
                }
            }
            catch (Exception e)
            {
                log.Error("Echec de la fonction de désinstallation de l'application ClickOnce: " + e.ToString());
            }
        }
    }
}
