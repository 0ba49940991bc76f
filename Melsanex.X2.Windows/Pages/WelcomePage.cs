/*
 * Builds the welcome page with three ways in: start fresh, open a local .x2share, .x2backup or
 * .zip file, or sign in with Google and list the backups on Drive. The sign-in button is only
 * added when GoogleDrive.IsConfigured is true. Two local helpers share the button column, progress
 * ring, status line and error bar. Working greys out and locks the buttons during a task, and
 * Failed ends the task and shows the error together with the log file path. A successful sign-in
 * stores the drive on the window and moves on to ChooseBackupPage with the list it found.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Services;

namespace Melsanex.X2.Windows.Pages;

/// <summary>
/// The first thing anyone sees. The X2 mark and the ways in.
/// </summary>
public static class WelcomePage
{
    public static FrameworkElement Build(MainWindow w)
    {
        var status = Gate.Note();
        var problem = new InfoBar
        {
            Severity = InfoBarSeverity.Error, IsClosable = true, IsOpen = false,
            Title = "Sign-in didn't finish"
        };
        var ring = new ProgressRing { IsActive = false, Width = 28, Height = 28, Visibility = Visibility.Collapsed };
        var buttons = new StackPanel { Spacing = 12 };

        // The hit-test flag blocks the buttons and the half opacity shows that they are busy;
        // Working(false) also empties the status line, because text defaults to empty.
        void Working(bool on, string text = "")
        {
            buttons.IsHitTestVisible = !on;
            buttons.Opacity = on ? 0.5 : 1;
            ring.IsActive = on;
            ring.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            status.Text = text;
            // Starting new work hides any earlier error and its title so the old message doesn't
            // linger.
            if (on) { problem.IsOpen = false; problem.Title = "Sign-in didn't finish"; }
        }

        // Failed brings the window forward because a sign-in error can arrive while the browser is
        // in front; it leaves problem.Title as it is, so a caller can set a different title first.
        void Failed(string message)
        {
            Working(false);
            problem.Message = message + "\nDetails are in " + Log.File;
            problem.IsOpen = true;
            w.BringToFront();
        }

        buttons.Children.Add(Gate.Pill("Start using X2", "\uE768", true, w.StartFresh));

        buttons.Children.Add(Gate.Pill("Open a shared file or backup", "\uE8E5", false, async () =>
        {
            try
            {
                var picker = new global::Windows.Storage.Pickers.FileOpenPicker
                {
                    SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.Downloads
                };
                picker.FileTypeFilter.Add(".x2share");
                picker.FileTypeFilter.Add(".x2backup");
                picker.FileTypeFilter.Add(".zip");
                // A desktop WinUI app must give the picker its window handle before showing it, or
                // the pick call fails.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(w));
                var file = await picker.PickSingleFileAsync();
                // A cancelled pick returns null and leaves the page untouched, because Working has
                // not been turned on yet.
                if (file == null) return;
                Working(true, "Opening…");
                await w.OpenFileAsync(file.Path);
                Working(false);
            }
            catch (Exception ex) { Failed(ex.Message); }
        }));

        if (GoogleDrive.IsConfigured)
            buttons.Children.Add(Gate.Pill("Have X2 on your phone? Sign in with Google", "\uE753", false, async () =>
            {
                Working(true, "Finish signing in in your browser…");
                try
                {
                    var drive = new GoogleDrive(null, null);

                    // Once the browser is done, come back to the front. The status is set on
                    // the dispatcher, since this can fire off another thread.
                    drive.BrowserDone += () =>
                    {
                        w.BringToFront();
                        w.DispatcherQueue.TryEnqueue(() => status.Text = "Signed in. Getting X2 ready…");
                    };

                    // The five-minute limit covers only the sign-in; when it runs out the token is
                    // cancelled and the OperationCanceledException handler reports a timeout. The
                    // backup listing that follows has no limit.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                    await drive.SignInAsync(cts.Token);
                    w.SetDrive(drive);

                    Working(true, "Looking for your X2 backups…");
                    var list = await drive.ListBackupsAsync(CancellationToken.None);
                    Working(false);

                    // An empty list is treated as a failure, so the user gets steps for making a
                    // backup instead of an empty chooser.
                    if (list.Count == 0)
                    {
                        // The title is set back when new work starts.
                        problem.Title = "No backups found";
                        Failed("Signed in as " + (drive.Email ?? "your Google account") +
                               ", but X2 found no backups there. On your phone open X2, Settings, Backup and restore, " +
                               "and back up to Google Drive with this same account. Then try again.");
                        return;
                    }

                    w.Navigate(() => ChooseBackupPage.Build(w, list));
                }
                catch (OperationCanceledException)
                {
                    Log.Write("Sign-in: timed out");
                    Failed("Sign-in took too long. Try again.");
                }
                catch (Exception ex)
                {
                    Log.Error("Sign-in", ex);
                    Failed(ex.Message);
                }
            }));

        ring.HorizontalAlignment = HorizontalAlignment.Center;

        var col = new List<UIElement> { buttons, ring, status, problem };
        var note = Gate.Note(Theme.Faint);
        note.Text = "No account needed. Your notes stay on this PC, locked to your Windows sign-in.";
        col.Add(note);

        return Gate.Page(Logo(170), "Welcome to X2 Notes",
            "Books, notes, tables, pictures, PDFs and hidden passwords, all in one place.", col.ToArray());
    }

    /// <summary>
    /// The dark or light wordmark is chosen from Theme.Dark when the image is created, and its path
    /// is built from the app's base folder.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Image Logo(double width) => new()
    {
        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Path.Combine(
            AppContext.BaseDirectory, "Assets", Theme.Dark ? "x2_wordmark_dark.png" : "x2_wordmark.png"))),
        Width = width,
        HorizontalAlignment = HorizontalAlignment.Center
    };
}
