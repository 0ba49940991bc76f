/*
 * Builds the page that lists Drive backups as clickable cards and downloads the one picked. Every
 * card's click handler shares one progress bar and one status line, and it locks the whole column
 * while its download runs. On success it hands the downloaded file, the item's Id and its Modified
 * time to UnlockPage through the window's Navigate. Rows keep the order of the list as passed in,
 * and only the first one gets the Newest tag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using Melsanex.X2.Core.Backup;
using Melsanex.X2.Windows.Look;
using Melsanex.X2.Windows.Services;

namespace Melsanex.X2.Windows.Pages;

/// <summary>
/// Lists the backups found in Drive. Newest first, so tapping the top row needs no thought.
/// </summary>
public static class ChooseBackupPage
{
    public static FrameworkElement Build(MainWindow w, IReadOnlyList<GoogleDrive.BackupItem> list)
    {
        var col = new StackPanel { Spacing = 10 };
        col.Children.Add(Ui.Text("Your phone's newest backup is at the top. It stays encrypted on this PC.",
            14, color: Theme.Muted));

        // The range runs from 0 to 1, so the download reports progress as a fraction rather than
        // in bytes; the bar stays collapsed until a card is clicked.
        var progress = new ProgressBar
        {
            Minimum = 0, Maximum = 1, Height = 6, MinHeight = 6, CornerRadius = new CornerRadius(3),
            Foreground = Theme.Brush(Theme.Accent), Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 6)
        };
        var status = Ui.Text("", 13, color: Theme.Muted);
        col.Children.Add(progress);
        col.Children.Add(status);

        // Only the first row is tagged; nothing here sorts, so the caller must pass the list
        // newest first.
        var newest = true;
        foreach (var item in list)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(Ui.Icon("\uE753", 22, Theme.Accent));

            var info = new StackPanel();
            info.Children.Add(Ui.Text(item.Modified.ToLocalTime().ToString("dddd d MMMM yyyy, h:mm tt"), 15, true));
            info.Children.Add(Ui.Text(Ui.Size(item.Size), 12, color: Theme.Muted));
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            if (newest)
            {
                var tag = Ui.Pill("Newest", Theme.AccentTint);
                tag.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(tag, 2);
                row.Children.Add(tag);
                newest = false;
            }

            var card = Ui.Card(row, 16, new Thickness(16, 12, 16, 12));
            Ui.Clickable(card, async () =>
            {
                if (w.Drive == null) return;
                // With hit tests off on the whole column, no other card can be clicked while this
                // download runs; the finally block turns them back on whether the download
                // succeeds or fails.
                col.IsHitTestVisible = false;
                progress.Visibility = Visibility.Visible;
                progress.Value = 0;
                status.Text = "Downloading…";

                try
                {
                    // Progress<T> posts each report to the context it was created on, here the UI
                    // thread running the click, so the bar and the text can be set directly; the
                    // second reporter gives received and expected byte counts.
                    var file = await w.Drive.DownloadAsync(item, new Progress<double>(v => progress.Value = v),
                        CancellationToken.None,
                        new Progress<(long received, long expected)>(p =>
                            status.Text = $"Downloading… {Ui.Size(p.received)} of {Ui.Size(p.expected)}"));
                    w.Navigate(() => UnlockPage.Build(w, file, item.Id, item.Modified));
                }
                catch (Exception ex)
                {
                    Log.Error("Download", ex);
                    // On failure the page stays where it is and shows the exception message in
                    // place of the byte counts.
                    status.Text = ex.Message;
                }
                finally
                {
                    col.IsHitTestVisible = true;
                    progress.Visibility = Visibility.Collapsed;
                }
            });
            col.Children.Add(card);
        }

        return PageFrame.Build(w, PageFrame.Title("Choose a backup"), col, maxWidth: 720);
    }
}
