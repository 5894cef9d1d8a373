/*
 * Runs a sign-in dialog offering an email one-time-code flow and external provider sign-in, all
 * through the AccountService passed to the constructor. The email flow has two steps: a successful
 * send stores the trimmed address in _pendingEmail and swaps the email panel for the code panel,
 * and verifying pairs that stored address with the entered code. Each account call is wrapped in
 * SetBusy so the buttons and boxes are disabled while it runs. A failed result shows its message,
 * or a fallback text, and keeps the dialog open; a successful verify or provider sign-in hides it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Fenrania.App.Services;
using Fenrania.Core.Account;

namespace Fenrania.App.Views
{
    /// <summary>The optional sign-in dialog.</summary>
    public sealed partial class LoginSplash : ContentDialog
    {
        private readonly AccountService _account;
        /// <summary>
        /// Holds the address the last code was sent to. It stays null until a send succeeds,
        /// OnChangeEmail resets it, and OnVerify refuses to run while it is null.
        /// </summary>
        private string? _pendingEmail;

        public LoginSplash(AccountService account)
        {
            _account = account;
            InitializeComponent();

            // This only reveals the warning; the sign-in controls stay enabled either way.
            if (!_account.IsPlatformConfigured)
            {
                ConfigWarning.Visibility = Visibility.Visible;
            }
        }

        // ── Email OTP flow ──────────────────────────────

        private async void OnSendCode(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text?.Trim() ?? "";
            if (email.Length == 0)
            {
                ShowError("Enter your email address.");
                return;
            }

            // Clears any earlier error before the call, so a stale message is not left next to the
            // new result.
            ShowError(null);
            SetBusy(true);
            var result = await _account.SignInEmailAsync(email);
            SetBusy(false);

            if (!result.Succeeded)
            {
                ShowError(result.Message ?? "Couldn't send the code. Try again.");
                return;
            }

            // Set only after success, so a failed send leaves the dialog on the email step with no
            // pending address.
            _pendingEmail = email;
            OtpHint.Text = $"We sent a 6-digit code to {email}.";
            EmailStep.Visibility = Visibility.Collapsed;
            OtpStep.Visibility = Visibility.Visible;
            CodeBox.Focus(FocusState.Programmatic);
        }

        private async void OnVerify(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text?.Trim() ?? "";
            if (code.Length == 0)
            {
                ShowError("Enter the 6-digit code.");
                return;
            }
            if (_pendingEmail == null)
            {
                ShowError("Send a code first.");
                return;
            }

            ShowError(null);
            SetBusy(true);
            var result = await _account.VerifyEmailAsync(_pendingEmail, code);
            SetBusy(false);

            if (!result.Succeeded)
            {
                ShowError(result.Message ?? "That code didn't work. Try again.");
                return;
            }
            Hide();
        }

        private void OnNotNow(object sender, RoutedEventArgs e) => Hide();

        private void OnChangeEmail(object sender, RoutedEventArgs e)
        {
            // Returns early while SetBusy has disabled the controls, so the panels do not switch
            // back while a send or verify is still running.
            if (!ChangeEmailButton.IsEnabled) return;
            ShowError(null);
            _pendingEmail = null;
            CodeBox.Text = "";
            OtpStep.Visibility = Visibility.Collapsed;
            EmailStep.Visibility = Visibility.Visible;
            EmailBox.Focus(FocusState.Programmatic);
        }

        // ── Providers ──────────────────────────────────────────

        private async void OnDiscord(object sender, RoutedEventArgs e) =>
            await RunProviderAsync(() => _account.SignInProviderAsync("discord"));

        private async void OnGoogle(object sender, RoutedEventArgs e) =>
            await RunProviderAsync(() => _account.SignInProviderAsync("google"));

        private async void OnApple(object sender, RoutedEventArgs e) =>
            await RunProviderAsync(() => _account.SignInProviderAsync("apple"));

        private async void OnSteam(object sender, RoutedEventArgs e) =>
            await RunProviderAsync(() => _account.SignInSteamAsync());

        /// <summary>
        /// Shared by all four provider handlers. The delegate defers the sign-in until the error is
        /// cleared and the controls are disabled, so each handler differs only in which call it
        /// starts.
        /// </summary>
        private async Task RunProviderAsync(Func<Task<AuthResult>> call)
        {
            ShowError(null);
            SetBusy(true);
            var result = await call();
            SetBusy(false);

            if (!result.Succeeded)
            {
                ShowError(result.Message ?? "Sign-in didn't complete.");
                return;
            }
            Hide();
        }

        // ── Helpers ─────────────────────────────────────────────

        private void SetBusy(bool busy)
        {
            var enabled = !busy;
            SendCodeButton.IsEnabled = enabled;
            VerifyButton.IsEnabled = enabled;
            ChangeEmailButton.IsEnabled = enabled;
            DiscordButton.IsEnabled = enabled;
            GoogleButton.IsEnabled = enabled;
            AppleButton.IsEnabled = enabled;
            SteamButton.IsEnabled = enabled;
            EmailBox.IsEnabled = enabled;
            CodeBox.IsEnabled = enabled;
        }

        private void OnEmailBoxKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Checking the button's enabled state makes Enter do nothing while a call is busy, so
            // a second send cannot start over the first; marking the key handled keeps it from
            // reaching the dialog.
            if (e.Key == Windows.System.VirtualKey.Enter && SendCodeButton.IsEnabled)
            {
                e.Handled = true;
                OnSendCode(sender, new RoutedEventArgs());
            }
        }

        private void OnCodeBoxKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter submits the code the same way clicking Verify would, and only when Verify is
            // enabled.
            if (e.Key == Windows.System.VirtualKey.Enter && VerifyButton.IsEnabled)
            {
                e.Handled = true;
                OnVerify(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// A null or empty message hides the error text; any other message fills it and makes it
        /// visible.
        /// </summary>
        private void ShowError(string? message)
        {
            ErrorText.Text = message ?? "";
            ErrorText.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
