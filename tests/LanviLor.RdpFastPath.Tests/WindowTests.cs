/*
 * Drives the companion toolbar and the remote window in this process, and checks their status
 * text, file-folder command, full-screen bounds, Tools menu and how they end a launch. Private
 * controls are read by reflection through Field, and Pump runs the message loop until a condition
 * holds, so form timers and events can fire on the test thread. Each test instance starts a sleep
 * process that LiveRecord gives to the forms as the launch's process. The constructor sets
 * Program's log folder to a new folder and its viewer path to the test output directory before any
 * form is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanviLor.RdpFastPath.Tests
{
    /// <summary>The engine's windows in this process, under the X display the tests run in.</summary>
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// ClosingTheWindowEndsTheLaunch expects closing the window to end this process, so Dispose
        /// kills it only when it is still running.
        /// </summary>
        private readonly Process _sleeper = Process.Start("sleep", "60");

        public WindowTests()
        {
            Program.LogDir = Processes.NewFolder();
            Program.ViewerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanvilor-rdp-viewer.exe");
        }

        public void Dispose()
        {
            if (!_sleeper.HasExited) _sleeper.Kill();
        }

        /// <summary>
        /// GetField returns null for a wrong name, so a renamed field fails the test at GetValue,
        /// and a wrong T fails at the cast.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Checks the condition every 20 ms and pumps messages in between, returning true as soon
        /// as it holds or false once 20 seconds have passed without it.
        /// </summary>
        private static bool Pump(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 20000) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        private LaunchRecord LiveRecord()
        {
            // The 1600 by 900 desktop and the wrapper flag are used by the live-status and close
            // tests.
            return new LaunchRecord { RequestId = "window-test", BusinessId = "B1", Process = _sleeper, Pid = _sleeper.Id, DesktopWidth = 1600, DesktopHeight = 900, WrapperEnabled = true };
        }

        [Fact]
        public void CompanionToolbarShowsConnectingAndClosesWhenTheViewerExits()
        {
            // This process exits after about a second, so the toolbar should close on its own well
            // inside Pump's 20 second limit.
            Process viewer = Process.Start("sleep", "1");
            LanviLorCompanionToolbar toolbar = new LanviLorCompanionToolbar(new LaunchRecord { Process = viewer, Pid = viewer.Id }, null, Program.LogDir);
            bool closed = false;
            toolbar.FormClosed += delegate { closed = true; };
            toolbar.Show();
            Application.DoEvents();
            // One DoEvents after Show must be enough for the label to read Connecting, before the
            // viewer has exited.
            Assert.Equal("Connecting", Field<Label>(toolbar, "_statusLabel").Text);
            Assert.True(Pump(() => closed));
        }

        [Fact]
        public void CompanionFilesButtonStartsTheCommandWithTheDownloadFolder()
        {
            string folder = Path.Combine(Program.LogDir, "Remote Files");
            string script = Path.Combine(Program.LogDir, "files.sh");
            // The script writes its first argument into a file named after that argument plus
            // .txt; for "<LogDir>/Remote Files" it writes "<LogDir>/Remote Files.txt", showing
            // which folder the button passed.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$1.txt\"\n");
            // WaitForExit ensures the script is executable before the button can run it.
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (LanviLorCompanionToolbar toolbar = new LanviLorCompanionToolbar(new LaunchRecord { Process = _sleeper, Pid = _sleeper.Id, FileDownloadDir = folder }, script, Program.LogDir))
            {
                toolbar.Show();
                Field<Button>(toolbar, "_fileButton").PerformClick();
                // The log folder is new, so this folder exists only if the click created it.
                Assert.True(Directory.Exists(folder));
                Assert.True(Processes.WaitFor(() => File.Exists(folder + ".txt"), 10000));
                Assert.Equal(folder, File.ReadAllText(folder + ".txt").Trim());
            }
        }

        [Fact]
        public void PreviewShowsConnectedWithNoViewer()
        {
            using (LanviLorRemoteWindow window = new LanviLorRemoteWindow(new LaunchRecord { PreviewMode = true, BusinessId = "B1", DesktopWidth = 1600, DesktopHeight = 900 }, null, Program.LogDir))
            {
                window.Show();
                Assert.True(Pump(() => Field<JallaZoPill>(window, "_statusLabel").Text == "Connected"));
                Assert.Equal("B1 - Main desktop", window.Text);
                Assert.Equal("Preview", Field<JallaZoPill>(window, "_qualityLabel").Text);
                // The top 40 pixels of client height are left out of the ratio; a 1600 by 940
                // client area gives 1600/900, about 1.78, checked to 2 decimals.
                Assert.Equal(1600.0 / 900, (double)window.ClientSize.Width / (window.ClientSize.Height - 40), 2);
            }
        }

        [Fact]
        public void LiveStatusFollowsTheRecord()
        {
            LaunchRecord record = LiveRecord();
            using (LanviLorRemoteWindow window = new LanviLorRemoteWindow(record, null, Program.LogDir))
            {
                window.Show();
                JallaZoPill status = Field<JallaZoPill>(window, "_statusLabel");
                // With neither timestamp set the status is Connecting; setting ConnectedMs moves
                // it to Opening screen, and setting FirstFrameMs moves it to Connected, each seen
                // only while messages are pumped.
                Assert.True(Pump(() => status.Text == "Connecting"));
                record.ConnectedMs = 10;
                Assert.True(Pump(() => status.Text == "Opening screen"));
                record.FirstFrameMs = 20;
                Assert.True(Pump(() => status.Text == "Connected"));
            }
        }

        [Fact]
        public void ClosingTheWindowEndsTheLaunch()
        {
            LaunchRecord record = LiveRecord();
            // The record is added first so the test can check that closing removes it.
            Program.ActiveLaunches.Add(record);
            LanviLorRemoteWindow window = new LanviLorRemoteWindow(record, null, Program.LogDir);
            window.Show();
            Application.DoEvents();
            window.Close();
            // No messages are pumped after Close, so the process must be ended synchronously
            // during the close.
            Assert.True(_sleeper.HasExited);
            ClosedLaunchRecord closed = Program.ClosedLaunches.Last();
            Assert.Equal("window-test", closed.RequestId);
            Assert.Equal("wrapper_window_close", closed.Reason);
            Assert.DoesNotContain(record, Program.ActiveLaunches);
        }

        [Fact]
        public void FullScreenAndBackRestoresTheBounds()
        {
            using (LanviLorRemoteWindow window = new LanviLorRemoteWindow(new LaunchRecord { PreviewMode = true, DesktopWidth = 1600, DesktopHeight = 900 }, null, Program.LogDir))
            {
                window.Show();
                Application.DoEvents();
                // Bounds are taken after one DoEvents so that leaving full screen can be compared
                // against the settled layout.
                System.Drawing.Rectangle before = window.Bounds;
                JallaZoChromeButton fullScreen = Field<JallaZoChromeButton>(window, "_fullScreenButton");
                fullScreen.PerformClick();
                Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
                Assert.Equal("Exit full screen", fullScreen.Text);
                fullScreen.PerformClick();
                Assert.Equal(before, window.Bounds);
            }
        }

        [Fact]
        public void ToolsMenuReconnectRestartsTheViewer()
        {
            // Port 0 lets the system pick a free loopback port, which HostPort then names for the
            // viewer to connect to.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            LaunchRecord record = new LaunchRecord { RequestId = "tools-test", WrapperEnabled = true, HostPort = "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port };
            Program.Launch(record, null);
            // Launch is expected to open a remote window, and the newest open one is taken as this
            // record's.
            LanviLorRemoteWindow window = Application.OpenForms.OfType<LanviLorRemoteWindow>().Last();
            Process first = record.Process;
            Field<JallaZoChromeButton>(window, "_toolsButton").PerformClick();
            ContextMenuStrip menu = Field<ContextMenuStrip>(window, "_toolsMenu");
            Assert.Equal(new[] { "Display", "Remote files", "Text clipboard is shared with the remote desktop", "Reconnect" }, menu.Items.Cast<ToolStripItem>().Select(item => item.Text));
            // The clipboard item only informs and is expected to be disabled.
            Assert.False(menu.Items[2].Enabled);
            // Reconnect must end the first process and put a new, still running process on the
            // same record.
            menu.Items[3].PerformClick();
            Assert.True(first.HasExited);
            Assert.NotSame(first, record.Process);
            Assert.False(record.Process.HasExited);
            // There is no using block here, so the window is closed and the listener stopped by
            // hand.
            window.Close();
            server.Stop();
        }
    }
}
