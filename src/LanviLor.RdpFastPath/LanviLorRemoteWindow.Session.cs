/*
 * Runs the session side of the remote window: it builds and places the toolbar buttons, switches
 * between normal, maximized and borderless full-screen modes, and reparents the external viewer
 * process's window into _hostPanel. Tick is the periodic driver. It reacts once to a viewer exit,
 * keeps calling AttachViewer until embedding succeeds or times out, updates the status pill, calls
 * UpdateConnectionQuality, and restarts the viewer when ShouldReconnectForScreenStall agrees. The
 * low-level keyboard and mouse hooks stamp input times under _inputLatencyLock, and
 * UpdateConnectionQuality pairs those stamps with the relay's last screen-data age to measure
 * input latency. Layout changes go through ForceJallaZoWindowLayout, while _windowModeChanging and
 * _snappingToRemoteAspect keep resize events from re-entering the aspect snap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanviLor.RdpFastPath
{
    /// <summary>
    /// The toolbar, window modes, viewer surface, input hooks, Tools menu, files drawer and the
    /// 250 ms tick of the remote window.
    /// </summary>
    internal sealed partial class LanviLorRemoteWindow
    {
        /// <summary>
        /// StripViewerCaption ORs this bit into the viewer's style, so the viewer behaves as a
        /// child window once SetParent moves it under the host panel.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        /// <summary>
        /// Sending this message with HTCAPTION makes the system treat a press on the toolbar as a
        /// press on a title bar, which starts the native window move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 2;
        /// <summary>
        /// These are the hook identifiers passed to SetWindowsHookEx for the low-level keyboard and
        /// mouse hooks.
        /// </summary>
        private const int WH_KEYBOARD_LL = 13;
        private const int WH_MOUSE_LL = 14;
        /// <summary>
        /// AttachViewer turns this into an attempt count using the timer interval. At a 250 ms
        /// interval, the 40th failed attempt marks embedding as failed.
        /// </summary>
        private const int ViewerEmbedTimeoutMs = 10000;
        /// <summary>
        /// The drawer width is used both to place the drawer in LayoutFilesDrawerOverlay and to
        /// wrap its labels at this width minus 30, which is 270 pixels.
        /// </summary>
        private const int FilesDrawerWidth = 300;

        /// <summary>
        /// Foreground and background pairs shared by the status and quality pills: one pair for
        /// connected, one for in progress, one for warning.
        /// </summary>
        private static readonly Color ConnectedFore = Color.FromArgb(4, 120, 87);
        private static readonly Color ConnectedBack = Color.FromArgb(220, 252, 231);
        private static readonly Color ProgressFore = Color.FromArgb(3, 105, 161);
        private static readonly Color ProgressBack = Color.FromArgb(224, 242, 254);
        private static readonly Color WarningFore = Color.FromArgb(180, 83, 9);
        private static readonly Color WarningBack = Color.FromArgb(254, 243, 199);

        /// <summary>
        /// The accent flag selects the alternate colour set. Every button takes its height from
        /// JallaZoRemoteToolbarButtonHeight, so all toolbar buttons line up.
        /// </summary>
        private JallaZoChromeButton CreateToolbarButton(string text, int width, bool accent, JallaZoIconKind icon, bool iconOnly)
        {
            return new JallaZoChromeButton
            {
                Text = text,
                IconKind = icon,
                IconOnly = iconOnly,
                Size = new Size(width, JallaZoRemoteToolbarButtonHeight),
                Margin = new Padding(4, 0, 4, 0),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = accent ? Color.FromArgb(185, 28, 28) : Color.FromArgb(15, 23, 42),
                BackColor = accent ? Color.FromArgb(254, 242, 242) : Color.FromArgb(241, 245, 249),
                BorderColor = accent ? Color.FromArgb(254, 202, 202) : Color.FromArgb(203, 213, 225)
            };
        }

        /// <summary>
        /// Window buttons are always icon-only and have no margins, so they sit flush. They also
        /// set no BorderColor, so their outline is stroked in BackColor.
        /// </summary>
        private JallaZoChromeButton CreateWindowButton(string glyph, int width, JallaZoIconKind icon)
        {
            return new JallaZoChromeButton
            {
                Text = glyph,
                IconKind = icon,
                IconOnly = true,
                Size = new Size(width, JallaZoRemoteToolbarButtonHeight),
                Margin = new Padding(0),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White
            };
        }

        /// <summary>
        /// Compact mode narrows Tools and Disconnect to icon-only buttons of the toolbar's height.
        /// </summary>
        private void ApplyToolbarCompactMode(bool compact)
        {
            _toolsButton.IconOnly = compact;
            // In compact mode the width is the toolbar's height. Otherwise 70 and 116 are the full
            // widths that leave room for the text.
            _toolsButton.Width = compact ? JallaZoRemoteToolbarHeight : 70;
            _disconnectButton.IconOnly = compact;
            _disconnectButton.Width = compact ? JallaZoRemoteToolbarHeight : 116;
        }

        /// <summary>
        /// Places the controls left to right from left, each with its horizontal margins, as
        /// MeasureToolbarControls counts them.
        /// </summary>
        private static void ArrangeToolbarControls(Panel panel, IEnumerable<Control> controls, int left, int top)
        {
            // x advances by left margin, then width, then right margin. Starting at 0, controls of
            // width 70 and 116 with 4-pixel margins land at 4 and 82. Every control shares the
            // same top, and vertical margins are ignored.
            int x = left;
            foreach (Control control in controls)
            {
                x += control.Margin.Left;
                control.Location = new Point(x, top);
                x += control.Width + control.Margin.Right;
            }
        }

        private void LogToolbarLayoutOnce(int toolbarWidth, int actionWidth, List<Control> actionControls)
        {
            // Only the first layout of this window is logged. Nothing in this method ever clears
            // the flag again.
            if (_toolbarLayoutLogged)
            {
                return;
            }
            _toolbarLayoutLogged = true;
            Program.WriteEvent(_logDir, "wrapper_toolbar_layout", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "toolbarWidth", toolbarWidth },
                { "actionWidth", actionWidth },
                { "compact", _toolsButton.IconOnly },
                { "controls", string.Join(",", actionControls.Select(control => control.AccessibleName + "@" + control.Left + ":" + control.Width)) }
            });
        }

        private void PaintToolbarChrome(object sender, PaintEventArgs e)
        {
            using (Pen border = new Pen(Color.FromArgb(203, 213, 225)))
            {
                // Draws a one-pixel separator along the toolbar's bottom row.
                e.Graphics.DrawLine(border, 0, _toolbar.Height - 1, _toolbar.Width, _toolbar.Height - 1);
            }
        }

        /// <summary>
        /// Live launches show their route under the title; a preview has no route.
        /// </summary>
        private void ApplyToolbarTheme()
        {
            _toolbar.BackColor = Color.White;
            _titleLabel.ForeColor = Color.FromArgb(15, 23, 42);
            _subtitleLabel.ForeColor = Color.FromArgb(22, 163, 74);
            bool showRoute = !_previewMode && _record != null;
            _subtitleLabel.Text = showRoute ? RemoteUiText.RouteSubtitle(_record) : string.Empty;
            _subtitleLabel.Visible = showRoute;
            // When the subtitle is hidden, the title moves down, from 4 to 9, so a single line
            // sits lower in the bar.
            _titleLabel.Top = showRoute ? 4 : 9;
            // Passing true repaints the child controls as well as the toolbar.
            _toolbar.Invalidate(true);
        }

        /// <summary>
        /// As the companion toolbar's status: the pill's border turns green once a first frame has
        /// been recorded, and stays blue before that.
        /// </summary>
        private void SetRemoteStatus(string text, Color foreColor, Color backColor, string accessibleDescription)
        {
            // A preview always counts as connected for the border colour, even though it has no
            // record.
            bool connected = _previewMode || (_record != null && _record.FirstFrameMs.HasValue);
            _statusLabel.Text = text;
            _statusLabel.ForeColor = foreColor;
            _statusLabel.BackColor = backColor;
            _statusLabel.BorderColor = connected ? Color.FromArgb(187, 247, 208) : Color.FromArgb(186, 230, 253);
            _statusLabel.AccessibleDescription = accessibleDescription;
            _toolTip.SetToolTip(_statusLabel, accessibleDescription);
        }

        private void UpdateWindowModeButtons()
        {
            bool maximized = WindowState == FormWindowState.Maximized;
            // Only the Text, accessible name and tooltip follow the window state. IconKind stays
            // the same, and an icon-only button does not draw its Text.
            _maximizeWindowButton.Text = maximized ? "❐" : "▢";
            _maximizeWindowButton.AccessibleName = maximized ? "Restore remote window" : "Maximize remote window";
            _toolTip.SetToolTip(_maximizeWindowButton, maximized ? "Restore window" : "Maximize or restore window");
            _fullScreenButton.Text = _isFullScreen ? "Exit full screen" : "Full screen";
            _fullScreenButton.AccessibleName = _fullScreenButton.Text;
            _toolTip.SetToolTip(_fullScreenButton, _isFullScreen ? "Exit borderless full screen" : "Enter borderless full screen");
        }

        private void BeginWindowDrag(object sender, MouseEventArgs e)
        {
            // Only a left press on a window that is neither full screen nor maximized starts a
            // move.
            if (e.Button != MouseButtons.Left || _isFullScreen || WindowState == FormWindowState.Maximized)
            {
                return;
            }
            // The mouse capture is released from the pressed control first, so the system's move
            // loop can take the mouse after the message.
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Borderless full screen over the whole screen; leaving it restores the bounds and state
        /// from before.
        /// </summary>
        private void ToggleFullScreen()
        {
            // The flag stays set while bounds and state change, so SnapNormalWindowToRemoteAspect,
            // which returns when the flag is set, ignores the intermediate sizes. The finally
            // block clears it even if a step throws.
            _windowModeChanging = true;
            try
            {
                if (!_isFullScreen)
                {
                    _restoreWindowState = WindowState;
                    // While maximized, Bounds is the maximized rectangle, so RestoreBounds is
                    // saved instead to get the normal size back later.
                    _restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    _isFullScreen = true;
                    // The state goes to Normal before the screen-sized Bounds are assigned, so
                    // those bounds apply to a normal window.
                    WindowState = FormWindowState.Normal;
                    // Screen.FromControl picks the monitor holding the window, and its full Bounds
                    // include the taskbar area.
                    Bounds = Screen.FromControl(this).Bounds;
                }
                else
                {
                    _isFullScreen = false;
                    // Leaving full screen reverses the entry steps: the saved normal rectangle
                    // first, then the saved state.
                    Bounds = _restoreBounds;
                    WindowState = _restoreWindowState;
                }
            }
            finally
            {
                _windowModeChanging = false;
            }
            // The buttons, layout and event are updated once, after the guard is cleared, using
            // the final bounds.
            UpdateWindowModeButtons();
            ForceJallaZoWindowLayout(_isFullScreen ? "full_screen_entered" : "full_screen_exited");
            Program.WriteEvent(_logDir, _isFullScreen ? "wrapper_full_screen_entered" : "wrapper_full_screen_exited", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "bounds", Bounds.ToString() }
            });
        }

        /// <summary>
        /// Maximizes to the working area, so the taskbar stays visible, or restores.
        /// </summary>
        private void ToggleMaximizeWindow()
        {
            // Leaving full screen first restores the saved state, and the toggle below then acts
            // on that state. For example, if full screen was entered from Maximized, this call
            // ends in Normal.
            if (_isFullScreen)
            {
                ToggleFullScreen();
            }
            _windowModeChanging = true;
            try
            {
                if (WindowState == FormWindowState.Maximized)
                {
                    WindowState = FormWindowState.Normal;
                }
                else
                {
                    // MaximizedBounds is set from the current monitor's working area every time,
                    // so maximizing on a different screen uses that screen's area.
                    MaximizedBounds = Screen.FromControl(this).WorkingArea;
                    WindowState = FormWindowState.Maximized;
                }
            }
            finally
            {
                _windowModeChanging = false;
            }
            UpdateWindowModeButtons();
            ForceJallaZoWindowLayout("maximize_toggled");
            Program.WriteEvent(_logDir, "wrapper_window_state_changed", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "windowState", WindowState.ToString() }
            });
        }

        private void OnRemoteWindowSizeChanged(object sender, EventArgs e)
        {
            // SizeChanged fires on every resize. Only a change of WindowState gets past this
            // check, such as maximizing from the system menu; plain resizing returns here.
            if (WindowState == _lastWindowState)
            {
                return;
            }
            _lastWindowState = WindowState;
            UpdateWindowModeButtons();
            ForceJallaZoWindowLayout("window_state_" + WindowState.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// In a normal window fitting the remote screen, the client height follows the width at the
        /// remote aspect plus the toolbar.
        /// </summary>
        private void SnapNormalWindowToRemoteAspect(string reason)
        {
            Size remote = RemoteDesktopPixelSize;
            // The guards cover, in order: re-entry (setting ClientSize below raises resize
            // events), mode switches, full screen, actual-size display, any non-normal state, and
            // an unknown remote size.
            if (_snappingToRemoteAspect || _windowModeChanging || _isFullScreen || !_fitToWindow || WindowState != FormWindowState.Normal || remote.Width <= 0 || remote.Height <= 0)
            {
                return;
            }
            int toolbarHeight = _toolbar.Height;
            // Example: a client 1280 wide showing a 1920x1080 remote desktop gives a viewer height
            // of 720. With a 40-pixel toolbar, the target becomes 1280x760.
            int viewerHeight = (int)Math.Round(ClientSize.Width * (double)remote.Height / remote.Width);
            Size target = ClampClientSizeToMinimum(new Size(ClientSize.Width, viewerHeight + toolbarHeight), toolbarHeight);
            // An unchanged size skips both the assignment and the event, so repeated calls stay
            // quiet.
            if (target == ClientSize)
            {
                return;
            }
            _snappingToRemoteAspect = true;
            try
            {
                ClientSize = target;
            }
            finally
            {
                _snappingToRemoteAspect = false;
            }
            Program.WriteEvent(_logDir, "wrapper_aspect_snapped", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "reason", reason },
                { "clientSize", ClientSize.Width + "x" + ClientSize.Height }
            });
        }

        private Size ClampClientSizeToMinimum(Size size, int toolbarHeight)
        {
            // Each side is raised to at least the larger of the form's MinimumSize and the viewer
            // minimum. For the height, the toolbar is added to the viewer minimum.
            return new Size(
                Math.Max(size.Width, Math.Max(MinimumSize.Width, MinViewerTopLevelWidth)),
                Math.Max(size.Height, Math.Max(MinimumSize.Height, toolbarHeight + MinViewerTopLevelHeight)));
        }

        private void ForceJallaZoWindowLayout(string reason)
        {
            // PerformLayout runs first so the docked panels have their new sizes before the
            // toolbar, viewer and drawer are placed from them.
            PerformLayout();
            LayoutJallaZoToolbar();
            LayoutViewerSurface(reason);
            LayoutFilesDrawerOverlay();
            _toolbar.Invalidate(true);
            _hostPanel.Invalidate();
        }

        /// <summary>
        /// Fit fills the content panel; actual size gives the host the remote size, scrolled when
        /// it is larger.
        /// </summary>
        private void LayoutViewerSurface(string reason)
        {
            Size remote = RemoteDesktopPixelSize;
            // Actual size needs fit-to-window to be off and a known remote size. An unknown size
            // falls back to filling the panel.
            bool actualSize = !_fitToWindow && remote.Width > 0 && remote.Height > 0;
            // AutoScroll lets the content panel scroll a host panel that is larger than itself.
            _contentPanel.AutoScroll = actualSize;
            Rectangle bounds = actualSize ? new Rectangle(Point.Empty, remote) : _contentPanel.ClientRectangle;
            // Comparing first avoids a bounds assignment, and the layout it causes, when nothing
            // has moved.
            if (_hostPanel.Bounds != bounds)
            {
                _hostPanel.Bounds = bounds;
            }
            // The resize is not forced here, so ResizeViewer skips the native call if the host
            // size has not changed since its last request.
            ResizeViewer(0, false);
        }

        /// <summary>
        /// Sizes an embedded viewer to the host panel, at once or after delayMs; unchanged bounds
        /// are skipped unless forced.
        /// </summary>
        private void ResizeViewer(int delayMs, bool force)
        {
            if (delayMs > 0)
            {
                // This is a one-shot timer. On its first tick it disposes itself, then calls back
                // with zero delay and the same force flag, unless the window was disposed in the
                // meantime.
                Timer delay = new Timer { Interval = delayMs };
                delay.Tick += delegate
                {
                    delay.Dispose();
                    if (!IsDisposed) ResizeViewer(0, force);
                };
                delay.Start();
                return;
            }
            // There is nothing to size until AttachViewer has reparented a viewer.
            if (_viewerHwnd == IntPtr.Zero || !_viewerHostedAsChild)
            {
                return;
            }
            // The viewer is never requested smaller than the minimum sizes, even when the host
            // panel is, for example a 0x0 client while minimized.
            Rectangle bounds = new Rectangle(0, 0, Math.Max(MinViewerTopLevelWidth, _hostPanel.ClientSize.Width), Math.Max(MinViewerTopLevelHeight, _hostPanel.ClientSize.Height));
            if (!force && bounds == _lastRequestedViewerBounds)
            {
                return;
            }
            // The bounds are remembered before the call, whether or not SetWindowPos succeeds, so
            // a failed request is not retried unless forced.
            _lastRequestedViewerBounds = bounds;
            // Because the viewer is a child of the host panel, position 0,0 is the panel's
            // top-left corner.
            bool ok = NativeMethods.SetWindowPos(_viewerHwnd, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, LanviLorCompanionToolbar.SWP_NOZORDER | LanviLorCompanionToolbar.SWP_NOACTIVATE);
            // Telemetry is written at most once per second. Resizes in between are still applied
            // but not logged.
            if ((DateTime.UtcNow - _lastViewerResizeTelemetryUtc).TotalMilliseconds >= 1000)
            {
                _lastViewerResizeTelemetryUtc = DateTime.UtcNow;
                Program.WriteEvent(_logDir, "wrapper_viewer_resized", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "pid", _record.Pid },
                    { "size", bounds.Width + "x" + bounds.Height },
                    { "ok", ok }
                });
            }
        }

        /// <summary>
        /// Re-strips the viewer's caption at most every ViewerChromeMaintenanceIntervalMs and sizes
        /// it again.
        /// </summary>
        private void StabilizeEmbeddedViewer(string reason)
        {
            if (_viewerHwnd == IntPtr.Zero || !_viewerHostedAsChild)
            {
                return;
            }
            // Caption stripping runs at most once per interval, while the resize below is forced
            // on every call.
            if ((DateTime.UtcNow - _lastViewerChromeEnforceUtc).TotalMilliseconds >= ViewerChromeMaintenanceIntervalMs)
            {
                _lastViewerChromeEnforceUtc = DateTime.UtcNow;
                StripViewerCaption(_viewerHwnd);
            }
            ResizeViewer(0, true);
        }

        private static void StripViewerCaption(IntPtr hwnd)
        {
            int style = NativeMethods.GetWindowLong(hwnd, LanviLorCompanionToolbar.GWL_STYLE);
            // Only the caption and sizing-frame bits are cleared, and all other style bits are
            // kept.
            style &= ~(LanviLorCompanionToolbar.WS_CAPTION | LanviLorCompanionToolbar.WS_THICKFRAME);
            NativeMethods.SetWindowLong(hwnd, LanviLorCompanionToolbar.GWL_STYLE, style | WS_CHILD);
            // With no move, size or Z-order change, SWP_FRAMECHANGED makes the system recompute
            // the frame, so the new style takes effect.
            NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, LanviLorCompanionToolbar.SWP_NOMOVE | LanviLorCompanionToolbar.SWP_NOSIZE | LanviLorCompanionToolbar.SWP_NOZORDER | LanviLorCompanionToolbar.SWP_NOACTIVATE | LanviLorCompanionToolbar.SWP_FRAMECHANGED);
        }

        private void FocusViewerForMouse(string reason)
        {
            if (_viewerHwnd == IntPtr.Zero)
            {
                return;
            }
            // The result of SetForegroundWindow is only logged, and nothing here retries a failed
            // attempt.
            bool ok = NativeMethods.SetForegroundWindow(_viewerHwnd);
            if ((DateTime.UtcNow - _lastViewerFocusTelemetryUtc).TotalMilliseconds >= 1000)
            {
                _lastViewerFocusTelemetryUtc = DateTime.UtcNow;
                Program.WriteEvent(_logDir, "wrapper_viewer_focus", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "reason", reason },
                    { "ok", ok }
                });
            }
        }

        /// <summary>
        /// Finds the viewer's window as the companion toolbar does and hosts it as a child without
        /// its caption. After ViewerEmbedTimeoutMs of attempts the viewer stays in its own window.
        /// </summary>
        private void AttachViewer()
        {
            // Attaching stops once a viewer is attached or embedding has been given up.
            // ResetViewerAttach clears both conditions to start over.
            if (_viewerHwnd != IntPtr.Zero || _viewerEmbedFailed)
            {
                return;
            }
            // The attempt is counted before the search, so the timeout covers every call,
            // including those that find no window.
            _attachViewerAttempts++;
            IntPtr hwnd = LanviLorCompanionToolbar.FindViewerWindowHandle(_record);
            if (hwnd != IntPtr.Zero)
            {
                StripViewerCaption(hwnd);
                // A nonzero return from SetParent is taken as success.
                _viewerHostedAsChild = NativeMethods.SetParent(hwnd, _hostPanel.Handle) != IntPtr.Zero;
            }
            if (_viewerHostedAsChild)
            {
                _viewerHwnd = hwnd;
                _lastViewerChromeEnforceUtc = DateTime.UtcNow;
                NativeMethods.ShowWindow(_viewerHwnd, 5);
                // The resize is forced so the new child gets the host size even if the remembered
                // bounds already match.
                ResizeViewer(0, true);
            }
            else if (_attachViewerAttempts * _timer.Interval >= ViewerEmbedTimeoutMs)
            {
                _viewerEmbedFailed = true;
            }
            else
            {
                // While attempts continue, nothing is repainted or logged, so failed attempts stay
                // silent until the timeout.
                return;
            }
            // The repaint updates the overlay: it disappears once hosted and switches to the
            // own-window message on failure.
            _hostPanel.Invalidate();
            Program.WriteEvent(_logDir, _viewerEmbedFailed ? "wrapper_viewer_embed_failed" : "wrapper_viewer_embedded", new Dictionary<string, object>
            {
                { "requestId", _record.RequestId },
                { "pid", _record.Pid },
                { "attempts", _attachViewerAttempts },
                { "viewerFound", hwnd != IntPtr.Zero }
            });
        }

        private void ResetViewerAttach()
        {
            _viewerHwnd = IntPtr.Zero;
            _viewerHostedAsChild = false;
            _viewerEmbedFailed = false;
            // Clearing this flag lets Tick handle a later exit of the next viewer.
            _viewerExitHandled = false;
            _attachViewerAttempts = 0;
            _hostPanel.Invalidate();
        }

        private void RestartViewerFromWindow(string reason)
        {
            Program.RestartViewer(_record, _logDir, reason);
            // The attach state is reset after the restart, so the next Tick searches for the new
            // viewer's window.
            ResetViewerAttach();
        }

        private bool ViewerRunning()
        {
            try
            {
                // Any exception while reading the process state counts as not running.
                return _record.Process != null && !_record.Process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A plain painted desktop standing in for the remote screen of a preview launch.
        /// </summary>
        private void PaintPreviewRemoteDesktop(object sender, PaintEventArgs e)
        {
            Rectangle bounds = _hostPanel.ClientRectangle;
            using (SolidBrush desktop = new SolidBrush(Color.FromArgb(30, 64, 175)))
            using (SolidBrush taskbar = new SolidBrush(Color.FromArgb(15, 23, 42)))
            using (Font font = new Font("Segoe UI", 14F, FontStyle.Bold))
            {
                e.Graphics.FillRectangle(desktop, bounds);
                // A 36-pixel bar is drawn along the bottom, and the window Text is centred in the
                // area above it.
                e.Graphics.FillRectangle(taskbar, new Rectangle(bounds.Left, bounds.Bottom - 36, bounds.Width, 36));
                TextRenderer.DrawText(e.Graphics, Text, font, new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height - 36), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// A centred message while no viewer is embedded: opening, in its own window, or closed.
        /// </summary>
        private void PaintViewerUnavailableOverlay(object sender, PaintEventArgs e)
        {
            if (_previewMode || _viewerHostedAsChild)
            {
                return;
            }
            // When more than one state applies, closed wins over an embed failure, which wins over
            // opening.
            string message = _viewerExitHandled
                ? "The remote screen is closed"
                : _viewerEmbedFailed ? "The remote screen is open in its own window" : "Opening the remote screen...";
            using (Font font = new Font("Segoe UI", 11F, FontStyle.Regular))
            {
                TextRenderer.DrawText(e.Graphics, message, font, _hostPanel.ClientRectangle, Color.FromArgb(148, 163, 184), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        private void InstallKeyboardHook(string reason)
        {
            // A second install while a hook is already held returns without adding another hook.
            if (_keyboardHookHandle != IntPtr.Zero)
            {
                return;
            }
            // The hook delegate must stay referenced for as long as the hook is installed, because
            // native code holds only a pointer to it. Thread id 0 with the module handle installs
            // a desktop-wide low-level hook.
            _keyboardHookHandle = NativeMethods.SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardHookProc, Marshal.GetHINSTANCE(typeof(LanviLorRemoteWindow).Module), 0);
            LogHook("wrapper_keyboard_hook_installed", reason, _keyboardHookHandle != IntPtr.Zero);
        }

        private void UninstallKeyboardHook(string reason)
        {
            if (_keyboardHookHandle == IntPtr.Zero)
            {
                return;
            }
            // The unhook result is only logged. The handle is cleared either way, so a later
            // install can go ahead.
            LogHook("wrapper_keyboard_hook_removed", reason, NativeMethods.UnhookWindowsHookEx(_keyboardHookHandle));
            _keyboardHookHandle = IntPtr.Zero;
        }

        private void InstallMouseHook(string reason)
        {
            if (_mouseHookHandle != IntPtr.Zero)
            {
                return;
            }
            _mouseHookHandle = NativeMethods.SetWindowsHookEx(WH_MOUSE_LL, _mouseHookProc, Marshal.GetHINSTANCE(typeof(LanviLorRemoteWindow).Module), 0);
            LogHook("wrapper_mouse_hook_installed", reason, _mouseHookHandle != IntPtr.Zero);
        }

        private void UninstallMouseHook(string reason)
        {
            if (_mouseHookHandle == IntPtr.Zero)
            {
                return;
            }
            LogHook("wrapper_mouse_hook_removed", reason, NativeMethods.UnhookWindowsHookEx(_mouseHookHandle));
            _mouseHookHandle = IntPtr.Zero;
        }

        private void LogHook(string eventName, string reason, bool ok)
        {
            Program.WriteEvent(_logDir, eventName, new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "reason", reason },
                { "ok", ok }
            });
        }

        /// <summary>
        /// While this window is in front, a key stamps the input time for the latency sample and,
        /// after KeyboardHookFocusIdleThresholdMs of idleness and at most every
        /// KeyboardHookFocusMinIntervalMs, gives the viewer focus.
        /// </summary>
        private IntPtr LowLevelKeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Input counts only while this window is in front. A negative nCode goes straight to
            // CallNextHookEx, as the hook rules require.
            if (nCode >= 0 && NativeMethods.GetForegroundWindow() == Handle)
            {
                DateTime now = DateTime.UtcNow;
                StampInput(now, "keyboard");
                // Only the first key after an idle gap refocuses the viewer. Steady typing keeps
                // refreshing the activity time, so there is no refocus in the middle of it.
                if ((now - _lastKeyboardHookActivityUtc).TotalMilliseconds >= KeyboardHookFocusIdleThresholdMs
                    && (now - _lastKeyboardFocusUtc).TotalMilliseconds >= KeyboardHookFocusMinIntervalMs)
                {
                    _lastKeyboardFocusUtc = now;
                    FocusViewerForMouse("keyboard_hook");
                }
                // The activity time is updated after the check, so the gap measured is the one
                // between this key and the previous one.
                _lastKeyboardHookActivityUtc = now;
            }
            // Every event is passed on to the next hook, and input is never consumed here.
            return NativeMethods.CallNextHookEx(_keyboardHookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// As the keyboard hook, with focus given at most every MouseHookFocusMinIntervalMs.
        /// </summary>
        private IntPtr LowLevelMouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && NativeMethods.GetForegroundWindow() == Handle)
            {
                DateTime now = DateTime.UtcNow;
                StampInput(now, "mouse");
                // Mouse events have no idle condition and are limited only by the minimum
                // interval.
                if ((now - _lastMouseFocusUtc).TotalMilliseconds >= MouseHookFocusMinIntervalMs)
                {
                    _lastMouseFocusUtc = now;
                    FocusViewerForMouse("mouse_hook");
                }
            }
            return NativeMethods.CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
        }

        private void StampInput(DateTime now, string source)
        {
            // The same lock guards these fields for Tick and UpdateConnectionQuality, which read
            // them.
            lock (_inputLatencyLock)
            {
                _lastInputForwardUtc = now;
                // The pending flag asks UpdateConnectionQuality to measure the next screen data
                // that arrives after this time.
                _inputLatencyPending = true;
                _lastInputLatencySource = source;
            }
        }

        private void ShowToolsMenu()
        {
            // The menus are built once, on first use, so whether Reconnect appears depends on
            // _previewMode at that moment.
            if (_toolsMenu == null)
            {
                _displayMenu = new ContextMenuStrip();
                _displayMenu.Items.Add("Fit to window", null, delegate { SetDisplayMode(true); });
                _displayMenu.Items.Add("Actual size", null, delegate { SetDisplayMode(false); });
                _toolsMenu = new ContextMenuStrip();
                _toolsMenu.Items.Add(new ToolStripMenuItem("Display") { DropDown = _displayMenu });
                _toolsMenu.Items.Add("Remote files", null, delegate { ToggleFilesDrawer(); });
                _toolsMenu.Items.Add(new ToolStripMenuItem("Text clipboard is shared with the remote desktop") { Enabled = false });
                if (!_previewMode)
                {
                    _toolsMenu.Items.Add("Reconnect", null, delegate { RestartViewerFromWindow("tools_menu_reconnect"); });
                }
            }
            ((ToolStripMenuItem)_displayMenu.Items[0]).Checked = _fitToWindow;
            ((ToolStripMenuItem)_displayMenu.Items[1]).Checked = !_fitToWindow;
            // The menu opens at the button's lower-left corner.
            _toolsMenu.Show(_toolsButton, new Point(0, _toolsButton.Height));
        }

        private void SetDisplayMode(bool fitToWindow)
        {
            _fitToWindow = fitToWindow;
            // The layout runs first so the host bounds reflect the new mode before the snap reads
            // ClientSize. In actual-size mode the snap returns at once.
            LayoutViewerSurface(fitToWindow ? "display_fit_to_window" : "display_actual_size");
            SnapNormalWindowToRemoteAspect("display_fit_to_window");
            Program.WriteEvent(_logDir, "wrapper_display_mode", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "fitToWindow", fitToWindow }
            });
        }

        /// <summary>
        /// A right-hand drawer over the viewer: the files of FileDownloadDir, the reason when file
        /// transfer is unavailable, and a button that runs the file transfer command.
        /// </summary>
        private Panel BuildFilesDrawer()
        {
            Panel drawer = new Panel
            {
                Width = FilesDrawerWidth,
                BackColor = Color.White,
                Padding = new Padding(12),
                Visible = false
            };
            Label header = new Label
            {
                Text = "Remote files",
                Dock = DockStyle.Top,
                Height = 28,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 9.25F, FontStyle.Bold)
            };
            _drawerList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            Button open = new Button
            {
                Text = RemoteUiText.FileButtonDescription(_record),
                Dock = DockStyle.Bottom,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            open.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            open.Click += delegate { Program.LaunchFileTransferCommand(_fileTransferCommand, _logDir, _record, "wrapper_files_drawer"); };
            // The Fill list is added first, so it is docked last and takes only the space left by
            // the bottom button and the top header.
            drawer.Controls.Add(_drawerList);
            drawer.Controls.Add(open);
            drawer.Controls.Add(header);
            return drawer;
        }

        private void ToggleFilesDrawer()
        {
            // The folder is read only when the drawer opens, so each opening shows the current
            // files.
            _filesDrawerVisible = !_filesDrawerVisible;
            if (_filesDrawerVisible)
            {
                RefreshFilesDrawer();
            }
            LayoutFilesDrawerOverlay();
            Program.WriteEvent(_logDir, "wrapper_files_drawer", new Dictionary<string, object>
            {
                { "requestId", _record == null ? null : _record.RequestId },
                { "visible", _filesDrawerVisible }
            });
        }

        private void RefreshFilesDrawer()
        {
            _drawerList.Controls.Clear();
            List<string> lines = new List<string>();
            string folder = _record == null ? null : _record.FileDownloadDir;
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                // Only file names at the top level are listed, without subfolders, sorted by
                // ordinal comparison ignoring case.
                lines.AddRange(Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            }
            if (lines.Count == 0)
            {
                // This placeholder covers a blank path, a missing folder and an empty folder
                // alike.
                lines.Add("No files yet");
            }
            if (_record != null && !string.IsNullOrWhiteSpace(_record.FileTransferUnavailableReason))
            {
                // The unavailability reason goes above the file list, in the warning colour,
                // wrapped at 270 pixels.
                _drawerList.Controls.Add(new Label { Text = _record.FileTransferUnavailableReason, AutoSize = true, MaximumSize = new Size(FilesDrawerWidth - 30, 0), ForeColor = WarningFore, Margin = new Padding(0, 0, 0, 8) });
            }
            foreach (string line in lines)
            {
                _drawerList.Controls.Add(new Label { Text = line, AutoSize = true, MaximumSize = new Size(FilesDrawerWidth - 30, 0), ForeColor = Color.FromArgb(15, 23, 42) });
            }
        }

        private void LayoutFilesDrawerOverlay()
        {
            // The drawer is right-aligned. On a panel narrower than 300 it starts at 0 and takes
            // the full width; for example, a 250-wide panel gives x 0 and width 250.
            _filesDrawer.Bounds = new Rectangle(Math.Max(0, _contentPanel.ClientSize.Width - FilesDrawerWidth), 0, Math.Min(FilesDrawerWidth, _contentPanel.ClientSize.Width), _contentPanel.ClientSize.Height);
            _filesDrawer.Visible = _filesDrawerVisible;
            if (_filesDrawerVisible)
            {
                // BringToFront keeps the drawer above the host panel and the embedded viewer's
                // surface.
                _filesDrawer.BringToFront();
            }
        }

        /// <summary>
        /// Every 250 ms for a live launch: a viewer that exited is handed once to the fallback
        /// rules; a running one is attached, its status follows the record, and the quality and
        /// stall rules run.
        /// </summary>
        private void Tick()
        {
            if (_previewMode || _record == null)
            {
                return;
            }
            // A viewer whose process state cannot be read counts as exited, the same as one that
            // has ended.
            if (!ViewerRunning())
            {
                if (_viewerExitHandled)
                {
                    return;
                }
                // The flag is set before the fallback runs, so later ticks do not repeat it while
                // the viewer stays down.
                _viewerExitHandled = true;
                Program.InvokeFallbackAfterViewerExit(_record, _logDir);
                // The fallback may start a new viewer. In that case the attach state is reset and
                // a later tick embeds the new window.
                if (ViewerRunning())
                {
                    ResetViewerAttach();
                    return;
                }
                // Marking the viewer unhosted makes the overlay paint the closed message.
                _viewerHostedAsChild = false;
                SetRemoteStatus("Disconnected", WarningFore, WarningBack, "The remote screen is closed");
                _hostPanel.Invalidate();
                return;
            }
            // AttachViewer returns at once when a viewer is already attached or embedding has
            // failed, so calling it on every tick costs little.
            AttachViewer();
            // The status follows the record's furthest milestone: first frame, then connected,
            // otherwise connecting.
            if (_record.FirstFrameMs.HasValue)
            {
                SetRemoteStatus("Connected", ConnectedFore, ConnectedBack, "The remote screen is ready");
            }
            else if (_record.ConnectedMs.HasValue)
            {
                SetRemoteStatus("Opening screen", ProgressFore, ProgressBack, "The remote desktop is connected and the screen is opening");
            }
            else
            {
                SetRemoteStatus("Connecting", ProgressFore, ProgressBack, "Connecting to the remote screen");
            }
            TunnelQualitySnapshot snapshot = UpdateConnectionQuality(false);
            DateTime now = DateTime.UtcNow;
            long? inputAgeMs;
            lock (_inputLatencyLock)
            {
                // The MinValue sentinel means no input has been seen yet, which gives null.
                inputAgeMs = _lastInputForwardUtc == DateTime.MinValue ? (long?)null : (long)(now - _lastInputForwardUtc).TotalMilliseconds;
            }
            // Stall checks run only after a first frame and only when the relay produced a
            // snapshot.
            if (_record.FirstFrameMs.HasValue && snapshot != null
                && ShouldReconnectForScreenStall(snapshot.LastActivityAgeMs, inputAgeMs, _record.AutoRetryAfterFrameStallCount, _record.LastFrameStallReconnectUtc, now))
            {
                // The count and time are stored on the record, so the cap and cooldown carry
                // across viewer restarts.
                _record.AutoRetryAfterFrameStallCount++;
                _record.LastFrameStallReconnectUtc = now;
                Program.WriteEvent(_logDir, "wrapper_screen_stall_reconnect", new Dictionary<string, object>
                {
                    { "requestId", _record.RequestId },
                    { "pid", _record.Pid },
                    { "lastActivityAgeMs", snapshot.LastActivityAgeMs },
                    { "inputAgeMs", inputAgeMs },
                    { "attempt", _record.AutoRetryAfterFrameStallCount }
                });
                RestartViewerFromWindow("screen_stall");
            }
        }

        /// <summary>
        /// A stall is no screen data for ScreenHeartbeatStallMs, or input between the two input-age
        /// limits with no screen data since it for InputDrivenScreenStallMs. It reconnects at most
        /// ScreenStallReconnectMaxAttempts times, ScreenStallReconnectCooldownMs apart.
        /// </summary>
        internal static bool ShouldReconnectForScreenStall(long? heartbeatAgeMs, long? inputAgeMs, int attempts, DateTime lastReconnectUtc, DateTime nowUtc)
        {
            // A missing heartbeat age, a reached attempt cap, or a call inside the cooldown rules
            // out a reconnect before either stall test runs.
            if (!heartbeatAgeMs.HasValue || attempts >= ScreenStallReconnectMaxAttempts || (nowUtc - lastReconnectUtc).TotalMilliseconds < ScreenStallReconnectCooldownMs)
            {
                return false;
            }
            // Example: input 2000 ms ago inside both limits, with no screen data for 2500 ms, is a
            // stall when 2500 is at least InputDrivenScreenStallMs. Screen data that arrived after
            // the input (a heartbeat age of 1500, below 2000) rules it out.
            bool inputDriven = inputAgeMs.HasValue
                && inputAgeMs.Value >= InputDrivenScreenStallMinInputAgeMs
                && inputAgeMs.Value <= InputDrivenScreenStallMaxInputAgeMs
                && heartbeatAgeMs.Value >= inputAgeMs.Value
                && heartbeatAgeMs.Value >= InputDrivenScreenStallMs;
            return heartbeatAgeMs.Value >= ScreenHeartbeatStallMs || inputDriven;
        }

        /// <summary>
        /// The quality pill from the relay's readings: stalled when no screen data for
        /// InputDrivenScreenStallMs, else named by the last input latency (pending input to the next
        /// screen data). Hidden without a relay; a preview shows it with no readings. Returns the
        /// snapshot, or null.
        /// </summary>
        private TunnelQualitySnapshot UpdateConnectionQuality(bool force)
        {
            TunnelProxySession proxy = _record == null ? null : _record.TunnelProxy;
            // Without a relay, the pill is hidden and the toolbar is laid out again, but only when
            // that changes the pill's visibility.
            if (!_previewMode && proxy == null)
            {
                if (_qualityLabel.Visible)
                {
                    _qualityLabel.Visible = false;
                    LayoutJallaZoToolbar();
                }
                return null;
            }
            TunnelQualitySnapshot snapshot = _previewMode ? null : proxy.Snapshot();
            string status;
            string detail;
            if (snapshot == null)
            {
                status = "Preview";
                detail = "Preview launch: no network readings";
            }
            else
            {
                long? latencyMs;
                lock (_inputLatencyLock)
                {
                    if (_inputLatencyPending && snapshot.LastActivityAgeMs.HasValue)
                    {
                        // The time of the last screen data is rebuilt from its age as now minus
                        // that age.
                        DateTime lastScreenUtc = DateTime.UtcNow.AddMilliseconds(-snapshot.LastActivityAgeMs.Value);
                        // Only screen data newer than the input closes the measurement. For
                        // example, input at t and an age of 40 ms read at t+120 put the screen
                        // data at t+80, giving a latency of 80 ms.
                        if (lastScreenUtc > _lastInputForwardUtc)
                        {
                            _lastInputLatencyMs = (long)(lastScreenUtc - _lastInputForwardUtc).TotalMilliseconds;
                            _inputLatencyPending = false;
                        }
                    }
                    // The last measured latency is kept across ticks until a newer measurement
                    // replaces it.
                    latencyMs = _lastInputLatencyMs;
                }
                // The status is chosen in order: no reading, stalled, no latency yet, then latency
                // bands with inclusive limits. 100 ms is Fast, 180 ms is Fair, and 251 ms is Slow.
                if (!snapshot.LastActivityAgeMs.HasValue) status = "Checking";
                else if (snapshot.LastActivityAgeMs.Value >= InputDrivenScreenStallMs) status = "Stalled";
                else if (!latencyMs.HasValue) status = "Live";
                else status = latencyMs.Value <= 100 ? "Fast" : latencyMs.Value <= 250 ? "Fair" : "Slow";
                detail = string.Format(
                    "Up {0} B ({1}), down {2} B ({3}), last screen data {4}, input latency {5} ({6})",
                    snapshot.UploadBytes,
                    snapshot.UploadBps.HasValue ? snapshot.UploadBps.Value.ToString("0") + " B/s" : "n/a",
                    snapshot.DownloadBytes,
                    snapshot.DownloadBps.HasValue ? snapshot.DownloadBps.Value.ToString("0") + " B/s" : "n/a",
                    snapshot.LastActivityAgeMs.HasValue ? snapshot.LastActivityAgeMs.Value + " ms ago" : "none yet",
                    latencyMs.HasValue ? latencyMs.Value + " ms" : "n/a",
                    snapshot.Source);
            }
            bool warning = status == "Stalled" || status == "Slow";
            _qualityLabel.Text = status;
            // Stalled and Slow take the warning colours, Preview and Checking take the progress
            // colours, and every other status takes the connected colours.
            _qualityLabel.ForeColor = warning ? WarningFore : snapshot == null || status == "Checking" ? ProgressFore : ConnectedFore;
            _qualityLabel.BackColor = warning ? WarningBack : snapshot == null || status == "Checking" ? ProgressBack : ConnectedBack;
            _qualityLabel.AccessibleDescription = detail;
            _toolTip.SetToolTip(_qualityLabel, detail);
            // The toolbar is laid out again only when the pill first becomes visible, since its
            // presence changes the layout.
            if (!_qualityLabel.Visible)
            {
                _qualityLabel.Visible = true;
                LayoutJallaZoToolbar();
            }
            // An event is written only on a status change or when forced, but the last status is
            // updated either way.
            if (force || status != _lastQualityStatus)
            {
                Program.WriteEvent(_logDir, "wrapper_quality", new Dictionary<string, object>
                {
                    { "requestId", _record == null ? null : _record.RequestId },
                    { "status", status },
                    { "uploadBytes", snapshot == null ? (long?)null : snapshot.UploadBytes },
                    { "downloadBytes", snapshot == null ? (long?)null : snapshot.DownloadBytes },
                    { "lastActivityAgeMs", snapshot == null ? null : snapshot.LastActivityAgeMs },
                    { "inputLatencyMs", _lastInputLatencyMs },
                    { "inputLatencySource", _lastInputLatencySource }
                });
            }
            _lastQualityStatus = status;
            return snapshot;
        }
    }
}
