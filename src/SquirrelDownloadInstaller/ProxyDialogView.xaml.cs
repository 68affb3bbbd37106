/*
 * Modal dialog that collects proxy settings after a proxy failure. Confirmed values are stored in
 * static fields, so they outlive the window and are read by Updater through the static getters.
 * Until a confirm, the defaults are the system proxy with system credentials. Each new dialog
 * resets its controls to those defaults rather than showing the stored values. Cancelling shuts
 * down the whole application.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace SquirrelDownloadInstaller
{
    /// <summary>
    /// Logique d'interaction pour ProxyDialogView.xaml
    /// </summary>
    public partial class ProxyDialogView : Window
    {
        // Variable privée pour savoir si le proxy système doit être utilisé
        private static bool _IsUsingSystemProxy = true;

        // Adresse et port du serveur proxy
        private static string _ProxyAddress = "";
        /// <summary>
        /// Kept as raw text. Updater uses it only when it parses as a nonzero integer.
        /// </summary>
        private static string _ProxyPort = "";

        // Si l'utilisateur doit s'authentifier avec ses credentials
        private static bool _IsUsingSystemCredentials = true;

        // Si l'utilisateur doit s'authentifier sur le proxy, on renseigne ses identifiants spéciaux
        private static string _ProxyUsername = "";
        private static string _ProxyPassword = "";

        /// <summary>
        /// The address, port, credential and login fields start disabled and are enabled only
        /// through the two checkbox handlers.
        /// </summary>
        public ProxyDialogView()
        {
            InitializeComponent();

            IsUsingSystemProxy.IsChecked = true;
            IsUsingSystemCredentials.IsChecked = true;

            ProxyAddress.IsEnabled = false;
            ProxyAddress.Text = "";

            ProxyPort.IsEnabled = false;
            ProxyPort.Text = "";

            IsUsingSystemCredentials.IsEnabled = false;

            Username.IsEnabled = false;
            Username.Text = "";

            Password.IsEnabled = false;
            Password.Password = "";
        }

        // Action when choosing if the system proxy has to be used
        // or a specific proxy address and port
        private void IsUsingSystemProxy_Click(object sender, RoutedEventArgs e)
        {
            if (IsUsingSystemProxy?.IsChecked == true)
            {
                ProxyAddress.IsEnabled = false;
                ProxyAddress.Text = "";

                ProxyPort.IsEnabled = false;
                ProxyPort.Text = "";

                IsUsingSystemCredentials.IsEnabled = false;

                Username.IsEnabled = false;
                Username.Text = "";

                Password.IsEnabled = false;
                Password.Password = "";
            }
            else
            {
                // Choosing a specific proxy enables the address, port and credential checkbox.
                // Username and password stay disabled until system credentials are also unchecked.
                ProxyAddress.IsEnabled = true;
                ProxyAddress.Text = "";

                ProxyPort.IsEnabled = true;
                ProxyPort.Text = "";

                IsUsingSystemCredentials.IsEnabled = true;                

                Username.IsEnabled = false;
                Username.Text = "";

                Password.IsEnabled = false;
                Password.Password = "";
            }
        }

        private void IsUsingSystemCredentials_Click(object sender, RoutedEventArgs e)
        {
            if (IsUsingSystemCredentials?.IsChecked == true)
            {
                Username.IsEnabled = false;
                Username.Text = "";           

                Password.IsEnabled = false;
                Password.Password = "";
            }
            else
            {
                Username.IsEnabled = true;
                Username.Text = "";

                Password.IsEnabled = true;
                Password.Password = "";
            }
        }

        private void textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input is rejected whenever the typed text contains any non-digit. For example, "8a"
            // is blocked, while "80" passes.
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void textBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Disable copy/past/cut operation on the text area
            if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Paste)
            {
                // Blocking paste means text can only arrive by typing, which keeps the digit
                // filter above effective.
                e.Handled = true;
            }
        }

        // Actions to execute when clicking the confirm button
        private void ConfirmCommand_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox, where IsChecked is null, counts as true, which is the
            // system default.
            _IsUsingSystemProxy = IsUsingSystemProxy.IsChecked.HasValue ? (bool)IsUsingSystemProxy.IsChecked : true;
            _ProxyAddress = ProxyAddress.Text;
            _ProxyPort = ProxyPort.Text;
            _IsUsingSystemCredentials = IsUsingSystemCredentials.IsChecked.HasValue ? (bool)IsUsingSystemCredentials.IsChecked : true;
            _ProxyUsername = Username.Text;
            _ProxyPassword = Password.Password;

            this.Close();
        }

        // on cancel, shut down the application
        private void CancelCommand_Click(object sender, RoutedEventArgs e)
        {
            // Shutting down here ends the process, so the updater's retry loop never resumes after
            // a cancel.
            Application.Current.Shutdown();
        }

        // Get parameters
        public static bool GetIsUsingSystemProxy()
        {
            return _IsUsingSystemProxy;
        }

        public static string GetProxyAddress()
        {
            return _ProxyAddress;
        }

        public static string GetProxyPort()
        {
            return _ProxyPort;
        }

        public static bool GetIsUsingSystemCredentials()
        {
            return _IsUsingSystemCredentials;
        }

        public static string GetProxyUsername()
        {
            return _ProxyUsername;
        }

        public static string GetProxyPassword()
        {
            return _ProxyPassword;
        }
    }
}
