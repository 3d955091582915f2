/*
 * Shows a borderless WPF splash while an application update runs, using a JSON config whose path
 * is the first argument, and exits when the splash window closes. Main builds a Splash, whose
 * constructor reads the config, loads the XAML window and images from embedded resources, fills in
 * the texts and wires up the buttons. After the first render, a 400 ms dispatcher timer polls
 * running processes: the old app's process id, the installer by name, and any newly started copy
 * of the app. The polling moves a phase field through quitting, installing and launching to done,
 * or switches to a failed layout, and glides a progress bar toward a goal set by each phase. Every
 * step is appended to splash.log in the config's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AlviTo.UpdateSplash
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Returns exit code 2 when the config argument is absent or the file does not exist;
            // nothing is logged, because the log location comes from the config path.
            if (args.Length < 1 || !File.Exists(args[0])) return 2;

            Splash splash;
            // Any constructor failure, such as JSON that is not an object or a missing "texts" or
            // "oldPid" key, is logged next to the config and returns 1 before a window is shown.
            try { splash = new Splash(args[0]); }
            catch (Exception ex) { Splash.LogTo(args[0], "init failed: " + ex); return 1; }

            // Closing the splash ends Run, so Main returns 0 whether the update succeeded or the
            // failed layout was closed.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(splash.Window);
            return 0;
        }
    }

    internal sealed class Splash
    {
        public readonly Window Window;

        private readonly string cfgPath;
        private readonly Dictionary<string, object> cfg;
        private readonly Dictionary<string, object> tx;

        /// <summary>
        /// The old instance counts as alive only while a process with this id still has the app's
        /// image name, which guards against the id being reused.
        /// </summary>
        private readonly int oldPid;
        private readonly string appExe;
        private readonly string appName;        // process image name without .exe
        private readonly string installerName;  // from the installer filename, not the app
        private readonly string downloadUrl;
        /// <summary>
        /// Overall deadline in seconds, measured from startedAt; defaults to 600 when the key is
        /// absent.
        /// </summary>
        private readonly double timeoutSeconds;

        private readonly TextBlock uiTitle, uiPhase, uiPercent, uiHint;
        private readonly FrameworkElement uiProgress, uiActions, uiChip, uiClose;
        private readonly Border uiTrack, uiFill;
        private readonly Rectangle uiSpectrum;
        private readonly Button uiRelaunch;
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// A process counts as the relaunched app only if its StartTime is strictly later than
        /// this, so an instance already running at startup never counts.
        /// </summary>
        private readonly DateTime startedAt = DateTime.Now;

        /// <summary>
        /// Phase values are "quitting", "installing", "launching", "done" and "failed"; phaseAt is
        /// reset only by a real change and drives the per-phase time limits.
        /// </summary>
        private string phase = "quitting";
        private DateTime phaseAt = DateTime.Now;
        private bool installerSeen;
        private DateTime? newAppSeenAt;
        private DateTime? doneAt;
        /// <summary>
        /// Displayed progress fraction from 0 to 1; Tick never lets it decrease.
        /// </summary>
        private double shown;
        private bool closing;

        public Splash(string configPath)
        {
            cfgPath = configPath;
            cfg = (Dictionary<string, object>)new JavaScriptSerializer()
                .DeserializeObject(File.ReadAllText(configPath, Encoding.UTF8));
            // UI strings are read through T, which yields "" for an absent key, so a missing text
            // shows blank instead of throwing.
            tx = (Dictionary<string, object>)cfg["texts"];

            oldPid = Convert.ToInt32(cfg["oldPid"]);
            appExe = Str(cfg, "appExe");
            // GetProcessesByName expects the name without its extension, e.g. C:\App\Foo.exe
            // becomes Foo.
            appName = System.IO.Path.GetFileNameWithoutExtension(appExe);
            installerName = System.IO.Path.GetFileNameWithoutExtension(Str(cfg, "installerPath"));
            downloadUrl = Str(cfg, "downloadUrl");
            timeoutSeconds = cfg.ContainsKey("timeoutSeconds") ? Convert.ToDouble(cfg["timeoutSeconds"]) : 600;
            Log("start old=" + oldPid + " installer=" + installerName + " app=" + appExe + " "
                + Str(cfg, "fromVersion") + "->" + Str(cfg, "toVersion"));

            using (Stream xaml = Resource("splash.xaml"))
                Window = (Window)XamlReader.Load(xaml);

            uiTitle = (TextBlock)Find("Title");
            uiPhase = (TextBlock)Find("Phase");
            uiPercent = (TextBlock)Find("Percent");
            uiHint = (TextBlock)Find("Hint");
            uiProgress = (FrameworkElement)Find("ProgressArea");
            uiActions = (FrameworkElement)Find("Actions");
            uiChip = (FrameworkElement)Find("VerChip");
            uiClose = (FrameworkElement)Find("CloseBtn");
            uiTrack = (Border)Find("Track");
            uiFill = (Border)Find("Fill");
            uiSpectrum = (Rectangle)Find("Spectrum");
            uiRelaunch = (Button)Find("RelaunchBtn");

            ((Image)Find("Hero")).Source = Bitmap("hero.jpg");
            Window.Icon = Bitmap("logo.png");

            Window.Title = T("windowTitle");
            uiTitle.Text = T("title");
            // With fromVersion 1.2 and toVersion 1.3 the chip reads "v1.2  →  v1.3"; an empty
            // fromVersion leaves just "v1.3".
            string from = Str(cfg, "fromVersion");
            ((TextBlock)Find("VerText")).Text =
                (from.Length > 0 ? "v" + from + "  →  " : "") + "v" + Str(cfg, "toVersion");
            uiPhase.Text = T("phaseQuitting");
            uiHint.Text = T("hint");
            uiRelaunch.Content = T("relaunch");
            ((Button)Find("DownloadBtn")).Content = T("download");

            ((UIElement)Find("DragBar")).MouseLeftButtonDown += (s, e) =>
            {
                try { Window.DragMove(); } catch { /* can race with a close */ }
            };
            ((Button)Find("MinBtn")).Click += (s, e) => Window.WindowState = WindowState.Minimized;
            ((Button)uiClose).Click += (s, e) => Window.Close();
            ((Button)Find("DownloadBtn")).Click += (s, e) =>
            {
                // https only: the URL comes from the config and is treated as untrusted.
                if (downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    Start(downloadUrl);
                // The window closes even when the URL was not opened, so a non-https URL simply
                // ends the splash.
                Window.Close();
            };
            uiRelaunch.Click += (s, e) => { Start(appExe); Window.Close(); };

            // Shine crossing the fill, loops forever.
            var shine = new DoubleAnimation(-90, 470, TimeSpan.FromMilliseconds(1600))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            ((TranslateTransform)Find("ShineX")).BeginAnimation(TranslateTransform.XProperty, shine);

            // The easing factors in Tick are per tick, so the glide speed depends on this
            // interval.
            timer.Interval = TimeSpan.FromMilliseconds(400);
            // A failing tick is logged and swallowed, so the timer keeps running and the next tick
            // retries.
            timer.Tick += (s, e) => { try { Tick(); } catch (Exception ex) { Log("tick error: " + ex.Message); } };
            // Starting the timer only after the first render means the track usually has a
            // measured width by the first tick.
            Window.ContentRendered += (s, e) => { Window.Activate(); timer.Start(); };
            Window.Closed += (s, e) => Log("closed phase=" + phase);
        }

        // Core verification loop: the splash only declares success after it observes a
        // process named like the app that is not the old one, whose StartTime is AFTER the
        // splash began (i.e. the relaunched app), and that has a window or has been
        // running for more than 6 s.
        private void Tick()
        {
            DateTime now = DateTime.Now;
            double elapsed = (now - startedAt).TotalSeconds;

            bool windowed;
            int newCount = CountNewApp(out windowed);
            if (newCount > 0)
            {
                if (newAppSeenAt == null) { newAppSeenAt = now; Log("new app seen"); }
                // newAppSeenAt is set once, at the first tick that sees a new process, and the 6 s
                // wait runs from there unless a window appears first.
                if (windowed || (now - newAppSeenAt.Value).TotalSeconds > 6)
                {
                    // This can also run from "failed", so a relaunch noticed after a failure still
                    // ends the splash.
                    if (phase != "done")
                    {
                        SetPhase("done");
                        doneAt = now;
                        uiPhase.Text = T("phaseDone");
                        // In the failed layout the progress area is collapsed, so the window
                        // closes at once, without waiting or fading.
                        if (uiProgress.Visibility != Visibility.Visible) { Window.Close(); return; } // failed state up: close at once
                    }
                }
            }

            if (phase == "done")
            {
                // The 700 ms wait lets the bar reach 100% first: at a 0.5 easing factor, the gap
                // halves on each tick.
                if ((now - doneAt.Value).TotalMilliseconds > 700) FadeOutAndClose();
            }
            else if (phase != "failed")
            {
                bool installerRunning = Running(installerName);
                if (installerRunning) installerSeen = true;

                // Precedence: a live old process forces "quitting"; otherwise a running installer
                // means "installing"; once the installer has come and gone, or after 20 s without
                // seeing one, the phase becomes "launching".
                if (OldAlive()) SetPhase("quitting");
                else if (installerRunning) SetPhase("installing");
                else if (installerSeen || elapsed > 20) SetPhase("launching");

                // Because phaseAt changes only on a real transition, the slow text appears after
                // 90 s of continuous installing.
                double phaseSecs = (now - phaseAt).TotalSeconds;
                if (phase == "quitting") uiPhase.Text = T("phaseQuitting");
                else if (phase == "installing") uiPhase.Text = phaseSecs > 90 ? T("phaseSlow") : T("phaseInstalling");
                else if (phase == "launching") uiPhase.Text = T("phaseLaunching");

                // Launching has its own 30 s limit; only when that does not fire is the overall
                // timeout checked.
                if (phase == "launching" && phaseSecs > 30) ShowFailed(T("failedNoLaunch"));
                else if (elapsed > timeoutSeconds) ShowFailed(T("failedTimeout"));
            }

            // Smooth glide toward the phase goal; in 'failed' the bar keeps wherever it was.
            double goal = phase == "quitting" ? 0.18
                        : phase == "installing" ? 0.88
                        : phase == "launching" ? 0.96
                        : phase == "done" ? 1 : shown;
            // The floor snaps the bar to the previous phase's goal if the phase changed before the
            // glide got there.
            double floor = phase == "installing" ? 0.18 : phase == "launching" ? 0.88 : 0;
            // In installing, from 0.18 the next value is 0.18 + (0.88 − 0.18) × 0.012 = 0.1884,
            // which approaches 0.88 without reaching it; in failed, goal equals shown, so the bar
            // freezes.
            double next = shown + (goal - shown) * (phase == "done" ? 0.5 : 0.012);
            // Max with shown keeps the bar monotonic, for example when the phase falls back to
            // quitting; Min caps it at 1.
            shown = Math.Min(1, Math.Max(shown, Math.Max(floor, next)));

            double trackW = uiTrack.ActualWidth;
            if (trackW > 0)
            {
                uiSpectrum.Width = trackW; // iridescence is relative to the full track, clipped by the fill
                uiFill.Width = trackW * shown;
            }
            // Truncates, so 0.999 shows 99% and only done reaches 100%.
            uiPercent.Text = ((int)(shown * 100)) + "%";
        }

        private void ShowFailed(string reason)
        {
            // Once in "failed", Tick skips the phase polling, but it still watches for a new app.
            SetPhase("failed");
            Log("failed: " + reason);
            uiTitle.Text = T("failedTitle");
            uiTitle.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x80));
            uiChip.Visibility = Visibility.Collapsed;
            uiProgress.Visibility = Visibility.Collapsed;
            uiHint.Text = reason;
            uiHint.Foreground = new SolidColorBrush(Color.FromRgb(0xAE, 0xB8, 0xC6));
            uiHint.FontSize = 12.5;
            // Relaunch is offered only if the app executable still exists on disk.
            uiRelaunch.IsEnabled = File.Exists(appExe);
            uiActions.Visibility = Visibility.Visible;
            uiClose.Visibility = Visibility.Visible;
            // Restores the window if it was minimized, so the failure can be seen.
            Window.WindowState = WindowState.Normal;
            Window.Activate();
        }

        private void FadeOutAndClose()
        {
            // Guards against starting a second fade; stopping the timer prevents further ticks
            // during the 260 ms fade.
            if (closing) return;
            closing = true;
            timer.Stop();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260));
            fade.Completed += (s, e) => Window.Close();
            Window.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        private void SetPhase(string p)
        {
            // Tick calls this on every tick, so the early return keeps phaseAt and the log
            // unchanged when the phase repeats.
            if (phase == p) return;
            Log("phase " + phase + " -> " + p);
            phase = p;
            phaseAt = DateTime.Now;
        }

        // A 'new' app = our-name process that is NOT the old one and started AFTER we did.
        private int CountNewApp(out bool hasWindow)
        {
            hasWindow = false;
            int count = 0;
            foreach (Process p in Process.GetProcessesByName(appName))
            {
                // Each process object is disposed, whether or not it was counted.
                using (p)
                {
                    try
                    {
                        // StartTime can throw for processes of other users or processes that have
                        // exited; those are skipped and not counted.
                        if (p.Id == oldPid || p.StartTime <= startedAt) continue;
                        count++;
                        if (p.MainWindowHandle != IntPtr.Zero) hasWindow = true;
                    }
                    catch { /* access denied / already gone */ }
                }
            }
            return count;
        }

        private bool OldAlive()
        {
            try
            {
                // GetProcessById throws when no such process exists, and the catch treats that as
                // gone.
                using (Process p = Process.GetProcessById(oldPid))
                    return !p.HasExited && string.Equals(p.ProcessName, appName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool Running(string name)
        {
            Process[] procs = Process.GetProcessesByName(name);
            // Only existence matters, so the handles are released right away.
            foreach (Process p in procs) p.Dispose();
            return procs.Length > 0;
        }

        private void Start(string target)
        {
            // Shell execution opens a URL in the default browser as well as starting an executable
            // path; failures are only logged.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { Log("start failed: " + target + " " + ex.Message); }
        }

        private object Find(string name) { return Window.FindName(name); }
        private string T(string key) { return Str(tx, key); }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing or null values become "", and others go through ToString, e.g. the number 5
            // becomes "5".
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        private static Stream Resource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        private static BitmapImage Bitmap(string name)
        {
            using (Stream s = Resource(name))
            {
                if (s == null) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole image before the using block disposes the stream;
                // Freeze then makes the bitmap immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = s;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }

        private void Log(string m) { LogTo(cfgPath, m); }
        public static void LogTo(string configPath, string m)
        {
            try
            {
                // Appends a line such as "14:03:07.512 phase quitting -> installing" to splash.log
                // in the config's folder; the empty catch means a logging error never interrupts
                // the splash.
                File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(configPath), "splash.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
