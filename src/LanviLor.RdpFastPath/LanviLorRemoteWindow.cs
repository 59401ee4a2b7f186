/*
 * Builds a borderless remote desktop window with a hand-laid white toolbar on top and a black
 * content area below, where a host panel holds the viewer and a files drawer overlays it. The
 * constructor creates the controls, wires resize, activation, focus and paint events to layout and
 * viewer-stabilising helpers, sizes the window from the remote desktop's pixel size, and starts a
 * 250 ms timer. Showing the form installs low-level keyboard and mouse hooks and runs layout
 * twice: once right away and once after queued messages drain. Closing stops the timer, asks the
 * launcher to close the session and removes the hooks. The toolbar is right-aligned by measuring
 * its action controls and giving the title whatever width is left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanviLor.RdpFastPath
{
    internal sealed partial class LanviLorRemoteWindow : Form
    {
        /// <summary>
        /// Toolbar height in pixels. It also sets the action panel height, the width of the full
        /// screen button and the height DefaultClientSize adds on top of the viewer area.
        /// </summary>
        private const int JallaZoRemoteToolbarHeight = 40;
        private const int JallaZoRemoteToolbarButtonHeight = 28;
        private const int MinViewerTopLevelWidth = 64;
        private const int MinViewerTopLevelHeight = 64;
        private const int ScreenHeartbeatStallMs = 90000;
        private const int InputDrivenScreenStallMs = 12000;
        private const int InputDrivenScreenStallMinInputAgeMs = 2500;
        private const int InputDrivenScreenStallMaxInputAgeMs = 60000;
        private const int ScreenStallReconnectCooldownMs = 30000;
        private const int ScreenStallReconnectMaxAttempts = 2;
        private const int KeyboardHookFocusIdleThresholdMs = 700;
        private const int KeyboardHookFocusMinIntervalMs = 250;
        private const int MouseHookFocusMinIntervalMs = 1500;
        private const int ViewerChromeMaintenanceIntervalMs = 15000;
        /// <summary>
        /// May be null: the constructor and the HandleCreated, Shown and FormClosed handlers check
        /// it before touching WrapperHwnd.
        /// </summary>
        private readonly LaunchRecord _record;
        private readonly string _fileTransferCommand;
        private readonly string _logDir;
        private readonly Panel _contentPanel;
        private readonly Panel _hostPanel;
        private readonly Panel _filesDrawer;
        private readonly Panel _toolbar;
        private readonly Panel _actionPanel;
        private readonly Panel _statePanel;
        private readonly JallaZoLogoMark _logoMark;
        private readonly Label _titleLabel;
        private readonly Label _subtitleLabel;
        private readonly JallaZoChromeButton _toolsButton;
        private readonly JallaZoChromeButton _fullScreenButton;
        private readonly JallaZoChromeButton _disconnectButton;
        private readonly JallaZoChromeButton _minimizeWindowButton;
        private readonly JallaZoChromeButton _maximizeWindowButton;
        private readonly JallaZoChromeButton _closeWindowButton;
        private readonly JallaZoPill _statusLabel;
        private readonly JallaZoPill _qualityLabel;
        private readonly ToolTip _toolTip;
        private readonly Timer _timer;
        /// <summary>
        /// In preview mode the host panel is painted by PaintPreviewRemoteDesktop, Connected is
        /// reported on show, and the close-time status change and CloseLaunchFromUi call are
        /// skipped.
        /// </summary>
        private readonly bool _previewMode;
        private readonly object _inputLatencyLock = new object();
        private FlowLayoutPanel _drawerList;
        private ContextMenuStrip _toolsMenu;
        private ContextMenuStrip _displayMenu;
        private IntPtr _viewerHwnd = IntPtr.Zero;
        private int _attachViewerAttempts;
        private bool _viewerEmbedFailed;
        private bool _viewerHostedAsChild;
        private bool _viewerExitHandled;
        private bool _filesDrawerVisible;
        private bool _fitToWindow = true;
        private bool _isFullScreen;
        private bool _windowModeChanging;
        private bool _snappingToRemoteAspect;
        private Rectangle _restoreBounds;
        private Rectangle _lastRequestedViewerBounds = Rectangle.Empty;
        private Rectangle _lastGoodViewerBounds = Rectangle.Empty;
        private Size _lastNotifiedViewerSize = Size.Empty;
        private Size _lastGoodViewerSize = Size.Empty;
        private FormWindowState _restoreWindowState;
        private FormWindowState _lastWindowState;
        /// <summary>
        /// These UTC timestamps start at DateTime.MinValue, so any elapsed-time comparison made
        /// against them treats the event as long past.
        /// </summary>
        private DateTime _lastViewerChromeEnforceUtc = DateTime.MinValue;
        private DateTime _lastViewerFocusTelemetryUtc = DateTime.MinValue;
        private DateTime _lastViewerKeyForwardTelemetryUtc = DateTime.MinValue;
        private DateTime _lastViewerKeyFocusTelemetryUtc = DateTime.MinValue;
        private DateTime _lastViewerMouseFocusTelemetryUtc = DateTime.MinValue;
        private DateTime _lastViewerResizeTelemetryUtc = DateTime.MinValue;
        private bool _toolbarLayoutLogged;
        private string _lastQualityStatus = string.Empty;
        private string _lastQualityDetail = string.Empty;
        private DateTime _lastQualityTelemetryUtc = DateTime.MinValue;
        private DateTime _lastInputForwardUtc = DateTime.MinValue;
        private DateTime _lastInputLatencySampleUtc = DateTime.MinValue;
        private long? _lastInputLatencyMs;
        private bool _inputLatencyPending;
        private string _lastInputLatencySource = string.Empty;
        /// <summary>
        /// The hook callbacks are kept in fields, assigned in the constructor, so the delegate
        /// objects stay reachable from the form for as long as native hooks may call them.
        /// </summary>
        private NativeMethods.LowLevelKeyboardProc _keyboardHookProc;
        private NativeMethods.LowLevelMouseProc _mouseHookProc;
        private IntPtr _keyboardHookHandle = IntPtr.Zero;
        private IntPtr _mouseHookHandle = IntPtr.Zero;
        private int _lastForwardedKeyboardMessage;
        private IntPtr _lastForwardedKeyboardWParam = IntPtr.Zero;
        private IntPtr _lastForwardedKeyboardLParam = IntPtr.Zero;
        private DateTime _lastForwardedKeyboardUtc = DateTime.MinValue;
        private DateTime _lastKeyboardHookActivityUtc = DateTime.MinValue;
        private DateTime _lastKeyboardFocusUtc = DateTime.MinValue;
        private DateTime _lastMouseHookActivityUtc = DateTime.MinValue;
        private DateTime _lastMouseFocusUtc = DateTime.MinValue;

        /// <summary>
        /// Remote desktop size in pixels from the launch record, or Size.Empty when there is no
        /// record. DefaultClientSize divides by it.
        /// </summary>
        private Size RemoteDesktopPixelSize { get; }

        public LanviLorRemoteWindow(LaunchRecord record, string fileTransferCommand, string logDir)
        {
            _record = record;
            _fileTransferCommand = fileTransferCommand;
            _logDir = logDir;
            // Preview mode needs a non-null record whose PreviewMode is set.
            _previewMode = record != null && record.PreviewMode;
            RemoteDesktopPixelSize = record == null ? Size.Empty : new Size(record.DesktopWidth, record.DesktopHeight);
            Text = RemoteUiText.Title(record);
            Icon = JallaZoResources.LoadJallaZoIcon();
            _keyboardHookProc = LowLevelKeyboardHookCallback;
            _mouseHookProc = LowLevelMouseHookCallback;
            StartPosition = FormStartPosition.CenterScreen;
            // Autoscaling is off, so every pixel size and offset below is used exactly as written.
            AutoScaleMode = AutoScaleMode.None;
            // There is no system border or caption. Dragging comes from the toolbar's MouseDown
            // handlers, and the minimize, maximize and close buttons are drawn inside the toolbar.
            FormBorderStyle = FormBorderStyle.None;
            // KeyPreview lets the form see key events before the focused child control does.
            KeyPreview = true;
            // The one-pixel padding leaves a frame in the form's dark BackColor around the docked
            // toolbar and content.
            Padding = new Padding(1);
            // MinimumSize must be set before DefaultClientSize runs near the end of the
            // constructor, because that method uses it as its lower bound.
            MinimumSize = new Size(1040, 620);
            BackColor = Color.FromArgb(15, 23, 42);
            _toolTip = new ToolTip
            {
                AutoPopDelay = 7000,
                InitialDelay = 350,
                ReshowDelay = 100,
                ShowAlways = true
            };
            SizeChanged += OnRemoteWindowSizeChanged;
            // When a user drag-resize finishes, the window is snapped to the remote aspect first,
            // and then the viewer is stabilised against the final size.
            ResizeEnd += delegate
            {
                SnapNormalWindowToRemoteAspect("wrapper_resize_end");
                StabilizeEmbeddedViewer("wrapper_resize_end");
            };
            Activated += delegate { StabilizeEmbeddedViewer("wrapper_window_activated"); };
            // This Shown handler is subscribed before the later one, so it runs first. Clearing
            // _toolbarLayoutLogged lets LogToolbarLayoutOnce record the layout again at the real
            // shown size.
            Shown += delegate { _toolbarLayoutLogged = false; LayoutJallaZoToolbar(); _toolbar.Invalidate(true); };

            _toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = JallaZoRemoteToolbarHeight,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            // The toolbar and its non-button elements all forward MouseDown to BeginWindowDrag, so
            // the whole title strip acts as a drag handle.
            _toolbar.MouseDown += BeginWindowDrag;
            _toolbar.Paint += PaintToolbarChrome;
            _logoMark = new JallaZoLogoMark
            {
                Location = new Point(14, 7),
                Size = new Size(26, 26)
            };
            _logoMark.MouseDown += BeginWindowDrag;
            _titleLabel = new Label
            {
                Text = Text,
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.25F, FontStyle.Bold),
                AutoEllipsis = true,
                Location = new Point(50, 9),
                Size = new Size(300, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            _titleLabel.MouseDown += BeginWindowDrag;
            _subtitleLabel = new Label
            {
                Text = string.Empty,
                ForeColor = Color.FromArgb(22, 163, 74),
                BackColor = Color.White,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                AutoEllipsis = true,
                Location = new Point(50, 27),
                Size = new Size(300, 13),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Visible = false
            };
            _subtitleLabel.MouseDown += BeginWindowDrag;
            // Created hidden. Its Padding (top 6, right 8) and its computed Left are used to
            // measure and place the action controls, which are children of _toolbar itself.
            _actionPanel = new Panel
            {
                Dock = DockStyle.None,
                Width = 548,
                Height = JallaZoRemoteToolbarHeight,
                Padding = new Padding(0, 6, 8, 0),
                BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Visible = false
            };
            _actionPanel.MouseDown += BeginWindowDrag;
            // Each toolbar resize re-runs the right-aligned layout.
            _toolbar.Resize += delegate { LayoutJallaZoToolbar(); };
            // Kept hidden at zero width and parked at the toolbar's right edge by each layout
            // pass.
            _statePanel = new Panel
            {
                Dock = DockStyle.None,
                Width = 0,
                Height = JallaZoRemoteToolbarHeight,
                Padding = new Padding(0, 6, 8, 0),
                BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Visible = false
            };
            _statePanel.MouseDown += BeginWindowDrag;

            _toolsButton = CreateToolbarButton("Tools", 70, false, JallaZoIconKind.Tools, false);
            _toolsButton.AccessibleName = "Remote session tools";
            _toolsButton.AccessibleDescription = "Display, files, clipboard, and reconnect options";
            _toolTip.SetToolTip(_toolsButton, "Display, files, clipboard, and reconnect options");
            _toolsButton.Click += delegate { ShowToolsMenu(); };
            _fullScreenButton = CreateToolbarButton("Full screen", JallaZoRemoteToolbarHeight, false, JallaZoIconKind.FullScreen, true);
            _fullScreenButton.AccessibleName = "Full screen";
            _fullScreenButton.AccessibleDescription = "Enter borderless full screen; separate from window maximize";
            _toolTip.SetToolTip(_fullScreenButton, "Enter borderless full screen");
            _fullScreenButton.Click += delegate { ToggleFullScreen(); };
            _disconnectButton = CreateToolbarButton("Disconnect", 116, true, JallaZoIconKind.Disconnect, false);
            _disconnectButton.AccessibleName = "Disconnect remote workspace";
            _disconnectButton.AccessibleDescription = "Disconnect from this remote workspace";
            _toolTip.SetToolTip(_disconnectButton, "Disconnect remote workspace");
            _disconnectButton.Click += delegate { Close(); };
            // Size, MinimumSize and MaximumSize are all 148 x 28, so the pill cannot stretch and
            // toolbar measurement can rely on its Width.
            _statusLabel = new JallaZoPill
            {
                Text = "Connecting",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = ProgressFore,
                BackColor = ProgressBack,
                BorderColor = Color.FromArgb(186, 230, 253),
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                AutoEllipsis = true,
                Size = new Size(JallaZoRemoteToolbarButtonHeight + 120, JallaZoRemoteToolbarButtonHeight),
                MinimumSize = new Size(JallaZoRemoteToolbarButtonHeight + 120, JallaZoRemoteToolbarButtonHeight),
                MaximumSize = new Size(JallaZoRemoteToolbarButtonHeight + 120, JallaZoRemoteToolbarButtonHeight),
                Margin = new Padding(4, 0, 4, 0)
            };
            _statusLabel.AccessibleName = "Remote screen status";
            _statusLabel.AccessibleDescription = "Connecting to the remote screen";
            _toolTip.SetToolTip(_statusLabel, "Connecting to the remote screen");
            // The quality pill (64 x 28) starts hidden. LayoutJallaZoToolbar includes it in the
            // action strip only while Visible is true.
            _qualityLabel = new JallaZoPill
            {
                Text = "Checking",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = ProgressFore,
                BackColor = ProgressBack,
                BorderColor = Color.FromArgb(186, 230, 253),
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                AutoEllipsis = true,
                Size = new Size(JallaZoRemoteToolbarButtonHeight + 36, JallaZoRemoteToolbarButtonHeight),
                MinimumSize = new Size(JallaZoRemoteToolbarButtonHeight + 36, JallaZoRemoteToolbarButtonHeight),
                MaximumSize = new Size(JallaZoRemoteToolbarButtonHeight + 36, JallaZoRemoteToolbarButtonHeight),
                Margin = new Padding(0),
                Visible = false
            };
            _qualityLabel.AccessibleName = "Network quality";
            _qualityLabel.AccessibleDescription = "Checking remote screen quality";
            _toolTip.SetToolTip(_qualityLabel, "Checking remote screen quality");
            _minimizeWindowButton = CreateWindowButton("-", 34, JallaZoIconKind.Minimize);
            _minimizeWindowButton.AccessibleName = "Minimize remote window";
            _minimizeWindowButton.AccessibleDescription = "Minimize the remote desktop window";
            _toolTip.SetToolTip(_minimizeWindowButton, "Minimize remote window");
            _minimizeWindowButton.Click += delegate
            {
                // Logs the request id and pid before minimizing.
                Program.WriteEvent(_logDir, "wrapper_window_minimize_requested", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "pid", _record.Pid }
                });
                WindowState = FormWindowState.Minimized;
            };
            _maximizeWindowButton = CreateWindowButton("▢", 34, JallaZoIconKind.Maximize);
            _maximizeWindowButton.AccessibleName = "Maximize remote window";
            _maximizeWindowButton.AccessibleDescription = "Maximize or restore the window without entering full screen";
            _toolTip.SetToolTip(_maximizeWindowButton, "Maximize or restore window");
            _maximizeWindowButton.Click += delegate { ToggleMaximizeWindow(); };
            _closeWindowButton = CreateWindowButton("×", 34, JallaZoIconKind.Close);
            _closeWindowButton.AccessibleName = "Close remote window";
            _closeWindowButton.AccessibleDescription = "Close the remote desktop window";
            _closeWindowButton.ForeColor = Color.FromArgb(185, 28, 28);
            _toolTip.SetToolTip(_closeWindowButton, "Close remote window");
            _closeWindowButton.Click += delegate { Close(); };
            // The action buttons and pills are added straight to _toolbar. ArrangeToolbarControls
            // therefore places them in toolbar coordinates, starting from the action panel's Left.
            _toolbar.Controls.Add(_logoMark);
            _toolbar.Controls.Add(_titleLabel);
            _toolbar.Controls.Add(_subtitleLabel);
            _toolbar.Controls.Add(_statePanel);
            _toolbar.Controls.Add(_statusLabel);
            _toolbar.Controls.Add(_qualityLabel);
            _toolbar.Controls.Add(_toolsButton);
            _toolbar.Controls.Add(_fullScreenButton);
            _toolbar.Controls.Add(_disconnectButton);
            _toolbar.Controls.Add(_minimizeWindowButton);
            _toolbar.Controls.Add(_maximizeWindowButton);
            _toolbar.Controls.Add(_closeWindowButton);

            // The host panel is not docked, because LayoutViewerSurface positions it when the
            // content panel resizes. TabStop lets it receive focus so that Enter can pass focus on
            // to the viewer.
            _hostPanel = new Panel
            {
                Dock = DockStyle.None,
                BackColor = Color.Black,
                TabStop = true
            };
            // Every host resize calls ResizeViewer with 0 as its first argument. Clicks,
            // mouse-downs and focus entry all route focus to the viewer.
            _hostPanel.Resize += delegate { ResizeViewer(0, false); };
            _hostPanel.Enter += delegate { FocusViewerForMouse("wrapper_host_focus_enter"); };
            _hostPanel.Click += delegate { FocusViewerForMouse("wrapper_host_focus_click"); };
            _hostPanel.MouseDown += delegate(object sender, MouseEventArgs args) { FocusViewerForMouse("wrapper_host_mouse_down"); };
            // Paint handlers run in subscription order. In preview mode the preview desktop is
            // therefore drawn first, and the unavailable overlay is painted after it, on top.
            if (_previewMode)
            {
                _hostPanel.Paint += PaintPreviewRemoteDesktop;
            }
            _hostPanel.Paint += PaintViewerUnavailableOverlay;
            _filesDrawer = BuildFilesDrawer();
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };
            // On content resize the host surface is repositioned first, and then the files drawer
            // overlay above it.
            _contentPanel.Resize += delegate
            {
                LayoutViewerSurface("wrapper_content_resize");
                LayoutFilesDrawerOverlay();
            };
            _contentPanel.Controls.Add(_hostPanel);
            _contentPanel.Controls.Add(_filesDrawer);
            // The Fill panel is added before the Top toolbar. WinForms docks later-added controls
            // first, so the toolbar claims its 40 pixels and the content fills the rest.
            Controls.Add(_contentPanel);
            Controls.Add(_toolbar);

            // The size is set after both panels exist so the client height includes the toolbar.
            // LayoutJallaZoToolbar then runs at the new width.
            ClientSize = DefaultClientSize(JallaZoRemoteToolbarHeight);
            LayoutJallaZoToolbar();

            // The handle is published to the record each time it is created, so a recreated handle
            // replaces the old value.
            HandleCreated += delegate
            {
                if (_record != null)
                {
                    _record.WrapperHwnd = Handle;
                }
            };

            // A 250 ms WinForms timer drives Tick on the UI thread until closing begins.
            _timer = new Timer { Interval = 250 };
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
            ApplyToolbarTheme();
            UpdateWindowModeButtons();
            // Stopping the timer first keeps Tick from running while the session is torn down.
            // Preview mode skips the Disconnecting status and the CloseLaunchFromUi call.
            FormClosing += delegate
            {
                _timer.Stop();
                if (!_previewMode)
                {
                    SetRemoteStatus(
                        "Disconnecting",
                        WarningFore,
                        WarningBack,
                        "Closing the remote screen");
                    Program.CloseLaunchFromUi(_record, _logDir, "wrapper_window_close");
                }
            };
            // Both hooks are removed. WrapperHwnd is cleared only if it still equals this form's
            // handle, so a different handle stored in the record is left unchanged.
            FormClosed += delegate
            {
                UninstallKeyboardHook("wrapper_window_closed");
                UninstallMouseHook("wrapper_window_closed");
                if (_record != null && _record.WrapperHwnd == Handle)
                {
                    _record.WrapperHwnd = IntPtr.Zero;
                }
                // The menus may never have been created, hence the null checks. The tooltip is
                // built in the constructor, so it always exists here.
                if (_toolsMenu != null)
                {
                    _toolsMenu.Dispose();
                }
                if (_displayMenu != null)
                {
                    _displayMenu.Dispose();
                }
                _toolTip.Dispose();
            };
            // Hooks are installed once the window is visible. Position and layout are forced now,
            // and again through BeginInvoke, which runs only after messages already queued by
            // showing the form, when sizes have settled.
            Shown += delegate
            {
                InstallKeyboardHook("wrapper_window_shown");
                InstallMouseHook("wrapper_window_shown");
                ClampWindowToWorkingArea();
                ForceJallaZoWindowLayout("wrapper_window_shown");
                BeginInvoke(new Action(delegate
                {
                    ClampWindowToWorkingArea();
                    ForceJallaZoWindowLayout("wrapper_window_shown_deferred");
                    ResizeViewer(32, false);
                }));
                // Preview mode reports a ready screen immediately and repaints the host. Otherwise
                // the window handle is published to the record again.
                if (_previewMode)
                {
                    SetRemoteStatus(
                        "Connected",
                        ConnectedFore,
                        ConnectedBack,
                        "The remote screen is ready");
                    UpdateConnectionQuality(false);
                    _hostPanel.Invalidate();
                }
                else if (_record != null)
                {
                    _record.WrapperHwnd = Handle;
                }
            };
        }

        /// <summary>
        /// Fits the remote screen aspect into the working area of the monitor under the cursor. The
        /// usable area is capped at 1800 x 880, minus margins, and never drops below MinimumSize.
        /// Example: a 1920x1080 remote on a 1920x1080 working area gives 1800 and 840 viewer
        /// height, scale min(0.9375, 0.7778) = 0.7778, client 1493 x (840 + 40).
        /// </summary>
        private Size DefaultClientSize(int toolbarHeight)
        {
            Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            int availableWidth = Math.Max(MinimumSize.Width, Math.Min(workingArea.Width - 48, 1800));
            int availableHeight = Math.Max(MinimumSize.Height, Math.Min(workingArea.Height - 90, 880));
            Size remoteSize = RemoteDesktopPixelSize;
            int viewerAvailableHeight = Math.Max(1, availableHeight - toolbarHeight);
            double scale = Math.Min((double)availableWidth / remoteSize.Width, (double)viewerAvailableHeight / remoteSize.Height);
            // With no record, RemoteDesktopPixelSize is Size.Empty, and dividing the positive
            // available sizes by 0 gives infinity. The scale then falls back to 1.0, the target
            // becomes 1 x 41, and ClampClientSizeToMinimum decides the result.
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.0)
            {
                scale = 1.0;
            }

            // Math.Max(1, ...) keeps each side at least one pixel after rounding. The toolbar
            // height is added only to the height.
            int targetClientWidth = Math.Max(1, (int)Math.Round(remoteSize.Width * scale));
            int targetClientHeight = Math.Max(1, (int)Math.Round(remoteSize.Height * scale)) + toolbarHeight;
            return ClampClientSizeToMinimum(new Size(targetClientWidth, targetClientHeight), toolbarHeight);
        }

        /// <summary>
        /// Keeps a normal window on its monitor. It shrinks the window to the working area less 16
        /// pixels per axis (never below MinimumSize), then moves it to sit at least 24 pixels in
        /// from the top-left and 8 from the bottom-right. Example: working area 1920x1040 at the
        /// origin, window 1500x900 at (-100, 500): right limit 412, bottom limit 132, so the window
        /// moves to (24, 132).
        /// </summary>
        private void ClampWindowToWorkingArea()
        {
            // Full screen, maximized and mid-mode-change windows have their bounds set by those
            // modes, so they are left untouched.
            if (_windowModeChanging || _isFullScreen || WindowState == FormWindowState.Maximized)
            {
                return;
            }

            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            int maxWidth = Math.Max(MinimumSize.Width, workingArea.Width - 16);
            int maxHeight = Math.Max(MinimumSize.Height, workingArea.Height - 16);
            if (Width > maxWidth || Height > maxHeight)
            {
                Size = new Size(Math.Min(Width, maxWidth), Math.Min(Height, maxHeight));
            }

            int currentLeft = Left;
            int currentTop = Top;
            int outerWidth = Width;
            int outerHeight = Height;
            NativeMethods.RECT outerRect;
            // GetWindowRect gives the native outer rectangle. The larger of it and the managed
            // size is used, so the fit check never underestimates the window.
            if (IsHandleCreated && NativeMethods.GetWindowRect(Handle, out outerRect))
            {
                currentLeft = outerRect.Left;
                currentTop = outerRect.Top;
                outerWidth = Math.Max(Width, outerRect.Right - outerRect.Left);
                outerHeight = Math.Max(Height, outerRect.Bottom - outerRect.Top);
            }

            // When the window is nearly as wide as the area, the right limit beats the 24-pixel
            // inset: a width of 1904 gives right = 8, so the left edge becomes 8. The final
            // Math.Max keeps the origin inside the working area even when a limit goes below its
            // edge.
            int right = workingArea.Right - outerWidth - 8;
            int bottom = workingArea.Bottom - outerHeight - 8;
            int targetLeft = Math.Min(Math.Max(workingArea.Left + 24, currentLeft), right);
            int targetTop = Math.Min(Math.Max(workingArea.Top + 24, currentTop), bottom);
            Location = new Point(Math.Max(workingArea.Left, targetLeft), Math.Max(workingArea.Top, targetTop));
        }

        /// <summary>
        /// Right-aligns the action strip. It measures the action controls, places the panel at
        /// toolbar width minus that total, arranges the controls from its Left, and gives the title
        /// the rest. Example: a 1200-pixel toolbar with 700 pixels of actions puts them at 500 and
        /// makes the title 438 wide. With 1150 pixels of actions they start at 50, and the title
        /// holds its 120-pixel minimum, overlapping them.
        /// </summary>
        private void LayoutJallaZoToolbar()
        {
            // The toolbar's Resize handler is wired before some of these controls exist, so layout
            // quits until the panels and labels are built.
            if (_toolbar == null || _actionPanel == null || _statePanel == null || _titleLabel == null || _subtitleLabel == null)
            {
                return;
            }

            int toolbarWidth = EffectiveToolbarPixelWidth();
            // Below 1240 pixels the toolbar switches to compact mode. It is applied before
            // measuring so that any size change it makes is counted.
            bool compact = toolbarWidth < 1240;
            ApplyToolbarCompactMode(compact);
            // The buttons and the status pill are forced visible on every pass. Only the quality
            // pill keeps its own visibility.
            _statusLabel.Visible = true;
            _toolsButton.Visible = true;
            _fullScreenButton.Visible = true;
            _disconnectButton.Visible = true;
            _minimizeWindowButton.Visible = true;
            _maximizeWindowButton.Visible = true;
            _closeWindowButton.Visible = true;
            List<Control> actionControls = new List<Control> { _statusLabel };
            if (_qualityLabel.Visible)
            {
                actionControls.Add(_qualityLabel);
            }
            actionControls.AddRange(new Control[] { _toolsButton, _fullScreenButton, _disconnectButton, _minimizeWindowButton, _maximizeWindowButton, _closeWindowButton });
            _statePanel.Visible = false;
            _statePanel.Width = 0;
            _statePanel.Height = _toolbar.Height;
            // Parked at zero width on the right edge, so it takes no room.
            _statePanel.Location = new Point(toolbarWidth, 0);

            int actionWidth = MeasureToolbarControls(_actionPanel, actionControls);
            _actionPanel.Dock = DockStyle.None;
            _actionPanel.Width = actionWidth;
            _actionPanel.Height = _toolbar.Height;
            // Math.Max(0, ...) pins the strip to the left edge when the actions are wider than the
            // toolbar.
            _actionPanel.Location = new Point(Math.Max(0, toolbarWidth - actionWidth), 0);
            ArrangeToolbarControls(_toolbar, actionControls, _actionPanel.Left, _actionPanel.Padding.Top);

            int actionsLeft = Math.Max(_titleLabel.Left + 128, _actionPanel.Left);
            int logoLabelRight = Math.Max(_titleLabel.Left + 104, actionsLeft - 12);
            int titleWidth = Math.Max(120, logoLabelRight - _titleLabel.Left);
            _titleLabel.Width = titleWidth;
            _subtitleLabel.Width = titleWidth;
            // The labels go to the back and the action controls to the front. Where a narrow
            // toolbar makes them overlap, the controls stay on top and receive the mouse.
            _titleLabel.SendToBack();
            _subtitleLabel.SendToBack();
            _logoMark.BringToFront();
            foreach (Control control in actionControls)
            {
                control.BringToFront();
            }
            LogToolbarLayoutOnce(toolbarWidth, actionWidth, actionControls);
        }

        /// <summary>
        /// Sums the panel's left and right padding plus each control's width and horizontal
        /// margins. With the action panel's padding of 0 and 8, the 148-pixel status pill with
        /// 4-pixel margins alone totals 164.
        /// </summary>
        private static int MeasureToolbarControls(Panel panel, IEnumerable<Control> controls)
        {
            int total = panel.Padding.Left + panel.Padding.Right;
            foreach (Control control in controls)
            {
                total += control.Width + control.Margin.Left + control.Margin.Right;
            }
            return total;
        }

        /// <summary>
        /// Uses the smaller of the toolbar's client width and its native window width, never below
        /// 1. If reading the native rectangle throws, the client width is used.
        /// </summary>
        private int EffectiveToolbarPixelWidth()
        {
            int width = Math.Max(1, _toolbar.ClientSize.Width);
            try
            {
                if (_toolbar.IsHandleCreated)
                {
                    NativeMethods.RECT rect;
                    if (NativeMethods.GetWindowRect(_toolbar.Handle, out rect))
                    {
                        int rectWidth = rect.Right - rect.Left;
                        if (rectWidth > 0)
                        {
                            width = Math.Min(width, rectWidth);
                        }
                    }
                }
            }
            catch
            {
            }
            return Math.Max(1, width);
        }

        /// <summary>
        /// This overload starts the arrangement at the panel's own padding instead of at an
        /// explicit origin.
        /// </summary>
        private static void ArrangeToolbarControls(Panel panel, IEnumerable<Control> controls)
        {
            ArrangeToolbarControls(panel, controls, panel.Padding.Left, panel.Padding.Top);
        }
    }
}
