/*
 * Shows the signed-in account's email or display name, tier, renewal date and license key in a
 * dialog, filling the controls from AccountService.Status through Refresh. Refresh runs once at
 * construction and again whenever the service raises Changed, and that handler is detached when
 * the dialog closes. The refresh button asks the service to re-check entitlements, and sign-out
 * hides the dialog before starting the supplied callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenrania.App.Services;
using Fenrania.Core.Account;

namespace Fenrania.App.Views;

public sealed partial class AccountView : ContentDialog
{
    private readonly AccountService _account;
    private readonly Func<Task> _signOut;

    public AccountView(AccountService account, Func<Task> signOut)
    {
        _account = account;
        _signOut = signOut;
        InitializeComponent();
        Refresh();
        _account.Changed += OnAccountChanged;
        // Detaching on close keeps the service's event from holding this dialog and from updating
        // controls of a dialog that is no longer shown.
        Closed += (_, _) => _account.Changed -= OnAccountChanged;
    }

    private void OnAccountChanged() => Refresh();

    private async void OnRefreshAccount(object sender, RoutedEventArgs e)
    {
        // The button stays disabled with a busy label while the entitlement check is awaited, so
        // repeated clicks cannot start overlapping checks.
        RefreshButton.IsEnabled = false;
        var originalContent = RefreshButton.Content;
        RefreshButton.Content = "Checking…";
        await _account.RefreshEntitlementsAsync();
        RefreshButton.Content = originalContent;
        RefreshButton.IsEnabled = true;
    }

    private void Refresh()
    {
        var status = _account.Status;
        // Falls back from email to display name and then to an empty string, so the text never
        // receives null.
        EmailText.Text = status.Email ?? status.DisplayName ?? string.Empty;
        // Any kind other than Pro or Plus is shown as "Free".
        TierText.Text = status.Kind switch
        {
            AccountKind.Pro => "Pro",
            AccountKind.Plus => "Plus",
            _ => "Free",
        };

        // The renewal line appears only when a renewal time exists; the UTC value is converted to
        // local time and shown as abbreviated month, day and four-digit year.
        if (status.PlusRenewalUtc is { } renewal)
        {
            RenewalText.Text = $"Renews {renewal.ToLocalTime():MMM d, yyyy}";
            RenewalText.Visibility = Visibility.Visible;
        }
        else
        {
            RenewalText.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrEmpty(status.ProLicenseKey))
        {
            LicenseKeyBox.Text = status.ProLicenseKey;
            LicensePanel.Visibility = Visibility.Visible;
        }
        else
        {
            LicensePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCopyLicenseKey(object sender, RoutedEventArgs e)
        => Services.Clip.TryCopy(_account.Status.ProLicenseKey);

    private void OnUpgradeClicked(object sender, RoutedEventArgs e)
        => OpenBrowserLink("https://vendor.example/pricing");

    private void OnManageBillingClicked(object sender, RoutedEventArgs e)
        => OpenBrowserLink("https://vendor.example/account");

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        Hide();
        // The returned task is discarded rather than awaited, so the click handler returns as soon
        // as sign-out starts.
        _ = _signOut();
    }

    private static void OpenBrowserLink(string url)
    {
        try
        {
            // UseShellExecute makes the operating system open the URL with its default handler;
            // without it a URL cannot be started as a process. Any failure is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No-op if browser launch fails.
        }
    }
}
