using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Services;

namespace Melsanex.X2.Windows.Pages;

/// <summary>
/// The gate shown before X2 opens. With Windows Hello turned on it asks for it first,
/// and it tries to open as soon as the page shows.
/// </summary>
public static class LockPage
{
    public static FrameworkElement Build(MainWindow w)
    {
        var status = Gate.Note();
        // Guards against the Loaded event and the button both starting an unlock at once.
        var unlocking = false;

        async Task UnlockAsync()
        {
            if (unlocking) return;
            unlocking = true;
            try
            {
                // With Hello off this check is skipped and the remembered key is tried straight
                // away.
                if (w.State.UseHello && !await Hello.VerifyAsync("Unlock X2"))
                {
                    status.Text = "Not unlocked. Try again.";
                    return;
                }
                status.Text = "Opening…";
                // A declined Hello prompt returns before this, so the key is never tried without
                // the check.
                await w.UnlockRememberedAsync();
            }
            catch (NeedsPasswordException)
            {
                // The key on this PC doesn't open the backup, so ask for the password again.
                w.Show(() => UnlockPage.Build(w, w.State.BackupFile, w.State.DriveFileId, w.State.BackupTime,
                    passwordChanged: false));
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { unlocking = false; }
        }

        var unlock = Gate.Pill(w.State.UseHello ? "Unlock with Windows Hello" : "Open X2",
            "\uE785", true, () => _ = UnlockAsync());

        var page = Gate.Page(Gate.Tile("\uE72E"),
            "X2 is locked",
            w.State.UseHello ? "Use your face, fingerprint or PIN to open your Books." : null,
            unlock, status);

        // Unlocking starts as soon as the page shows; the button is for retrying after a failure
        // or a cancelled prompt.
        page.Loaded += (_, _) => _ = UnlockAsync();
        return page;
    }
}
