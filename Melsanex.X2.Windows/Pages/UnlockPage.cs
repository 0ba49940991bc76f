/*
 * Builds the password page shown when a backup file is opened on this PC, with a heading and lead
 * that change when passwordChanged is set. An unlock first turns the typed text into a key through
 * VaultSession. If Windows Hello is available, it must then pass before the file, key, Drive id
 * and time go to the window's OpenVaultAsync. The column's hit-test flag doubles as the busy flag
 * that the button and the Enter key share.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Services;

namespace Melsanex.X2.Windows.Pages;

/// <summary>
/// Asks for the backup password or recovery key when a backup is opened on this PC.
/// </summary>
public static class UnlockPage
{
    public static FrameworkElement Build(MainWindow w, string file, string driveId, DateTimeOffset? time,
        bool passwordChanged = false)
    {
        var heading = passwordChanged ? "Your backup password changed" : "Unlock your backup";
        var lead = passwordChanged
            ? "The newest backup uses a new password. Type it, or the recovery key, once."
            : "Type the backup password you set in X2 on your phone, or your 24-letter recovery key. " +
              "You only do this once on this PC.";

        var password = new PasswordBox
        {
            PlaceholderText = "Backup password or recovery key",
            CornerRadius = new CornerRadius(25), MinHeight = 50,
            Padding = new Thickness(20, 13, 20, 12), FontSize = 15,
            Background = Theme.Brush(Theme.Surface), BorderBrush = Theme.Brush(Theme.Line)
        };

        var status = Gate.Note(Theme.Danger);
        var ring = new ProgressRing { IsActive = false, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center };

        var col = new StackPanel { Spacing = 12 };

        async Task UnlockAsync()
        {
            // Hit tests are off while an unlock runs, but keys still come: a second Enter is ignored.
            if (!col.IsHitTestVisible) return;
            // An empty box stops here, before the page is locked or VaultSession is called.
            if (password.Password.Length == 0)
            {
                status.Text = "Type the password first.";
                return;
            }

            col.IsHitTestVisible = false;
            ring.IsActive = true;
            status.Foreground = Theme.Brush(Theme.Muted);
            status.Text = "Unlocking…";

            try
            {
                var key = await VaultSession.UnlockAsync(file, password.Password);

                // The Hello check comes after the password is accepted, so a wrong password is
                // reported first; if Hello is available but the check fails, the key is dropped
                // and nothing opens.
                if (await Hello.IsAvailableAsync() &&
                    !await Hello.VerifyAsync("Use Windows Hello to open X2 on this PC"))
                {
                    status.Foreground = Theme.Brush(Theme.Danger);
                    status.Text = "Windows Hello is needed to keep X2 locked on this PC.";
                    return;
                }

                await w.OpenVaultAsync(file, key, driveId, time);
            }
            catch (WrongPasswordException)
            {
                // A wrong password or recovery key clears the box and puts focus back in it, so
                // the next try can be typed at once.
                status.Foreground = Theme.Brush(Theme.Danger);
                status.Text = "That password or recovery key doesn't open this backup.";
                password.Password = "";
                password.Focus(FocusState.Programmatic);
            }
            catch (Exception ex)
            {
                Log.Error("Unlock", ex);
                status.Foreground = Theme.Brush(Theme.Danger);
                status.Text = ex.Message;
            }
            finally
            {
                // This runs on every path, including the early return after a failed Hello check,
                // so the page never stays locked.
                col.IsHitTestVisible = true;
                ring.IsActive = false;
            }
        }

        password.KeyDown += async (_, e) =>
        {
            // Enter does the same as the Unlock button; marking it handled stops the key from
            // going on to other handlers.
            if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; await UnlockAsync(); }
        };

        col.Children.Add(password);
        col.Children.Add(Gate.Pill("Unlock", "\uE785", true, () => _ = UnlockAsync()));
        col.Children.Add(ring);
        col.Children.Add(status);

        col.Loaded += (_, _) => password.Focus(FocusState.Programmatic);

        return PageFrame.Build(w, null, Gate.Page(Gate.Tile("\uE8D7"), heading, lead, col), maxWidth: 1100, padding: new Thickness(0));
    }
}
