/*
 * Runs xUnit tests against real MainForm windows, all on one shared STA thread with its own
 * message loop. The static constructor of Ui points the settings location at a fresh temporary
 * folder and starts that thread. Ui.Run posts each script to the thread and awaits it there. It
 * then stops any running winvnc, closes the form, and passes success or the script's exception
 * back to the blocked test thread. The remaining helpers find controls by AccessibleName or Text,
 * read the status and banner, poll for conditions, and start a standard session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the process environment and the winvnc process name, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickCast.Tests
{
    /// <summary>
    /// Runs scripts against real MainForms on one UI thread with its own message loop, as Program
    /// does, with settings kept in a temporary folder.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Fixed once per process by the static constructor; the tests delete, write or read this
        /// file directly.
        /// </summary>
        public static readonly string SettingsFile;

        /// <summary>
        /// One thread serves every test: Mono's message loop ends badly on a thread that closes
        /// its last window.
        /// </summary>
        private static readonly Control Dispatcher;

        static Ui()
        {
            // The "N" format gives 32 hex digits with no dashes, so each test process gets a
            // folder no earlier run has used.
            var data = Path.Combine(Path.GetTempPath(), "quickcast-tests-" + Guid.NewGuid().ToString("N"));
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // The variable is set before any MainForm exists, because Ui is touched before the
            // first form is created; every form therefore reads and writes this path.
            SettingsFile = Path.Combine(data, "QuickCast", "settings.json");

            // Hands the dispatcher control, or the exception from creating it, from the new thread
            // back to the constructor.
            var ready = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                try
                {
                    var dispatcher = new Control();
                    // Forcing the handle here ties the control to this thread, so BeginInvoke on
                    // it runs work on this thread's loop.
                    dispatcher.CreateControl();
                    ready.SetResult(dispatcher);
                }
                catch (Exception ex)
                {
                    ready.SetException(ex);
                    // Skipping Application.Run lets the thread end once creation has failed.
                    return;
                }
                // Run without a form loops until the process exits; IsBackground keeps this thread
                // from holding the test host open.
                Application.Run();
            }) { IsBackground = true };
            // The apartment state can only be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If this assert throws, the static constructor fails and every later use of Ui throws
            // TypeInitializationException.
            Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(30)), "The UI thread did not start.");
            Dispatcher = ready.Task.Result;
        }

        public static void Run(Func<MainForm, Task> script)
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda is async void, so BeginInvoke returns at its first await. Every
            // exception is therefore caught inside and reported through done, because an async
            // void throw would never reach the test.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var form = new MainForm();
                Exception failure = null;
                try
                {
                    form.Show();
                    await script(form);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // A script may close the form itself, as the closing test does; cleanup only runs
                // while the form is still open.
                if (!form.IsDisposed)
                {
                    // A session still running would make Close ask first.
                    var vnc = new WinVncController { ExecutablePath = Find<TextBox>(form, "winvnc.exe").Text };
                    if (vnc.IsRunning) await vnc.StopAsync();
                    form.Close();
                }
                if (failure == null) done.SetResult(true); else done.SetException(failure);
            }));
            // When the script fails, done.Task.Wait throws an AggregateException that wraps the
            // script's exception.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "The script did not finish.");
        }

        /// <summary>The control of type T whose AccessibleName or Text is the given one.</summary>
        public static T Find<T>(Control root, string name) where T : Control
        {
            // The walk is depth-first, so with duplicate names the first control in tree order
            // wins; First throws when nothing matches.
            return All(root).OfType<T>().First(c => c.AccessibleName == name || c.Text == name);
        }

        public static string Status(MainForm form)
        {
            // Takes the second item of the strip named Status as the status text.
            return Find<StatusStrip>(form, "Status").Items[1].Text;
        }

        /// <summary>The banner's message, or null while it is hidden.</summary>
        public static string Banner(MainForm form)
        {
            // Exactly one AutoEllipsis label is taken to be the banner; Single throws if there are
            // none or several.
            var label = All(form).OfType<Label>().Single(l => l.AutoEllipsis);
            return label.Visible ? label.Text : null;
        }

        /// <summary>Lets the message loop run until the condition holds, for ten seconds at most.</summary>
        public static async Task Until(Func<bool> condition, string failure)
        {
            // Polls every 100 ms. Trace: if the condition is still false at waited = 10000, after
            // 100 delays, the assert fails. Each await yields to the UI loop, so the form keeps
            // processing messages between checks.
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < 10000, failure);
                await Task.Delay(100);
            }
        }

        /// <summary>Starts a session with PIN 12345 on 127.0.0.1:5901 and returns the toggle button.</summary>
        public static async Task<Button> StartSession(MainForm form)
        {
            var toggle = Find<Button>(form, "Start");
            Find<TextBox>(form, "PIN").Text = "12345";
            Find<ComboBox>(form, "Repeater").Text = "127.0.0.1:5901";
            toggle.PerformClick();
            await Until(() => Status(form) == "Running · 127.0.0.1:5901", "The session did not start.");
            return toggle;
        }

        private static IEnumerable<Control> All(Control root)
        {
            // Pre-order recursion: each child is yielded first, followed by all of its
            // descendants.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }
    }

    public sealed class MainFormTests
    {
        public MainFormTests()
        {
            // Each test starts from a first run; one that reloads settings does so within itself.
            if (File.Exists(Ui.SettingsFile)) File.Delete(Ui.SettingsFile);
        }

        [Fact]
        public void StartRunsWinVncWithTheSessionArguments()
        {
            Ui.Run(async form =>
            {
                var toggle = await Ui.StartSession(form);
                Assert.Equal("Stop", toggle.Text);
                var folder = Path.GetDirectoryName(Ui.Find<TextBox>(form, "winvnc.exe").Text);
                // The test expects winvnc.log, next to the executable, to end with the exact
                // arguments of the last launch.
                Assert.Equal("-autoreconnect ID:12345 -repeater 127.0.0.1:5901 -run",
                    File.ReadLines(Path.Combine(folder, "winvnc.log")).Last());
            });
        }

        [Fact]
        public void StopEndsWinVncAndClearsThePin()
        {
            Ui.Run(async form =>
            {
                var toggle = await Ui.StartSession(form);
                toggle.PerformClick();
                await Ui.Until(() => Ui.Status(form) == "Not running", "The session did not stop.");
                Assert.Equal("Start", toggle.Text);
                Assert.Equal(string.Empty, Ui.Find<TextBox>(form, "PIN").Text);
                // No process named winvnc may remain after Stop.
                Assert.Empty(Process.GetProcessesByName("winvnc"));
            });
        }

        [Fact]
        public void StatusNoticesWinVncEndingOutsideQuickCast()
        {
            Ui.Run(async form =>
            {
                var toggle = await Ui.StartSession(form);
                // Ends winvnc from outside the form, so only the form's own monitoring can update
                // the status.
                var kill = new ProcessStartInfo(Ui.Find<TextBox>(form, "winvnc.exe").Text, "-kill") { UseShellExecute = false };
                Process.Start(kill).Dispose();
                await Ui.Until(() => Ui.Status(form) == "Not running", "The status missed the exit.");
                Assert.Equal("Start", toggle.Text);
            });
        }

        [Fact]
        public void StartNeedsFiveDigitsAndAValidRepeater()
        {
            Ui.Run(form =>
            {
                var pin = Ui.Find<TextBox>(form, "PIN");
                var repeater = Ui.Find<ComboBox>(form, "Repeater");
                var start = Ui.Find<Button>(form, "Start");
                repeater.Text = "repeater.lan";
                pin.Text = "12a34";
                // The PIN box drops non-digits, so "12a34" becomes "1234". Four digits are too
                // few, so Start stays disabled.
                Assert.Equal("1234", pin.Text);
                Assert.False(start.Enabled);
                pin.Text = "12345";
                Assert.True(start.Enabled);
                // A space, a quote and a port above 65535 must each disable Start, even with a
                // valid PIN.
                foreach (var invalid in new[] { "repeater lan:5901", "repeater\"lan", "127.0.0.1:70000" })
                {
                    repeater.Text = invalid;
                    Assert.False(start.Enabled, invalid);
                }
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void StartWithoutWinVncShowsTheError()
        {
            Ui.Run(form =>
            {
                Ui.Find<TextBox>(form, "winvnc.exe").Text = "/nonexistent/winvnc.exe";
                Ui.Find<TextBox>(form, "PIN").Text = "12345";
                Ui.Find<ComboBox>(form, "Repeater").Text = "127.0.0.1:5901";
                Ui.Find<Button>(form, "Start").PerformClick();
                // The banner is checked right after the click with no wait, so the error must be
                // shown synchronously.
                Assert.Equal("winvnc.exe not found - set it in Settings.", Ui.Banner(form));
                Assert.Equal("Not running", Ui.Status(form));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void BackSavesTheSettingsThatANewWindowRestores()
        {
            Ui.Run(form =>
            {
                Ui.Find<Button>(form, "Settings").PerformClick();
                Ui.Find<TextBox>(form, "Command").Text = "-id:{pin} -connect {host}::{port}";
                Ui.Find<TextBox>(form, "Service type").Text = "_other._tcp.local";
                Ui.Find<ComboBox>(form, "Repeater").Text = "repeater.lan:5901";
                Ui.Find<Button>(form, "Back").PerformClick();
                // Back must write the file at once, before the window closes.
                Assert.Contains("_other._tcp.local", File.ReadAllText(Ui.SettingsFile));
                return Task.CompletedTask;
            });
            // A second form in the same test loads the file the first one saved; the constructor's
            // delete does not run in between.
            Ui.Run(form =>
            {
                Assert.Equal("-id:{pin} -connect {host}::{port}", Ui.Find<TextBox>(form, "Command").Text);
                Assert.Equal("_other._tcp.local", Ui.Find<TextBox>(form, "Service type").Text);
                Assert.Equal("repeater.lan:5901", Ui.Find<ComboBox>(form, "Repeater").Text);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void BrokenSettingsFileGivesTheDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ui.SettingsFile));
            // The settings file exists but does not parse as JSON.
            File.WriteAllText(Ui.SettingsFile, "not json");
            Ui.Run(form =>
            {
                Assert.Equal(AppSettings.DefaultTemplate, Ui.Find<TextBox>(form, "Command").Text);
                Assert.Equal(AppSettings.DefaultServiceType, Ui.Find<TextBox>(form, "Service type").Text);
                Assert.Equal(string.Empty, Ui.Find<ComboBox>(form, "Repeater").Text);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void ClosingWhileRunningAsksAndYesStopsWinVnc()
        {
            Ui.Run(async form =>
            {
                await Ui.StartSession(form);
                // Mono's MessageBox is a form of its own, answered here from its nested message loop.
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (_, __) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    // Keeps polling until the modal box has appeared.
                    if (box == null) return;
                    answer.Stop();
                    box.DialogResult = DialogResult.Yes;
                };
                var closed = new TaskCompletionSource<int>();
                // Counts winvnc processes at FormClosed, after the Yes answer should have stopped
                // the session.
                form.FormClosed += (_, __) => closed.SetResult(Process.GetProcessesByName("winvnc").Length);
                answer.Start();
                form.Close();
                // Awaiting keeps the script running until the form closes; Run then finds it
                // disposed and skips its own cleanup.
                Assert.Equal(0, await closed.Task);
            });
        }
    }
}
