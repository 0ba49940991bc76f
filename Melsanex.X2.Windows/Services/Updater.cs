using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace Melsanex.X2.Windows.Services
{
    /// <summary>
    /// Finds a new X2 with Velopack, downloads it, and applies it when X2 is restarted.
    /// </summary>
    public static class Updater
    {
        // uninstall entry of the retired installer
        const string OldInstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A08B3367-DED6-44A1-90F0-0305F24706C4}_is1";

        /// <summary>Where new releases are published, from the setting X2_UPDATE_URL.</summary>
        public static string Feed => Environment.GetEnvironmentVariable("X2_UPDATE_URL") is { Length: > 0 } url ? url : "https://downloads.example/x2/";

        static UpdateManager? _mgr;
        static UpdateInfo? _ready;
        static int _busy;
        static DateTimeOffset _lastCheck;

        /// <summary>Raised with the version once an update is downloaded and waiting for a restart.</summary>
        public static event Action<string>? Ready;

        static UpdateManager? Mgr
        {
            get
            {
                if (_mgr is not null) return _mgr;
                // If construction throws, _mgr stays null and the next access tries again.
                try { _mgr = new UpdateManager(new SimpleWebSource(Feed)); }
                catch (Exception e) { Log.Error("Updater", e); }
                return _mgr;
            }
        }

        /// <summary>Whether this copy was installed by Velopack and so can update itself.</summary>
        public static bool CanUpdate
        {
            get { try { var m = Mgr; return m is not null && m.IsInstalled; } catch { return false; } }
        }
        public static string? ReadyVersion => _ready?.TargetFullRelease?.Version?.ToString();
        public static DateTimeOffset LastCheck => _lastCheck;

        /// <summary>Check for an update and download it; returns a message to show the user.</summary>
        public static async Task<string> CheckAsync()
        {
            var mgr = Mgr;
            // CanUpdate reads Mgr again; both return the same cached manager once one was made.
            if (mgr is null || !CanUpdate)
                return "This copy of X2 can't update itself. Install X2 from downloads.example/x2 to get updates.";
            if (_ready is not null) return "X2 " + ReadyVersion + " is ready. Restart X2 to update.";
            // _busy is checked and set in one step, so of two simultaneous callers only one gets
            // past this test.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return "Checking…";
            try
            {
                var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
                // The time is recorded only after a successful check, not when it throws.
                _lastCheck = DateTimeOffset.Now;
                if (info is null) return "X2 is up to date";
                await mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
                // Once _ready is set, later checks return the ready message without asking the
                // feed again, until X2 restarts.
                _ready = info;
                Log.Write("Update " + ReadyVersion + " downloaded");
                // Invoked on whatever thread the download finished on, because of
                // ConfigureAwait(false); handlers touching UI must marshal themselves.
                Ready?.Invoke(ReadyVersion ?? "");
                return "X2 " + ReadyVersion + " is ready. Restart X2 to update.";
            }
            catch (Exception e) { Log.Error("Update check", e); return "Couldn't check for updates. Check the internet and try again."; }
            finally { Volatile.Write(ref _busy, 0); }
        }

        /// <summary>Apply the downloaded update and start X2 again.</summary>
        public static bool RestartNow()
        {
            var mgr = Mgr;
            var target = _ready?.TargetFullRelease;
            if (mgr is null || target is null) return false;
            // On success ApplyUpdatesAndRestart exits the process, so returning true is reached
            // only if it returns.
            try { mgr.ApplyUpdatesAndRestart(target); return true; }
            catch (Exception e) { Log.Error("Update restart", e); return false; }
        }

        /// <summary>Check 20 seconds after start, then every four hours until an update is downloaded.</summary>
        public static void StartChecking()
        {
            if (!CanUpdate) return;
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                // The loop ends once an update is downloaded; failed checks just wait four hours
                // and try again.
                while (_ready is null)
                {
                    await CheckAsync().ConfigureAwait(false);
                    if (_ready is not null) break;
                    await Task.Delay(TimeSpan.FromHours(4)).ConfigureAwait(false);
                }
            });
        }

        /// <summary>Whether the retired installer's uninstall entry is still in the registry.</summary>
        public static bool OldInstallThere
        {
            get
            {
                // Only installs that can update themselves report the old entry.
                if (!CanUpdate) return false;
                try
                {
                    foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                    {
                        // The 64-bit view is opened explicitly so the lookup finds the entry
                        // whatever the bitness of this process.
                        using var view = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                        using var key = view.OpenSubKey(OldInstallKey);
                        if (key is not null) return true;
                    }
                }
                catch (Exception e) { Log.Error("Old install check", e); }
                return false;
            }
        }
    }
}
