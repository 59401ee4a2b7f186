/*
 * Holds the state of one remote desktop viewer launch, turns it into display text, and runs a
 * borderless, always-on-top strip that tracks the viewer's window. RemoteUiText builds titles,
 * subtitles and file-button wording from a LaunchRecord, cleaning labels and hiding values that
 * look like internal identifiers. The toolbar form polls every 400 ms. Each poll refreshes the
 * viewer process and finds its top-level window; on the first successful pass it strips the
 * window's caption and frame, then keeps the window below the strip and sizes the strip to sit
 * just above it within the screen's working area. Status text follows the record's ConnectedMs and
 * FirstFrameMs, and the file and close actions hand off to Program methods with the record and the
 * log folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LanviLor.RdpFastPath
{
    /// <summary>
    /// Mutable state for one viewer launch. In this file the toolbar reads Pid, Process,
    /// WindowTitle, the timing fields and the file-transfer flag, and RemoteUiText reads the
    /// business, seat, title and route fields.
    /// </summary>
    sealed class LaunchRecord
    {
        /// <summary>
        /// Process id compared with the owner of each top-level window when searching for the
        /// viewer window.
        /// </summary>
        public int Pid;
        /// <summary>
        /// Polled by the toolbar on each tick; once HasExited is true the toolbar hands off to the
        /// fallback path and closes itself.
        /// </summary>
        public Process Process;
        public bool PreviewMode;
        public IntPtr WrapperHwnd;
        public string HostPort;
        public string RequestId;
        public string SessionId;
        public string PeerId;
        public string BusinessId;
        public string SelectedSid;
        public string SelectedSeatId;
        public string SelectedSeatLabel;
        public string TransportId;
        /// <summary>
        /// Used both as the text searched for in viewer window titles and as the title written onto
        /// the viewer when it is restyled.
        /// </summary>
        public string WindowTitle;
        public bool WindowTitleApplied;
        public bool WrapperEnabled;
        public bool ToolbarEnabled;
        public int DesktopWidth;
        public int DesktopHeight;
        /// <summary>
        /// Chooses the file button's label, tooltip, accessible name and background colour, and the
        /// wording of the subtitle.
        /// </summary>
        public bool FileTransferAvailable;
        public string FileTransferUnavailableReason;
        public string FileDownloadDir;
        public DateTime StartedAtUtc;
        /// <summary>
        /// ConnectedMs and FirstFrameMs stay null until set. The toolbar shows "Opening screen"
        /// once ConnectedMs has a value and "Connected" once FirstFrameMs has one, and FirstFrameMs
        /// takes precedence.
        /// </summary>
        public int? ConnectedMs;
        public int? FirstFrameMs;
        public string LogFile;
        public string OutFile;
        public string ErrFile;
        public string FallbackCommand;
        public string FallbackUri;
        public string FallbackLog;
        public bool FallbackInvoked;
        public bool RemoteWindowStarted;
        public bool PreReadyViewerWindowHiddenLogged;
        public bool RestartingViewer;
        public int AutoRetryBeforeFirstFrameCount;
        public int DirectRetryBeforeFirstFrameCount;
        public int AutoRetryAfterFrameStallCount;
        public DateTime LastFrameStallReconnectUtc;
        public TunnelProxySession TunnelProxy;
        public string RouteType;
        public string TunnelSessionId;
        /// <summary>
        /// RouteSubtitle reads EdgeNode first and falls back to RouteType only when EdgeNode is
        /// blank.
        /// </summary>
        public string EdgeNode;
    }


    /// <summary>
    /// Summary kept for a launch that has ended: its identifiers and timings, plus the reason and
    /// the closing time.
    /// </summary>
    sealed class ClosedLaunchRecord
    {
        public int Pid;
        public string RequestId;
        public string SessionId;
        public string PeerId;
        public string BusinessId;
        public string Reason;
        public DateTime ClosedAtUtc;
        public int? ConnectedMs;
        public int? FirstFrameMs;
        public string ExitCode;
    }

    /// <summary>
    /// Builds user-facing strings from a LaunchRecord. Every public method accepts a null record
    /// and still returns a non-empty string.
    /// </summary>
    static class RemoteUiText
    {
        /// <summary>
        /// The window title wins when it is non-blank and differs, ignoring case, from the
        /// business-plus-workspace identity; otherwise the identity is returned. Example:
        /// BusinessId "Sales", SelectedSeatLabel "Main" and a blank WindowTitle give "Sales - Main
        /// desktop".
        /// </summary>
        public static string Title(LaunchRecord record)
        {
            string business = CleanLabel(record == null ? null : record.BusinessId);
            string workspace = Workspace(record);
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(business)) parts.Add(business);
            // Skips the workspace when it repeats the business name, so "Ops" plus "ops" yields
            // just "Ops".
            if (!string.IsNullOrWhiteSpace(workspace) && !string.Equals(workspace, business, StringComparison.OrdinalIgnoreCase)) parts.Add(workspace);
            string identity = parts.Count > 0 ? string.Join(" - ", parts) : string.Empty;
            string useful = CleanLabel(record == null ? null : record.WindowTitle);
            if (!string.IsNullOrWhiteSpace(useful) && !string.Equals(useful, identity, StringComparison.OrdinalIgnoreCase))
            {
                return useful;
            }
            // For a non-null record Workspace never returns blank, so parts is non-empty here and
            // the default below is reached only for a null record.
            if (parts.Count > 0) return string.Join(" - ", parts);
            return "Remote Workspace";
        }

        public static string Subtitle(LaunchRecord record)
        {
            string workspace = Workspace(record);
            // The wording depends only on FileTransferAvailable; a null record gets the Remote
            // Files folder wording.
            string files = record != null && record.FileTransferAvailable ? "text clipboard ready; file copy is managed separately" : "text clipboard ready; files use Remote Files folder";
            if (!string.IsNullOrWhiteSpace(workspace)) return workspace + " - Remote desktop - " + files;
            return "Remote desktop - " + files;
        }

        public static string RouteSubtitle(LaunchRecord record)
        {
            // Any non-blank edge name is shown verbatim after the route prefix, whatever RouteType
            // says.
            string edge = CleanLabel(record == null ? null : record.EdgeNode);
            if (!string.IsNullOrWhiteSpace(edge)) return "IronRDP route - " + edge;
            string routeType = CleanLabel(record == null ? null : record.RouteType);
            // CleanLabel never returns null, so IndexOf is safe here. Any route type containing
            // "tunnel" in any case, such as "TunnelRelay", maps to FastPath, and every other
            // non-blank value maps to Direct.
            if (routeType.IndexOf("tunnel", StringComparison.OrdinalIgnoreCase) >= 0) return "IronRDP route - FastPath";
            if (!string.IsNullOrWhiteSpace(routeType)) return "IronRDP route - Direct";
            return "IronRDP route - UNKNOWN";
        }

        public static string FileButtonLabel(LaunchRecord record)
        {
            return record != null && record.FileTransferAvailable ? "Files" : "Downloads";
        }

        public static string FileButtonDescription(LaunchRecord record)
        {
            return record != null && record.FileTransferAvailable ? "Open Remote Files; file copy is managed separately" : "Open Remote Files folder";
        }

        /// <summary>
        /// Returns empty only for a null record. A seat label of "Main" becomes "Main desktop" and
        /// any other non-blank label is used as is. The seat id is shown only when it does not look
        /// internal, and everything else falls back to "Main desktop".
        /// </summary>
        private static string Workspace(LaunchRecord record)
        {
            if (record == null) return string.Empty;
            string label = CleanLabel(record.SelectedSeatLabel);
            if (label.Equals("Main", StringComparison.OrdinalIgnoreCase)) return "Main desktop";
            if (!string.IsNullOrWhiteSpace(label)) return label;
            string id = CleanLabel(record.SelectedSeatId);
            if (!string.IsNullOrWhiteSpace(id) && !LooksInternalWorkspaceLabel(id)) return id;
            return "Main desktop";
        }

        /// <summary>
        /// Walks the " - " separated segments from last to first. It returns the first one that is
        /// non-blank, is not one of the two fixed names checked below and does not look like an
        /// opaque token. Example: "Viewer - Finance - aB3dE5fG7h" skips the mixed-case token and
        /// returns "Finance".
        /// </summary>
        private static string ParseUsefulTitleSuffix(string windowTitle)
        {
            if (string.IsNullOrWhiteSpace(windowTitle)) return string.Empty;
            string[] parts = windowTitle.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                string candidate = CleanLabel(parts[i]);
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                if (candidate.Equals("JallaZo", StringComparison.OrdinalIgnoreCase) || candidate.Equals("JallaZo Remote Workspace", StringComparison.OrdinalIgnoreCase)) continue;
                if (LooksOpaqueSessionToken(candidate)) continue;
                return candidate;
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns CR and LF into spaces, trims, then collapses double spaces until none remain, so
        /// "a \r\n b" becomes "a b". Null or whitespace-only input yields empty, never null.
        /// </summary>
        private static string CleanLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string text = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            return text;
        }

        /// <summary>
        /// Flags strings of at least 10 characters that mix lowercase, uppercase and digits, such
        /// as "aB3cD4eF5g". A 9-character string, or an all-lowercase id with digits, is not
        /// flagged; hyphens and other symbols are ignored.
        /// </summary>
        private static bool LooksOpaqueSessionToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 10) return false;
            bool hasLower = false;
            bool hasUpper = false;
            bool hasDigit = false;
            foreach (char ch in value)
            {
                // Each character counts toward at most one class; punctuation and letters without
                // case set no flag.
                if (char.IsLower(ch)) hasLower = true;
                else if (char.IsUpper(ch)) hasUpper = true;
                else if (char.IsDigit(ch)) hasDigit = true;
            }
            return hasLower && hasUpper && hasDigit;
        }

        /// <summary>
        /// Treats as internal any blank value, a Windows security identifier prefix "s-1-5-", any
        /// text containing "sid" or "session" anywhere (so "Considered" also matches), mixed-case
        /// tokens and hex-heavy strings. This keeps such values out of the displayed workspace
        /// name.
        /// </summary>
        private static bool LooksInternalWorkspaceLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string text = value.Trim();
            string lower = text.ToLowerInvariant();
            if (lower.StartsWith("s-1-5-", StringComparison.OrdinalIgnoreCase)) return true;
            if (lower.Contains("sid")) return true;
            if (lower.Contains("session")) return true;
            if (LooksOpaqueSessionToken(text)) return true;
            if (LooksGuidLike(text)) return true;
            return false;
        }

        private static bool LooksGuidLike(string value)
        {
            // Counts hex digits and hyphens anywhere in the string; 32 or more marks it. A
            // standard 36-character GUID (32 hex digits plus 4 hyphens) qualifies, and strings
            // shorter than 32 never do.
            if (value.Length < 32) return false;
            int hexish = 0;
            foreach (char ch in value)
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F') || ch == '-') hexish++;
            }
            return hexish >= 32;
        }
    }


    /// <summary>
    /// Borderless, topmost form with no taskbar entry that docks above the viewer window. The
    /// constructor reads the record's fields directly, so the record must not be null.
    /// </summary>
    sealed class LanviLorCompanionToolbar : Form
    {
        /// <summary>
        /// Standard Win32 values: the style index for GetWindowLong and SetWindowLong, the caption
        /// and sizing-frame style bits, and SetWindowPos flags that keep size, position, z-order or
        /// activation, or force the frame to be recomputed.
        /// </summary>
        internal const int GWL_STYLE = -16;
        internal const int WS_CAPTION = 0x00C00000;
        internal const int WS_THICKFRAME = 0x00040000;
        internal const uint SWP_NOSIZE = 0x0001;
        internal const uint SWP_NOMOVE = 0x0002;
        internal const uint SWP_NOZORDER = 0x0004;
        internal const uint SWP_NOACTIVATE = 0x0010;
        internal const uint SWP_FRAMECHANGED = 0x0020;

        private readonly LaunchRecord _record;
        private readonly string _fileTransferCommand;
        private readonly string _logDir;
        private readonly Label _statusLabel;
        private readonly Label _titleLabel;
        private readonly Label _subtitleLabel;
        private readonly Button _fileButton;
        private readonly Button _closeButton;
        private readonly ToolTip _toolTip;
        private readonly Timer _timer;
        /// <summary>
        /// Hit-test and paint rectangles for the pills. They stay empty until the first
        /// LayoutControls call, so nothing is drawn there or clicked before the viewer window is
        /// found.
        /// </summary>
        private Rectangle _fileRect;
        private Rectangle _statusRect;
        private Rectangle _closeRect;
        /// <summary>
        /// Last status text, which OnPaint uses to draw the status pill.
        /// </summary>
        private string _statusText;
        /// <summary>
        /// One-shot flags. _attachedLogged limits the attach event to one, and _viewerRaised limits
        /// showing and focusing the viewer to once. _viewerChromeStyled stays false, and restyling
        /// is retried every tick, until restyling reports any success.
        /// </summary>
        private bool _attachedLogged;
        private bool _viewerRaised;
        private bool _viewerChromeStyled;

        public LanviLorCompanionToolbar(LaunchRecord record, string fileTransferCommand, string logDir)
        {
            _fileRect = Rectangle.Empty;
            _statusRect = Rectangle.Empty;
            _closeRect = Rectangle.Empty;
            _statusText = "Connecting";
            _record = record;
            _fileTransferCommand = fileTransferCommand;
            _logDir = logDir;
            Text = "JallaZo Remote Workspace";
            Icon = JallaZoResources.LoadJallaZoIcon();
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // StartPosition Manual leaves all placement to Tick's SetWindowPos calls, and TopMost
            // keeps the strip above the viewer.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(248, 250, 252);
            // The height of 64 is what Tick uses as this.Height when offsetting the viewer, and
            // the minimum width of 820 is the floor for the viewer width Tick computes.
            Size = new Size(1040, 64);
            MinimumSize = new Size(820, 64);
            Padding = new Padding(12, 8, 12, 8);

            _toolTip = new ToolTip();
            _toolTip.AutoPopDelay = 7000;
            _toolTip.InitialDelay = 350;
            _toolTip.ReshowDelay = 100;
            _toolTip.ShowAlways = true;

            Label mark = new Label();
            mark.Text = "S";
            mark.TextAlign = ContentAlignment.MiddleCenter;
            mark.ForeColor = Color.FromArgb(14, 116, 144);
            mark.BackColor = Color.FromArgb(224, 242, 254);
            mark.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            mark.Location = new Point(14, 14);
            mark.Size = new Size(34, 34);

            _titleLabel = new Label();
            _titleLabel.Text = RemoteUiText.Title(record);
            _titleLabel.ForeColor = Color.FromArgb(15, 23, 42);
            _titleLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _titleLabel.AutoEllipsis = true;
            _titleLabel.Location = new Point(60, 9);
            _titleLabel.Size = new Size(560, 21);
            _titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _subtitleLabel = new Label();
            _subtitleLabel.Text = BuildSubtitle(record);
            _subtitleLabel.ForeColor = Color.FromArgb(100, 116, 139);
            _subtitleLabel.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            _subtitleLabel.AutoEllipsis = true;
            _subtitleLabel.Location = new Point(60, 33);
            _subtitleLabel.Size = new Size(560, 20);
            _subtitleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _fileButton = new Button();
            _fileButton.Text = RemoteUiText.FileButtonLabel(record);
            _fileButton.Enabled = true;
            _fileButton.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _fileButton.ForeColor = Color.FromArgb(15, 23, 42);
            _fileButton.BackColor = record.FileTransferAvailable ? Color.FromArgb(241, 245, 249) : Color.FromArgb(255, 251, 235);
            _fileButton.UseVisualStyleBackColor = false;
            _fileButton.FlatStyle = FlatStyle.Flat;
            _fileButton.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            _fileButton.Location = new Point(638, 17);
            _fileButton.Size = new Size(78, 32);
            _fileButton.MinimumSize = new Size(78, 32);
            _fileButton.MaximumSize = new Size(78, 32);
            _fileButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _fileButton.AccessibleName = record.FileTransferAvailable ? "Remote files" : "Remote files folder";
            _fileButton.AccessibleDescription = RemoteUiText.FileButtonDescription(record);
            _toolTip.SetToolTip(_fileButton, RemoteUiText.FileButtonDescription(record));
            // The button and a click on the matching painted area both start the same
            // file-transfer command; only the source tag string passed differs.
            _fileButton.Click += delegate { Program.LaunchFileTransferCommand(_fileTransferCommand, _logDir, _record, "companion_toolbar_button"); };
            _fileButton.Visible = true;

            _statusLabel = new Label();
            _statusLabel.Text = "Connecting";
            _statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            _statusLabel.ForeColor = Color.FromArgb(3, 105, 161);
            _statusLabel.BackColor = Color.FromArgb(224, 242, 254);
            _statusLabel.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _statusLabel.Location = new Point(718, 17);
            _statusLabel.Size = new Size(150, 32);
            _statusLabel.MinimumSize = new Size(150, 32);
            _statusLabel.MaximumSize = new Size(150, 32);
            _statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _statusLabel.Visible = true;

            _closeButton = new Button();
            _closeButton.Text = "Close";
            _closeButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _closeButton.ForeColor = Color.FromArgb(15, 23, 42);
            _closeButton.BackColor = Color.FromArgb(241, 245, 249);
            _closeButton.UseVisualStyleBackColor = false;
            _closeButton.FlatStyle = FlatStyle.Flat;
            _closeButton.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            _closeButton.Location = new Point(836, 17);
            _closeButton.Size = new Size(74, 32);
            _closeButton.MinimumSize = new Size(74, 32);
            _closeButton.MaximumSize = new Size(74, 32);
            _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _closeButton.AccessibleName = "Close remote window";
            _closeButton.AccessibleDescription = "Close the remote desktop window";
            _toolTip.SetToolTip(_closeButton, "Close remote window");
            // Shows the disconnecting status first, then asks Program to close the launch, then
            // closes the toolbar itself.
            _closeButton.Click += delegate
            {
                SetCompanionStatus("Disconnecting", Color.FromArgb(180, 83, 9), Color.FromArgb(254, 243, 199), "Closing the remote screen");
                Program.CloseLaunchFromUi(_record, _logDir, "companion_toolbar_close_button");
                Close();
            };
            _closeButton.Visible = true;

            Controls.Add(mark);
            Controls.Add(_titleLabel);
            Controls.Add(_subtitleLabel);
            Controls.Add(_fileButton);
            Controls.Add(_statusLabel);
            Controls.Add(_closeButton);
            // Surface clicks are hit-tested against the rectangles set by LayoutControls; a click
            // on the status area does nothing.
            MouseClick += delegate(object sender, MouseEventArgs args)
            {
                if (_fileRect.Contains(args.Location)) Program.LaunchFileTransferCommand(_fileTransferCommand, _logDir, _record, "companion_toolbar_surface");
                else if (_closeRect.Contains(args.Location))
                {
                    SetCompanionStatus("Disconnecting", Color.FromArgb(180, 83, 9), Color.FromArgb(254, 243, 199), "Closing the remote screen");
                    Program.CloseLaunchFromUi(_record, _logDir, "companion_toolbar_surface_close");
                    Close();
                }
            };

            // A WinForms timer fires on the UI thread, so Tick can touch controls directly. The
            // first Tick runs synchronously at the end of the constructor.
            _timer = new Timer();
            _timer.Interval = 400;
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
            // Stopping the timer on closing keeps Tick from firing against a closing form; the
            // tooltip is disposed only after the form has closed.
            FormClosing += delegate { _timer.Stop(); };
            FormClosed += delegate { _toolTip.Dispose(); };
            Tick();
        }

        private static string BuildSubtitle(LaunchRecord record)
        {
            return RemoteUiText.Subtitle(record);
        }

        /// <summary>
        /// One poll of the viewer. It stops early, with a matching status, when the process has
        /// exited, no window is found or the window rectangle can't be read. Otherwise it restyles
        /// and raises the viewer once, keeps the viewer's top at least Height + 8, places the
        /// toolbar above it and updates the status. Any exception yields "Reconnecting".
        /// </summary>
        private void Tick()
        {
            try
            {
                _record.Process.Refresh();
                if (_record.Process.HasExited)
                {
                    // Close also stops the timer through the FormClosing handler, so no further
                    // ticks run after the exit is handled.
                    Program.InvokeFallbackAfterViewerExit(_record, _logDir);
                    Close();
                    return;
                }
                IntPtr viewer = FindViewerWindowHandle(_record);
                if (viewer == IntPtr.Zero)
                {
                    SetCompanionStatus("Connecting", Color.FromArgb(3, 105, 161), Color.FromArgb(224, 242, 254), "Connecting to the remote screen");
                    return;
                }
                NativeMethods.RECT rect;
                if (!NativeMethods.GetWindowRect(viewer, out rect))
                {
                    SetCompanionStatus("Reconnecting", Color.FromArgb(180, 83, 9), Color.FromArgb(254, 243, 199), "Reconnecting to the remote screen");
                    return;
                }
                // These floors are also applied to the viewer when it is moved below, so a 600x200
                // viewer is resized to 820x320.
                int viewerWidth = Math.Max(this.MinimumSize.Width, rect.Right - rect.Left);
                int viewerHeight = Math.Max(320, rect.Bottom - rect.Top);
                if (!_viewerChromeStyled)
                {
                    _viewerChromeStyled = StyleViewerAsLanviLorSurface(viewer);
                    // Removing the caption and frame changes the window rectangle, so it is read
                    // again; if that read fails, the earlier values stay.
                    if (NativeMethods.GetWindowRect(viewer, out rect))
                    {
                        viewerWidth = Math.Max(this.MinimumSize.Width, rect.Right - rect.Left);
                        viewerHeight = Math.Max(320, rect.Bottom - rect.Top);
                    }
                }
                if (!_viewerRaised)
                {
                    _viewerRaised = true;
                    // Show command 5 is SW_SHOW. A zero insert-after handle without SWP_NOZORDER
                    // places the viewer at the top of the z-order without activating it;
                    // SetForegroundWindow then tries to give it focus.
                    NativeMethods.ShowWindow(viewer, 5);
                    NativeMethods.SetWindowPos(viewer, IntPtr.Zero, rect.Left, rect.Top, viewerWidth, viewerHeight, SWP_NOACTIVATE);
                    NativeMethods.SetForegroundWindow(viewer);
                }
                // Example: a viewer at top 20 with the toolbar 64 high is moved to top 72. Its
                // rect is updated so the toolbar is placed from the new position.
                if (rect.Top < this.Height + 8)
                {
                    int adjustedTop = this.Height + 8;
                    NativeMethods.SetWindowPos(viewer, IntPtr.Zero, rect.Left, adjustedTop, viewerWidth, viewerHeight, SWP_NOACTIVATE);
                    rect.Top = adjustedTop;
                    rect.Bottom = rect.Top + viewerHeight;
                }
                int targetWidth = viewerWidth;
                int targetLeft = rect.Left;
                try
                {
                    // Clamps the toolbar to the working area of the screen that holds it. Example:
                    // left -8 and width 1936 on a 0..1920 area give left 0 and width 1928, then
                    // the cap makes it 1920. The cap is skipped when 360 px or less remain, and
                    // any error from Screen leaves the unclamped values.
                    Rectangle workingArea = Screen.FromHandle(this.Handle).WorkingArea;
                    if (targetLeft < workingArea.Left)
                    {
                        targetWidth -= workingArea.Left - targetLeft;
                        targetLeft = workingArea.Left;
                    }
                    int availableWidth = workingArea.Right - targetLeft;
                    if (availableWidth > 360) targetWidth = Math.Min(targetWidth, availableWidth);
                }
                catch { }
                // With the viewer at 72 the toolbar lands at 72 - 64 - 4 = 4, and it never goes
                // above 0. SWP_NOZORDER leaves its stacking to the TopMost setting.
                int targetTop = Math.Max(0, rect.Top - this.Height - 4);
                NativeMethods.SetWindowPos(this.Handle, IntPtr.Zero, targetLeft, targetTop, targetWidth, this.Height, SWP_NOZORDER | SWP_NOACTIVATE);
                LayoutControls();
                // FirstFrameMs is checked first, so a record with both timings shows "Connected".
                if (_record.FirstFrameMs.HasValue)
                {
                    SetCompanionStatus("Connected", Color.FromArgb(4, 120, 87), Color.FromArgb(220, 252, 231), "The remote screen is ready");
                }
                else if (_record.ConnectedMs.HasValue)
                {
                    SetCompanionStatus("Opening screen", Color.FromArgb(3, 105, 161), Color.FromArgb(224, 242, 254), "The remote desktop is connected and the screen is opening");
                }
                else
                {
                    SetCompanionStatus("Connecting", Color.FromArgb(3, 105, 161), Color.FromArgb(224, 242, 254), "Connecting to the remote screen");
                }
                // Only the first successful attach is logged; the flag is set before the write.
                if (!_attachedLogged)
                {
                    _attachedLogged = true;
                    Program.WriteEvent(_logDir, "toolbar_attached", new Dictionary<string, object>
                    {
                        { "requestId", _record.RequestId },
                        { "pid", _record.Pid },
                        { "windowTitle", _record.WindowTitle },
                        { "viewerChromeStyled", _viewerChromeStyled },
                        { "fileTransferAvailable", _record.FileTransferAvailable },
                        { "fileTransferUnavailableReason", _record.FileTransferUnavailableReason }
                    });
                }
            }
            catch
            {
                SetCompanionStatus("Reconnecting", Color.FromArgb(180, 83, 9), Color.FromArgb(254, 243, 199), "Reconnecting to the remote screen");
            }
        }

        /// <summary>
        /// Updates both the real label and _statusText. The painted status pill reads _statusText
        /// and the label colours on its next paint, and the tooltip mirrors the accessible
        /// description.
        /// </summary>
        private void SetCompanionStatus(string text, Color foreColor, Color backColor, string accessibleDescription)
        {
            _statusText = text;
            _statusLabel.Text = text;
            _statusLabel.ForeColor = foreColor;
            _statusLabel.BackColor = backColor;
            _statusLabel.AccessibleName = "Remote screen status";
            _statusLabel.AccessibleDescription = accessibleDescription;
            _toolTip.SetToolTip(_statusLabel, accessibleDescription);
        }

        /// <summary>
        /// Looks only at visible, titled top-level windows owned by the viewer's pid. The first
        /// such window is kept as a fallback. A title containing the expected WindowTitle, or
        /// starting with "LanviLor - ", stops the search. An empty expected title skips the
        /// contains test. If nothing matches, the process main window is used, and a failure there
        /// returns IntPtr.Zero.
        /// </summary>
        internal static IntPtr FindViewerWindowHandle(LaunchRecord record)
        {
            string expected = record.WindowTitle ?? string.Empty;
            IntPtr fallback = IntPtr.Zero;
            try
            {
                NativeMethods.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam)
                {
                    if (!NativeMethods.IsWindowVisible(hwnd)) return true;
                    uint pid;
                    NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
                    // Windows of other processes are skipped before their titles are read.
                    if ((int)pid != record.Pid) return true;
                    string title = NativeMethods.GetWindowText(hwnd);
                    if (string.IsNullOrWhiteSpace(title)) return true;
                    // The first visible, titled window of the process is remembered even if no
                    // later title matches.
                    if (fallback == IntPtr.Zero) fallback = hwnd;
                    // Contains is ordinal and case-sensitive, unlike the StartsWith test below.
                    // Returning false from the callback stops EnumWindows.
                    if (!string.IsNullOrWhiteSpace(expected) && title.Contains(expected))
                    {
                        fallback = hwnd;
                        return false;
                    }
                    if (title.StartsWith("LanviLor - ", StringComparison.OrdinalIgnoreCase))
                    {
                        fallback = hwnd;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            // Exceptions during enumeration are swallowed, and whatever fallback was set up to
            // that point is used.
            if (fallback != IntPtr.Zero) return fallback;
            try
            {
                record.Process.Refresh();
                // MainWindowHandle is zero when the process has no main window. The catch also
                // returns zero, which Tick shows as "Connecting".
                return record.Process.MainWindowHandle;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Returns true if either the title change or the style change reported success, which
        /// stops Tick from retrying even when only one of them worked.
        /// </summary>
        private bool StyleViewerAsLanviLorSurface(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            try
            {
                bool titleOk = NativeMethods.SetWindowText(hwnd, _record.WindowTitle);
                int style = NativeMethods.GetWindowLong(hwnd, GWL_STYLE);
                style &= ~(WS_CAPTION | WS_THICKFRAME);
                // SetWindowLong returns the previous style value, so zero is read as failure here.
                bool styleOk = NativeMethods.SetWindowLong(hwnd, GWL_STYLE, style) != 0;
                // SWP_FRAMECHANGED makes Windows recompute the non-client area so the removed
                // caption and frame take effect. The zero coordinates are ignored because of
                // NOMOVE and NOSIZE.
                NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                Program.WriteEvent(_logDir, "viewer_chrome_styled", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "pid", _record.Pid },
                    { "windowTitle", _record.WindowTitle },
                    { "titleOk", titleOk },
                    { "styleOk", styleOk }
                });
                return titleOk || styleOk;
            }
            catch (Exception ex)
            {
                // The failure is logged and false is returned, so the next tick tries again.
                Program.WriteEvent(_logDir, "viewer_chrome_style_failed", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "pid", _record.Pid },
                    { "error", ex.Message }
                });
                return false;
            }
        }

        /// <summary>
        /// Places the file button, status and close controls in a row. The file button's left edge
        /// is the client width minus a 318 px reserve and a 12 px gap, clamped to 392..700. At 1040
        /// wide this gives 710, capped to 700, so status sits at 786 and close at 944. At 820 wide
        /// it gives 490. The title width is fileLeft - 72, with a floor of 260.
        /// </summary>
        private void LayoutControls()
        {
            int rightReserve = 318;
            int fileLeft = Math.Min(700, Math.Max(392, ClientSize.Width - rightReserve - 12));
            _closeButton.Top = 16;
            _fileButton.Width = 78;
            _statusLabel.Width = 150;
            _closeButton.Width = 74;
            _fileButton.Left = fileLeft;
            _statusLabel.Left = _fileButton.Left + _fileButton.Width + 8;
            _closeButton.Left = _statusLabel.Left + _statusLabel.Width + 8;
            _statusLabel.Top = 16;
            _fileButton.Top = 16;
            int textWidth = Math.Max(260, fileLeft - 72);
            _titleLabel.Width = textWidth;
            _subtitleLabel.Width = textWidth;
            _fileButton.BringToFront();
            _statusLabel.BringToFront();
            _closeButton.BringToFront();
            // The rectangles copy the control geometry so that surface clicks and painted pills
            // line up with the controls. The status rectangle is only painted, never hit-tested.
            _fileRect = new Rectangle(fileLeft, 16, 78, 32);
            _statusRect = new Rectangle(_fileRect.Right + 8, 16, 150, 32);
            _closeRect = new Rectangle(_statusRect.Right + 8, 16, 74, 32);
            Invalidate();
        }

        /// <summary>
        /// Draws a 4 px accent strip down the left edge and a 1 px line along the bottom, then
        /// three pills at the layout rectangles. The status pill's border turns green once
        /// FirstFrameMs has a value and is blue otherwise.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Color.FromArgb(203, 213, 225)))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(14, 165, 233)))
            {
                e.Graphics.FillRectangle(accent, new Rectangle(0, 0, 4, ClientSize.Height));
                e.Graphics.DrawLine(border, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
            }
            DrawPill(e.Graphics, _fileRect, RemoteUiText.FileButtonLabel(_record), _record.FileTransferAvailable ? Color.White : Color.FromArgb(255, 251, 235), Color.FromArgb(15, 23, 42), Color.FromArgb(203, 213, 225));
            bool wasConnected = _record.FirstFrameMs.HasValue;
            DrawPill(e.Graphics, _statusRect, _statusText, _statusLabel.BackColor, _statusLabel.ForeColor, wasConnected ? Color.FromArgb(187, 247, 208) : Color.FromArgb(186, 230, 253));
            DrawPill(e.Graphics, _closeRect, "Close", Color.FromArgb(241, 245, 249), Color.FromArgb(15, 23, 42), Color.FromArgb(203, 213, 225));
        }

        private static void DrawPill(Graphics graphics, Rectangle rect, string text, Color fill, Color textColor, Color border)
        {
            // An empty rectangle, which is the state before the first layout, draws nothing. Text
            // is centred both ways and trimmed with an ellipsis when it does not fit; every GDI
            // object is created and disposed on each call.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border))
            using (SolidBrush textBrush = new SolidBrush(textColor))
            using (Font font = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                graphics.FillRectangle(brush, rect);
                graphics.DrawRectangle(pen, rect);
                graphics.DrawString(text, font, textBrush, rect, format);
            }
        }
    }

    static class JallaZoDrawing
    {
        /// <summary>
        /// Builds a closed path of four quarter-circle corners, clockwise from the top-left, joined
        /// by straight edges; the caller owns and should dispose the returned path. Example: a
        /// 100x32 rectangle at the origin with radius 6 uses 12x12 arc boxes at (0,0), (88,0),
        /// (88,20) and (0,20).
        /// </summary>
        public static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            // A radius of 0 or below still gives a 1 px arc box.
            int d = Math.Max(1, radius * 2);
            Rectangle arc = new Rectangle(rect.Location, new Size(d, d));
            path.AddArc(arc, 180, 90);
            arc.X = rect.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = rect.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = rect.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
