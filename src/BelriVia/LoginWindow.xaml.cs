/*
 * Lets the user sign in or register with email and password, stores the returned token and email
 * in Api and App, then replaces itself with MainWindow. Both handlers validate input locally, show
 * progress and errors in ErrorText and await the Api call. The backdrop blur is applied once the
 * window has loaded.
 */
using System.Windows;
using System.Windows.Input;

namespace BelriVia
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => EnableBlur();
        }

        private void EnableBlur()
        {
            // Any exception from the backdrop is written to the console, and the window keeps
            // working without blur.
            try { Backdrop.Apply(this); }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }

        private void DragMove(object sender, MouseButtonEventArgs e)
        {
            // This calls the parameterless Window.DragMove, which throws unless the left button is
            // down, so the drag starts only on the left button.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
        }

        private async void Login(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text.Trim();
            var pass  = PasswordBox.Password;
            // The email is trimmed but the password is not, so spaces inside a password count,
            // while an all-whitespace password is rejected.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass)) {
                ShowError("E-Mail und Passwort eingeben."); return;
            }
            ErrorText.Text = "Anmeldung läuft...";
            var result = await Api.LoginAsync(email, pass);
            // A null result is reported as wrong credentials, whatever the cause.
            if (result == null) { ShowError("Login fehlgeschlagen. E-Mail oder Passwort falsch."); return; }
            // Api gets the token for later requests and App keeps it for the rest of the UI; all
            // four assignments happen before MainWindow is created.
            Api.Token            = result.token;
            App.CurrentUserToken = result.token;
            App.CurrentUserEmail = result.email;
            App.IsLoggedIn       = true;
            OpenMainWindow();
        }

        private async void Register(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text.Trim();
            var pass  = PasswordBox.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass)) {
                ShowError("E-Mail und Passwort eingeben."); return;
            }
            // The minimum length of six characters applies only to registration; login accepts any
            // nonblank password.
            if (pass.Length < 6) { ShowError("Passwort mindestens 6 Zeichen."); return; }
            ErrorText.Text = "Registrierung läuft...";
            var result = await Api.RegisterAsync(email, pass);
            if (result == null) { ShowError("Registrierung fehlgeschlagen. E-Mail bereits vergeben?"); return; }
            Api.Token            = result.token;
            App.CurrentUserToken = result.token;
            App.CurrentUserEmail = result.email;
            App.IsLoggedIn       = true;
            OpenMainWindow();
        }

        private void OpenMainWindow()
        {
            // The new window is shown before this one closes, so at least one window stays open
            // throughout.
            var win = new MainWindow();
            win.Show();
            Close();
        }
    }
}
