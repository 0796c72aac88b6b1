/*
 * Builds and runs the single window that starts and stops a winvnc session through a repeater. Two
 * panels share the client area: the main view with the repeater, PIN, toggle button, banner and
 * status strip, and a settings view whose fields SaveSettings copies into AppSettings. Discovery
 * results arrive from RepeaterDiscovery on the UI thread and are mirrored into _addresses, which
 * fill the repeater drop-down and its filter. A one-second timer polls WinVncController.IsRunning,
 * and RefreshStatus turns each result into button text, colours and status, so the form follows
 * the process rather than the clicks. Nothing reacts until OnLoad has filled the fields and set
 * _ready.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickCast
{
    public sealed class MainForm : Form
    {
        /// <summary>Port assumed when the repeater is given without one.</summary>
        private const int DefaultRepeaterPort = 5500;

        /// <summary>
        /// Serves as the file name LocateWinVnc probes for and as the label and accessible name of
        /// the path field.
        /// </summary>
        private const string WinVncProcessExe = "winvnc.exe";

        static readonly Color AccentColor = Color.FromArgb(0, 120, 212);
        static readonly Color DangerColor = Color.FromArgb(196, 43, 28);
        static readonly Color RunningColor = Color.FromArgb(16, 124, 16);

        /// <summary>For this long after a start, status reads "Starting…".</summary>
        private static readonly TimeSpan StartTransition = TimeSpan.FromSeconds(2);

        private readonly AppSettings _settings;
        private readonly WinVncController _vnc = new WinVncController();
        private readonly RepeaterDiscovery _browser;
        /// <summary>
        /// Addresses of the current discovery results, in Found order; the drop-down is always
        /// rebuilt or filtered from this list, never from its own Items.
        /// </summary>
        private readonly List<string> _addresses = new List<string>();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread; OnLoad starts it and Cleanup stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        // Two swapped panels rather than a Form pair - it is a single utility window.
        private Panel _mainView, _settingsView;
        private ComboBox _repeaterBox;
        private TextBox _pinBox;
        private Button _toggleButton;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripProgressBar _statusProgress;
        private Panel _banner;
        private Label _bannerLabel;
        private TextBox _exeBox;
        private TextBox _svcBox;
        private TextBox _templateBox;

        /// <summary>
        /// Stays false until OnLoad has filled the fields; until then RefreshStatus and
        /// UpdateToggleState return at once.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// The last IsRunning value seen by RefreshStatus; the toggle click reads it to choose
        /// between Start and Stop.
        /// </summary>
        private bool _running;
        /// <summary>
        /// True only while StopAsync awaits the controller; it keeps the toggle disabled and the
        /// status on "Stopping…".
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Set once the user has agreed to stop, so the second Close passes straight through
        /// OnFormClosing.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// While true, RepeaterBox_TextChanged ignores the TextChanged events raised when code sets
        /// the combo's text or items.
        /// </summary>
        private bool _syncingRepeater;
        /// <summary>
        /// UTC time of the last successful start, which RefreshStatus measures against
        /// StartTransition.
        /// </summary>
        private DateTime _startedAt;
        /// <summary>
        /// The host:port shown in the running status; it stays empty until a start succeeds.
        /// </summary>
        private string _activeEndpoint = string.Empty;

        public MainForm()
        {
            Text = "QuickCast";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 264);
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            _mainView = BuildMainView();
            _settingsView = BuildSettingsView();
            _settingsView.Visible = false;
            Controls.Add(_mainView);
            Controls.Add(_settingsView);

            _settings = AppSettings.Load();
            // BeginInvoke queues each discovery callback onto the UI thread; a callback that
            // arrives before the window handle exists is dropped.
            _browser = new RepeaterDiscovery(a => { if (IsHandleCreated) BeginInvoke(a); });
            // Found is only changed inside marshalled callbacks, so this handler runs on the UI
            // thread and may touch the controls.
            _browser.Found.CollectionChanged += (_, __) => SyncAddresses();
            // Each discovery message replaces whatever the banner shows, as an informational
            // notice.
            _browser.Log += message => Show(InfoBarSeverity.Informational, message);
            _statusTimer.Tick += (_, __) => RefreshStatus();

            // The fields are filled on Load rather than here; FormClosing may cancel a close while
            // a session runs.
            Load += OnLoad;
            FormClosing += OnFormClosing;
        }

        #region Construction

        private Panel BuildMainView()
        {
            var panel = new Panel { Dock = DockStyle.Fill };

            var gear = new Button
            {
                Text = "\uE713", Font = new Font("Segoe MDL2 Assets", 11f),
                FlatStyle = FlatStyle.Flat, Size = new Size(36, 32),
                Location = new Point(308, 10), AccessibleName = "Settings", TabStop = false
            };
            gear.FlatAppearance.BorderSize = 0;
            // Views are switched by visibility alone; the settings fields keep their values
            // between switches.
            gear.Click += (_, __) => { _mainView.Visible = false; _settingsView.Visible = true; };

            var repeaterLabel = new Label
            {
                Text = "Repeater", AutoSize = true,
                Location = new Point(18, 48)
            };
            _repeaterBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Location = new Point(16, 68), Size = new Size(232, 25),
                AccessibleName = "Repeater"
            };
            _repeaterBox.TextChanged += RepeaterBox_TextChanged;
            var discover = new Button
            {
                Text = "Discover", FlatStyle = FlatStyle.Flat,
                Location = new Point(254, 67), Size = new Size(90, 27),
                AccessibleName = "Discover repeaters"
            };
            // A click while a search is still running returns at once, because DiscoverAsync
            // admits only one search at a time.
            discover.Click += async (_, __) => await _browser.DiscoverAsync();

            var pinLabel = new Label
            {
                Text = "PIN", AutoSize = true,
                Location = new Point(18, 104)
            };
            // MaxLength stops typing past five characters, and Start and UpdateToggleState both
            // require exactly five.
            _pinBox = new TextBox
            {
                Location = new Point(16, 124), Size = new Size(140, 23),
                MaxLength = 5, AccessibleName = "PIN"
            };
            _pinBox.KeyPress += PinBox_KeyPress;
            _pinBox.TextChanged += PinBox_TextChanged;

            // Starts disabled; UpdateToggleState enables it once a five-digit PIN and a parseable
            // repeater are present, or while a session runs.
            _toggleButton = new Button
            {
                Text = "Start", FlatStyle = FlatStyle.Flat,
                Location = new Point(16, 158), Size = new Size(328, 38),
                BackColor = AccentColor, ForeColor = Color.White, Enabled = false
            };
            _toggleButton.FlatAppearance.BorderSize = 0;
            _toggleButton.FlatAppearance.MouseOverBackColor = AccentColor;
            _toggleButton.Click += async (_, __) =>
            {
                // _running holds the last polled state, so a click acts on what the button
                // currently shows.
                if (_running) await StopAsync(); else Start();
            };

            // Hidden until Show reveals it; a successful Start hides it again.
            _banner = new Panel { Location = new Point(16, 204), Size = new Size(328, 30), Visible = false };
            _bannerLabel = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0), AutoEllipsis = true
            };
            _banner.Controls.Add(_bannerLabel);

            var statusStrip = new StatusStrip { SizingGrip = false, AccessibleName = "Status" };
            _statusProgress = new ToolStripProgressBar
            {
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
                Visible = false, Width = 72
            };
            _statusLabel = new ToolStripStatusLabel
            {
                Spring = true, TextAlign = ContentAlignment.MiddleLeft,
                Text = "Not running", ForeColor = SystemColors.GrayText
            };
            statusStrip.Items.AddRange(new ToolStripItem[] { _statusProgress, _statusLabel });

            panel.Controls.AddRange(new Control[]
            {
                repeaterLabel, _repeaterBox, discover, pinLabel, _pinBox,
                _toggleButton, _banner, statusStrip, gear
            });
            return panel;
        }

        private Panel BuildSettingsView()
        {
            var panel = new Panel { Dock = DockStyle.Fill };

            var back = new Button
            {
                Text = "\uE72B", Font = new Font("Segoe MDL2 Assets", 11f),
                FlatStyle = FlatStyle.Flat, Size = new Size(36, 32),
                Location = new Point(16, 14), AccessibleName = "Back"
            };
            back.FlatAppearance.BorderSize = 0;
            back.Click += (_, __) =>
            {
                // Settings are saved with the trimmed raw text, and the discovery setter then
                // normalizes it, e.g. " _x._tcp " becomes "_x._tcp.local".
                SaveSettings();
                _browser.ServiceType = _svcBox.Text;
                _settingsView.Visible = false;
                _mainView.Visible = true;
            };

            var title = new Label
            {
                Text = "Settings", Font = new Font("Segoe UI", 12f, FontStyle.Bold), AutoSize = true,
                Location = new Point(58, 20)
            };

            var exeLabel = new Label
            {
                Text = WinVncProcessExe, AutoSize = true,
                Location = new Point(18, 60)
            };
            _exeBox = new TextBox
            {
                Location = new Point(16, 80), Size = new Size(238, 23),
                AccessibleName = WinVncProcessExe
            };
            var browse = new Button
            {
                Text = "Browse", FlatStyle = FlatStyle.Flat,
                Location = new Point(258, 78), Size = new Size(86, 27)
            };
            browse.Click += (_, __) =>
            {
                using (var dialog = new OpenFileDialog { Filter = "winvnc.exe|winvnc.exe|Executables (*.exe)|*.exe" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    _exeBox.Text = dialog.FileName;
                    // A browsed path is saved at once instead of waiting for Back.
                    SaveSettings();
                }
            };

            var svcLabel = new Label
            {
                Text = "Service type", AutoSize = true,
                Location = new Point(18, 116)
            };
            _svcBox = new TextBox
            {
                Location = new Point(16, 136), Size = new Size(328, 23),
                AccessibleName = "Service type"
            };

            var templateLabel = new Label
            {
                Text = "Command", AutoSize = true,
                Location = new Point(18, 172)
            };
            _templateBox = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                Location = new Point(16, 192), Size = new Size(328, 64),
                AccessibleName = "Command"
            };

            panel.Controls.AddRange(new Control[]
            {
                back, title, exeLabel, _exeBox, browse, svcLabel, _svcBox, templateLabel, _templateBox
            });
            return panel;
        }

        #endregion

        #region Behaviour

        private void OnLoad(object sender, EventArgs e)
        {
            // Keeps the initialization from running a second time.
            if (_ready) return;

            var bundled = LocateWinVnc();
            // A bundled winvnc.exe takes priority; otherwise the saved path is used only if that
            // file still exists, else the field is left empty.
            _exeBox.Text = bundled ?? (!string.IsNullOrWhiteSpace(_settings.WinVncPath) && File.Exists(_settings.WinVncPath)
                ? _settings.WinVncPath : string.Empty);
            _svcBox.Text = _settings.ServiceType;
            _templateBox.Text = _settings.CommandTemplate;
            // Suppresses the TextChanged handler while the saved repeater is restored.
            _syncingRepeater = true;
            _repeaterBox.Text = _settings.Repeater;
            _syncingRepeater = false;

            // A missing executable is only a warning here; Start refuses to run until the path
            // points to an existing file.
            if (string.IsNullOrWhiteSpace(_exeBox.Text))
                Show(InfoBarSeverity.Warning, "winvnc.exe not found - set it in Settings.");

            _browser.ServiceType = _svcBox.Text;
            // _ready has to be set before RefreshStatus, which would otherwise return early; that
            // first call also sets the toggle state.
            _ready = true;
            _statusTimer.Start();
            RefreshStatus();
        }

        private void SyncAddresses()
        {
            // Rebuilt from scratch on every change, since Merge can both add and remove endpoints.
            _addresses.Clear();
            foreach (var endpoint in _browser.Found) _addresses.Add(endpoint.Address);

            // Prefill only an empty field - never stomp a repeater the tech has typed.
            if (_addresses.Count == 1 && string.IsNullOrWhiteSpace(_repeaterBox.Text))
            {
                _syncingRepeater = true;
                _repeaterBox.Text = _addresses[0];
                _syncingRepeater = false;
            }

            // Rebuilding from the full list drops any filter RepeaterBox_TextChanged had applied.
            RebuildRepeaterItems();
            UpdateToggleState();
        }

        private void RebuildRepeaterItems()
        {
            _syncingRepeater = true;
            _repeaterBox.Items.Clear();
            foreach (var address in _addresses) _repeaterBox.Items.Add(address);
            _syncingRepeater = false;
        }

        private void RepeaterBox_TextChanged(object sender, EventArgs e)
        {
            // Ignores events raised by code, so a programmatic fill cannot trigger a filter pass.
            if (_syncingRepeater) return;
            var cursor = _repeaterBox.SelectionStart;
            var text = _repeaterBox.Text.Trim();

            if (text.Length == 0 || _addresses.Contains(text))
            {
                RebuildRepeaterItems();
            }
            else
            {
                _syncingRepeater = true;
                _repeaterBox.BeginUpdate();
                _repeaterBox.Items.Clear();
                foreach (var address in _addresses.Where(a => a.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                    _repeaterBox.Items.Add(address);
                _repeaterBox.EndUpdate();
                _syncingRepeater = false;
            }

            // Clearing and refilling Items can move the caret, so it is put back at its old
            // position, capped at the current text length.
            _repeaterBox.SelectionStart = Math.Min(cursor, _repeaterBox.Text.Length);
            UpdateToggleState();
        }

        private void PinBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Blocks every typed character except digits and control keys such as Backspace;
            // pasted text gets past this and is stripped in TextChanged.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        private void PinBox_TextChanged(object sender, EventArgs e)
        {
            // Removes non-digits, e.g. a pasted "12-34" becomes "1234".
            var digits = new string(_pinBox.Text.Where(char.IsDigit).ToArray());
            if (digits != _pinBox.Text)
            {
                var cursor = _pinBox.SelectionStart;
                // Setting Text raises TextChanged again, but on that second pass the text is
                // already all digits, so the loop stops there.
                _pinBox.Text = digits;
                _pinBox.SelectionStart = Math.Min(cursor, digits.Length);
            }
            UpdateToggleState();
        }

        private void Start()
        {
            // The executable is checked only here, not in UpdateToggleState, so Start can be
            // enabled while the path is still wrong.
            var executable = _exeBox.Text.Trim();
            if (!File.Exists(executable))
            {
                Show(InfoBarSeverity.Error, "winvnc.exe not found - set it in Settings.");
                return;
            }

            var pin = _pinBox.Text.Trim();
            if (pin.Length != 5)
            {
                Show(InfoBarSeverity.Error, "PIN must be 5 digits.");
                return;
            }

            string host;
            int port;
            // The combo text is parsed afresh, so a repeater typed by hand works the same as one
            // picked from the list.
            if (!TryParseEndpoint(_repeaterBox.Text, out host, out port))
            {
                Show(InfoBarSeverity.Warning, "Enter a repeater as host or host:port.");
                return;
            }

            // With the default template, PIN 12345 and repeater r.lan give "-autoreconnect
            // ID:12345 -repeater r.lan:5500 -run".
            var arguments = _templateBox.Text
                .Replace("{pin}", pin)
                .Replace("{host}", host)
                .Replace("{port}", port.ToString());

            try
            {
                // The path is passed in on every start, so an edit in Settings takes effect
                // without a restart.
                _vnc.ExecutablePath = executable;
                _vnc.Start(arguments);
                // Endpoint and start time are recorded only once Start has returned without
                // throwing.
                _activeEndpoint = host + ":" + port;
                _startedAt = DateTime.UtcNow;
                _banner.Visible = false;
                // Saving after a successful start keeps the repeater that was actually used.
                SaveSettings();
            }
            catch (Exception ex)
            {
                Show(InfoBarSeverity.Error, ex.Message);
            }
            // Runs on both paths, so the button and status pick up the result at once instead of
            // waiting for the next tick.
            RefreshStatus();
        }

        private async Task StopAsync()
        {
            // Disabling the button first keeps a second click from starting another stop.
            _toggleButton.Enabled = false;
            // Clear the PIN so a stale value cannot leak into the next session.
            _pinBox.Clear();
            _vnc.ExecutablePath = _exeBox.Text.Trim();
            // With _stopping set, RefreshStatus shows "Stopping…" and UpdateToggleState keeps the
            // button disabled during the await.
            _stopping = true;
            RefreshStatus();
            try
            {
                await _vnc.StopAsync();
            }
            catch (Exception ex)
            {
                Show(InfoBarSeverity.Error, ex.Message);
            }
            finally
            {
                // Cleared in finally, so the button comes back even when the stop throws.
                _stopping = false;
                RefreshStatus();
            }

            // Checked after the await, so the banner reports a process that is still alive.
            if (_vnc.IsRunning) Show(InfoBarSeverity.Error, "winvnc did not stop.");
        }

        private async void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing goes ahead at once when the user has already agreed to stop or no session is
            // running; Cleanup stops the timer and saves settings.
            if (_allowClose || !_vnc.IsRunning)
            {
                Cleanup();
                return;
            }

            // The close is cancelled before anything is awaited, because the async handler returns
            // to WinForms at its first await and the form would otherwise close.
            e.Cancel = true;
            var result = MessageBox.Show(
                this, "Stop winvnc before closing?", "Session is running",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (result != DialogResult.Yes) return;

            // StopAsync reports its own errors in the banner; any exception that still escapes is
            // swallowed so the window can close.
            try { await StopAsync(); } catch { }
            _allowClose = true;
            // Close raises FormClosing again, and this time _allowClose lets it through to
            // Cleanup.
            Close();
        }

        private void Cleanup()
        {
            _statusTimer.Stop();
            SaveSettings();
        }

        #endregion

        #region Presentation

        private void SaveSettings()
        {
            // Every field is trimmed except the template, which is saved exactly as typed, line
            // breaks included.
            _settings.WinVncPath = _exeBox.Text.Trim();
            _settings.ServiceType = _svcBox.Text.Trim();
            _settings.CommandTemplate = _templateBox.Text;
            _settings.Repeater = _repeaterBox.Text.Trim();
            _settings.Save();
        }

        private void RefreshStatus()
        {
            if (!_ready) return;

            // Polled on every call, so a winvnc that exits by itself is noticed within one timer
            // tick.
            var running = _vnc.IsRunning;
            // Button text and colours are changed only when the polled state flips.
            if (running != _running)
            {
                _running = running;
                _toggleButton.Text = running ? "Stop" : "Start";
                _toggleButton.BackColor = running ? DangerColor : AccentColor;
                _toggleButton.FlatAppearance.MouseOverBackColor = running ? DangerColor : AccentColor;
            }

            if (_stopping)
            {
                _statusProgress.Visible = true;
                _statusLabel.Text = "Stopping…";
                _statusLabel.ForeColor = SystemColors.ControlText;
            }
            else if (running && DateTime.UtcNow - _startedAt < StartTransition)
            {
                _statusProgress.Visible = true;
                _statusLabel.Text = "Starting…";
                _statusLabel.ForeColor = SystemColors.ControlText;
            }
            else
            {
                _statusProgress.Visible = false;
                _statusLabel.Text = running
                    ? (_activeEndpoint.Length > 0 ? "Running · " + _activeEndpoint : "Running")
                    : "Not running";
                _statusLabel.ForeColor = running ? RunningColor : SystemColors.GrayText;
            }

            UpdateToggleState();
        }

        private void UpdateToggleState()
        {
            if (!_ready) return;
            string host;
            int port;
            // Uses the same PIN-length and endpoint rules as Start, so the button is enabled only
            // when those two checks in Start would pass.
            var ready = _pinBox.Text.Trim().Length == 5
                        && TryParseEndpoint(_repeaterBox.Text, out host, out port);
            // A running session keeps Stop available whatever the inputs hold; only a stop in
            // progress disables it.
            _toggleButton.Enabled = !_stopping && (_running || ready);
        }

        private void Show(InfoBarSeverity severity, string message)
        {
            _bannerLabel.Text = message;
            // Warning and Error have their own colours; any other severity uses the informational
            // ones.
            switch (severity)
            {
                case InfoBarSeverity.Warning: _banner.BackColor = Color.FromArgb(255, 244, 229); _bannerLabel.ForeColor = Color.FromArgb(135, 100, 4); break;
                case InfoBarSeverity.Error: _banner.BackColor = Color.FromArgb(253, 231, 233); _bannerLabel.ForeColor = DangerColor; break;
                default: _banner.BackColor = Color.FromArgb(234, 240, 254); _bannerLabel.ForeColor = Color.FromArgb(0, 63, 158); break;
            }
            _banner.Visible = true;
        }

        #endregion

        #region Static helpers

        /// <summary>
        /// Finds the bundled winvnc.exe by probing upwards from the executable directory, both
        /// directly and under ultravnc/.
        /// </summary>
        private static string LocateWinVnc()
        {
            // Walks from the application directory up to the drive root, and the first match wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                // At each level ultravnc\winvnc.exe is tried before winvnc.exe.
                foreach (var relative in new[] { Path.Combine("ultravnc", WinVncProcessExe), WinVncProcessExe })
                {
                    var candidate = Path.Combine(dir.FullName, relative);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        /// <summary>Splits <c>host</c> or <c>host:port</c> into its parts, defaulting the port.</summary>
        private static bool TryParseEndpoint(string text, out string host, out int port)
        {
            host = string.Empty;
            // The default port is set first, so text without a port keeps 5500.
            port = DefaultRepeaterPort;

            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0) return false;

            // LastIndexOf picks the final colon, e.g. "repeater.lan:5901" gives host
            // "repeater.lan" and port 5901.
            var colon = value.LastIndexOf(':');
            int parsed;
            // The colon must follow at least one character and be followed by an integer; the
            // range check below then refuses ports such as 0 or 70000.
            if (colon > 0 && int.TryParse(value.Substring(colon + 1), out parsed))
            {
                host = value.Substring(0, colon).Trim();
                port = parsed;
            }
            else
            {
                // Without a numeric suffix the whole text is the host, e.g. "repeater.lan" gives
                // port 5500.
                host = value;
            }

            // The host is pasted into a command line; whitespace or quotes would add arguments.
            return host.Length > 0 && port > 0 && port < 65536
                   && !host.Any(ch => char.IsWhiteSpace(ch) || ch == '"');
        }

        #endregion
    }
}
