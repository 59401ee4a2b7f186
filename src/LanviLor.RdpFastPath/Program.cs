/*
 * Runs a resident engine that receives launch requests on a named pipe and turns each one into a
 * viewer process plus its window or toolbar. Main creates a hidden dispatcher control on the UI
 * thread, starts a background pipe thread and enters the message loop. The pipe thread parses a
 * request, hands Launch to the UI thread through the dispatcher's blocking Invoke, and writes back
 * one JSON reply. Viewer output arrives on the process's reader threads and only records timings,
 * while exits lead to retries, a fallback or closing. The launch lists and the password map are
 * the shared state, and closing a launch removes it from all of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LanviLor.RdpFastPath
{
    /// <summary>
    /// The engine: serves launch requests on a named pipe, starts the viewer for each and shows the
    /// remote window or the companion toolbar around it. Launches and forms live on the UI thread.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used when no --pipe argument is given.
        /// </summary>
        private const string DefaultPipeName = "lanvilor-rdp-engine";

        /// <summary>
        /// A record is added only after its viewer has started, and CloseLaunchFromUi removes it;
        /// membership is what the exit handler checks before acting.
        /// </summary>
        internal static readonly List<LaunchRecord> ActiveLaunches = new List<LaunchRecord>();
        /// <summary>
        /// CloseLaunchFromUi appends one summary here for each launch it closes.
        /// </summary>
        internal static readonly List<ClosedLaunchRecord> ClosedLaunches = new List<ClosedLaunchRecord>();
        /// <summary>
        /// Passwords stay in memory for their launch only, since a restarted viewer needs them
        /// again; they are never logged.
        /// </summary>
        private static readonly Dictionary<LaunchRecord, string> LaunchPasswords = new Dictionary<LaunchRecord, string>();
        /// <summary>
        /// These three are set once in Main before the pipe thread starts, and only read
        /// afterwards.
        /// </summary>
        internal static string ViewerPath;
        internal static string FileTransferCommand;
        internal static string LogDir;
        /// <summary>
        /// Its Invoke is how the pipe thread runs Launch on the UI thread.
        /// </summary>
        private static Control _dispatcher;

        [STAThread]
        private static void Main(string[] args)
        {
            string pipeName = GetArg(args, "--pipe", DefaultPipeName);
            // GetFullPath resolves a relative --viewer path against the current directory at
            // startup.
            ViewerPath = Path.GetFullPath(GetArg(args, "--viewer", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanvilor-rdp-viewer.exe")));
            FileTransferCommand = GetArg(args, "--file-transfer-command", null);
            LogDir = GetArg(args, "--log-dir", DefaultLogDir());
            Application.EnableVisualStyles();
            _dispatcher = new Control();
            // Forces the handle to be created on this thread; without a handle, Control.Invoke
            // from the pipe thread would throw.
            _dispatcher.CreateControl();
            WriteEvent(LogDir, "engine_started", new Dictionary<string, object>
            {
                { "pipeName", pipeName },
                { "viewer", ViewerPath },
                { "hasFileTransferCommand", !string.IsNullOrWhiteSpace(FileTransferCommand) }
            });
            // A background thread does not keep the process alive once the message loop ends.
            new Thread(delegate() { ServePipe(pipeName); }) { IsBackground = true, Name = "engine-pipe" }.Start();
            // Runs the message loop with no main form; launches and their forms live inside this
            // loop.
            Application.Run();
        }

        /// <summary>
        /// The folder that EngineCtl logs to: PROGRAMDATA/LanviLor/rdp-fastpath/logs.
        /// </summary>
        private static string DefaultLogDir()
        {
            string programData = Environment.GetEnvironmentVariable("PROGRAMDATA");
            if (string.IsNullOrWhiteSpace(programData))
            {
                programData = @"C:\ProgramData";
            }
            return Path.Combine(programData, "LanviLor", "rdp-fastpath", "logs");
        }

        private static string GetArg(string[] args, string name, string fallback)
        {
            // Matching ignores case and the first occurrence wins: {"--PIPE", "x"} gives "x",
            // while a trailing "--pipe" with no value after it gives the fallback.
            int index = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index < args.Length - 1 ? args[index + 1] : fallback;
        }

        /// <summary>
        /// One client at a time, for as long as the engine runs.
        /// </summary>
        private static void ServePipe(string pipeName)
        {
            while (true)
            {
                try
                {
                    // A fresh server with at most one instance on each pass, so a second client
                    // waits until the current exchange ends.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
                    {
                        server.WaitForConnection();
                        // UTF-8 without a byte order mark, so the reply line carries no preamble.
                        UTF8Encoding utf8 = new UTF8Encoding(false);
                        // leaveOpen is true so the reader and writer do not close the pipe
                        // themselves; the server's using block disposes it.
                        using (StreamReader reader = new StreamReader(server, utf8, false, 4096, true))
                        using (StreamWriter writer = new StreamWriter(server, utf8, 4096, true))
                        {
                            // AutoFlush sends the reply before the streams are disposed.
                            writer.AutoFlush = true;
                            writer.WriteLine(HandleRequest(reader));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteEvent(LogDir, "pipe_error", new Dictionary<string, object>
                    {
                        { "type", ex.GetType().Name },
                        { "message", ex.Message }
                    });
                    // The pause keeps a repeatedly failing pipe from spinning in a tight loop.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Line 1 is the request; line 2, the password, is read only when the request has
        /// "passwordPipe": true. Returns the one reply line.
        /// </summary>
        private static string HandleRequest(StreamReader reader)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // A client that disconnects without sending gives null, which becomes empty and fails
            // parsing as invalid_request.
            string line = reader.ReadLine() ?? string.Empty;
            Dictionary<string, object> fields;
            LaunchRecord record;
            try
            {
                // The line is parsed twice: once as a raw map, to read passwordPipe, and once as a
                // typed LaunchRecord. JSON that is not an object, such as an array, leaves both
                // null.
                fields = serializer.DeserializeObject(line) as Dictionary<string, object>;
                record = fields == null ? null : serializer.Deserialize<LaunchRecord>(line);
            }
            catch (Exception)
            {
                record = null;
                fields = null;
            }
            if (record == null)
            {
                // Only the length of the rejected line is logged, not its content.
                WriteEvent(LogDir, "request_invalid", new Dictionary<string, object> { { "requestLength", line.Length } });
                return serializer.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", "invalid_request" } });
            }

            object passwordPipe;
            // The case-insensitive copy lets "PasswordPipe" match too, and true.Equals accepts
            // only a boolean true, so the string "true" or 1 leaves the second line unread.
            new Dictionary<string, object>(fields, StringComparer.OrdinalIgnoreCase).TryGetValue("passwordPipe", out passwordPipe);
            string password = true.Equals(passwordPipe) ? reader.ReadLine() : null;
            // An empty second line counts as no password.
            if (string.IsNullOrEmpty(password))
            {
                password = null;
            }
            if (string.IsNullOrWhiteSpace(record.RequestId))
            {
                // The generated id names the viewer log files and is returned in the reply.
                record.RequestId = Guid.NewGuid().ToString();
            }
            if (string.IsNullOrWhiteSpace(record.FileDownloadDir))
            {
                record.FileDownloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Remote Files");
            }
            WriteEvent(LogDir, "launch_requested", new Dictionary<string, object>
            {
                { "requestId", record.RequestId },
                { "sessionId", record.SessionId },
                { "businessId", record.BusinessId },
                { "hostPort", record.HostPort },
                { "routeType", record.RouteType },
                { "edgeNode", record.EdgeNode },
                { "wrapperEnabled", record.WrapperEnabled },
                { "toolbarEnabled", record.ToolbarEnabled },
                { "previewMode", record.PreviewMode },
                { "hasPassword", password != null }
            });

            Exception failure = null;
            // Invoke blocks the pipe thread until Launch returns, so the reply reflects the
            // outcome and the Pid. The exception is captured in the closure rather than thrown out
            // of Invoke.
            _dispatcher.Invoke((Action)delegate
            {
                try
                {
                    Launch(record, password);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            if (failure != null)
            {
                WriteEvent(LogDir, "viewer_start_failed", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "type", failure.GetType().Name },
                    { "message", failure.Message }
                });
                return serializer.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", "viewer_start_failed" }, { "message", failure.Message } });
            }
            return serializer.Serialize(new Dictionary<string, object> { { "ok", true }, { "requestId", record.RequestId }, { "pid", record.Pid } });
        }

        /// <summary>
        /// Runs on the UI thread. A preview shows the remote window with no viewer. A tunnel route
        /// points the viewer at a loopback relay to the host. The wrapper window wins over the
        /// companion toolbar; with neither, the viewer runs in its own window.
        /// </summary>
        internal static void Launch(LaunchRecord record, string password)
        {
            // Base time for ConnectedMs and FirstFrameMs.
            record.StartedAtUtc = DateTime.UtcNow;
            if (record.PreviewMode)
            {
                // A preview returns before being added to ActiveLaunches, so the close and exit
                // handlers ignore preview records.
                ShowForm(new LanviLorRemoteWindow(record, FileTransferCommand, LogDir));
                record.RemoteWindowStarted = true;
                WriteEvent(LogDir, "preview_window_shown", new Dictionary<string, object> { { "requestId", record.RequestId } });
                return;
            }

            record.OutFile = Path.Combine(LogDir, "viewer-" + record.RequestId + ".out.log");
            record.ErrFile = Path.Combine(LogDir, "viewer-" + record.RequestId + ".err.log");
            if (password != null)
            {
                // Stored before StartViewer, which reads the password from this map; RestartViewer
                // later reads it from here again.
                LaunchPasswords[record] = password;
            }
            try
            {
                // Any route type containing "tunnel", in any case, gets a loopback relay.
                if ((record.RouteType ?? string.Empty).IndexOf("tunnel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    record.TunnelProxy = new TunnelProxySession(record.HostPort);
                    WriteEvent(LogDir, "tunnel_proxy_started", new Dictionary<string, object>
                    {
                        { "requestId", record.RequestId },
                        { "hostPort", record.HostPort },
                        { "localHostPort", record.TunnelProxy.LocalHostPort },
                        { "tunnelSessionId", record.TunnelSessionId },
                        { "edgeNode", record.EdgeNode }
                    });
                }
                StartViewer(record);
            }
            catch (Exception)
            {
                // On failure the password and relay are dropped and the exception is rethrown, so
                // HandleRequest replies viewer_start_failed and the record never joins
                // ActiveLaunches.
                LaunchPasswords.Remove(record);
                if (record.TunnelProxy != null)
                {
                    record.TunnelProxy.Dispose();
                }
                throw;
            }
            ActiveLaunches.Add(record);
            // The wrapper window takes precedence; the toolbar is shown only when the wrapper is
            // off.
            if (record.WrapperEnabled)
            {
                ShowForm(new LanviLorRemoteWindow(record, FileTransferCommand, LogDir));
                record.RemoteWindowStarted = true;
            }
            else if (record.ToolbarEnabled)
            {
                ShowForm(new LanviLorCompanionToolbar(record, FileTransferCommand, LogDir));
            }
        }

        /// <summary>
        /// A form may close itself while it is built, when its first tick finds the viewer gone.
        /// </summary>
        private static void ShowForm(Form form)
        {
            if (!form.IsDisposed)
            {
                form.Show();
            }
        }

        /// <summary>
        /// Starts the viewer for the record's route; its output lines are appended to OutFile and
        /// ErrFile, and "connected" and "first_frame" set ConnectedMs and FirstFrameMs.
        /// </summary>
        private static void StartViewer(LaunchRecord record)
        {
            // With a relay, the viewer connects to its local endpoint instead of the host.
            string hostPort = record.TunnelProxy != null ? record.TunnelProxy.LocalHostPort : record.HostPort;
            ProcessStartInfo info = new ProcessStartInfo(ViewerPath, string.Format(
                "--host {0} --title \"{1}\" --width {2} --height {3}",
                hostPort,
                (record.WindowTitle ?? string.Empty).Replace("\"", "'"),
                record.DesktopWidth,
                record.DesktopHeight))
            {
                // Redirecting the streams requires UseShellExecute to be false.
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process process = new Process { StartInfo = info };
            // Each handler captures this process, so OnViewerOutput can tell this viewer's lines
            // from those of a later restart.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args) { OnViewerOutput(record, process, args.Data, record.OutFile); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args) { OnViewerOutput(record, process, args.Data, record.ErrFile); };
            process.Start();
            record.Process = process;
            record.Pid = process.Id;
            string password;
            // The password goes to the viewer as one line on standard input, never on the command
            // line.
            if (LaunchPasswords.TryGetValue(record, out password))
            {
                process.StandardInput.WriteLine(password);
            }
            // Closing input lets the viewer see end of input after the password, or at once when
            // there is none.
            process.StandardInput.Close();
            // Asynchronous reads start after the handlers are attached; the events then fire on
            // reader threads, not the UI thread.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WriteEvent(LogDir, "viewer_started", new Dictionary<string, object>
            {
                { "requestId", record.RequestId },
                { "pid", record.Pid },
                { "hostPort", hostPort },
                { "routeType", record.RouteType },
                { "hasPassword", password != null }
            });
        }

        private static void OnViewerOutput(LaunchRecord record, Process process, string line, string file)
        {
            // Null data marks the end of the stream.
            if (line == null)
            {
                return;
            }
            try
            {
                // A failed append is ignored, so logging never stops the timing checks below.
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
            // Lines of a viewer that has since been replaced by a restart no longer count.
            if (file != record.OutFile || record.Process != process)
            {
                return;
            }
            // Milliseconds since StartedAtUtc, which Launch and RestartViewer reset: a start at
            // 10:00:00.000 and "connected" at 10:00:01.250 give 1250.
            int elapsedMs = (int)(DateTime.UtcNow - record.StartedAtUtc).TotalMilliseconds;
            // Trim tolerates surrounding whitespace, and the HasValue checks keep only the first
            // occurrence until a restart clears both values.
            if (line.Trim() == "connected" && !record.ConnectedMs.HasValue)
            {
                record.ConnectedMs = elapsedMs;
                WriteEvent(LogDir, "viewer_connected", new Dictionary<string, object> { { "requestId", record.RequestId }, { "pid", record.Pid }, { "connectedMs", elapsedMs } });
            }
            else if (line.Trim() == "first_frame" && !record.FirstFrameMs.HasValue)
            {
                record.FirstFrameMs = elapsedMs;
                WriteEvent(LogDir, "viewer_first_frame", new Dictionary<string, object> { { "requestId", record.RequestId }, { "pid", record.Pid }, { "firstFrameMs", elapsedMs } });
            }
        }

        /// <summary>
        /// One JSON object per line, ts and event first and null fields dropped, appended to
        /// engine-events-yyyyMMdd.jsonl in logDir. Every failure is swallowed.
        /// </summary>
        public static void WriteEvent(string logDir, string eventName, Dictionary<string, object> fields)
        {
            try
            {
                // Created on every call, so a folder deleted while the engine runs is recreated.
                Directory.CreateDirectory(logDir);
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "ts", DateTime.UtcNow.ToString("o") },
                    { "event", eventName }
                };
                if (fields != null)
                {
                    foreach (KeyValuePair<string, object> pair in fields)
                    {
                        if (pair.Value != null)
                        {
                            // Null values are dropped, and a field named ts or event replaces the
                            // built-in value.
                            payload[pair.Key] = pair.Value;
                        }
                    }
                }
                // The file is chosen by UTC date, so events after UTC midnight go to the next
                // day's file.
                string path = Path.Combine(logDir, "engine-events-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                File.AppendAllText(path, new JavaScriptSerializer().Serialize(payload) + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Diagnostics must not change the launch path.
            }
        }

        /// <summary>
        /// Ends a launch once: the viewer is ended if it still runs, the relay is disposed, and a
        /// ClosedLaunchRecord is kept and logged. A null or already closed record does nothing.
        /// </summary>
        public static void CloseLaunchFromUi(LaunchRecord record, string logDir, string reason)
        {
            // Remove returns false for a record that is not listed, which makes every later call a
            // no-op.
            if (record == null || !ActiveLaunches.Remove(record))
            {
                return;
            }
            // The viewer is ended first because ExitCode throws while the process still runs; the
            // catch below covers that case and any other failure.
            EndViewer(record);
            string exitCode = null;
            try
            {
                exitCode = record.Process.ExitCode.ToString();
            }
            catch
            {
            }
            if (record.TunnelProxy != null)
            {
                record.TunnelProxy.Dispose();
            }
            // Once closed, the password is gone, so no later restart can reuse it.
            LaunchPasswords.Remove(record);
            ClosedLaunchRecord closed = new ClosedLaunchRecord
            {
                Pid = record.Pid,
                RequestId = record.RequestId,
                SessionId = record.SessionId,
                PeerId = record.PeerId,
                BusinessId = record.BusinessId,
                Reason = reason,
                ClosedAtUtc = DateTime.UtcNow,
                ConnectedMs = record.ConnectedMs,
                FirstFrameMs = record.FirstFrameMs,
                ExitCode = exitCode
            };
            ClosedLaunches.Add(closed);
            WriteEvent(logDir, "launch_closed", new Dictionary<string, object>
            {
                { "requestId", closed.RequestId },
                { "sessionId", closed.SessionId },
                { "peerId", closed.PeerId },
                { "businessId", closed.BusinessId },
                { "pid", closed.Pid },
                { "reason", closed.Reason },
                { "connectedMs", closed.ConnectedMs },
                { "firstFrameMs", closed.FirstFrameMs },
                { "exitCode", closed.ExitCode }
            });
        }

        private static void EndViewer(LaunchRecord record)
        {
            try
            {
                // Kills and waits up to five seconds; every exception is swallowed, including one
                // from a process that exits between the check and the kill.
                if (!record.Process.HasExited)
                {
                    record.Process.Kill();
                    record.Process.WaitForExit(5000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the file transfer command with the download folder, created if needed, as its one
        /// argument. A blank command or a failed start is logged, never thrown.
        /// </summary>
        public static void LaunchFileTransferCommand(string command, string logDir, LaunchRecord record, string source)
        {
            try
            {
                // The folder is created even when no command is configured.
                Directory.CreateDirectory(record.FileDownloadDir);
                if (string.IsNullOrWhiteSpace(command))
                {
                    WriteEvent(logDir, "file_transfer_command_missing", new Dictionary<string, object> { { "requestId", record.RequestId }, { "source", source } });
                    return;
                }
                // The quoted folder is the command's only argument.
                Process.Start(new ProcessStartInfo(command, "\"" + record.FileDownloadDir + "\"") { UseShellExecute = false });
                WriteEvent(logDir, "file_transfer_command_started", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "source", source },
                    { "fileDownloadDir", record.FileDownloadDir }
                });
            }
            catch (Exception ex)
            {
                WriteEvent(logDir, "file_transfer_command_failed", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "source", source },
                    { "type", ex.GetType().Name },
                    { "message", ex.Message }
                });
            }
        }

        /// <summary>
        /// Called when the viewer has exited. Before a first frame: one retry on the same route, one
        /// direct retry for a tunnel route, then the fallback once, then the launch is closed. After
        /// a first frame the launch is closed. Ignored while restarting or once closed.
        /// </summary>
        public static void InvokeFallbackAfterViewerExit(LaunchRecord record, string logDir)
        {
            // RestartViewer sets RestartingViewer while it ends the old viewer, so an exit
            // reported during that time is ignored here.
            if (record == null || record.RestartingViewer || !ActiveLaunches.Contains(record))
            {
                return;
            }
            WriteEvent(logDir, "viewer_exited", new Dictionary<string, object>
            {
                { "requestId", record.RequestId },
                { "pid", record.Pid },
                { "connectedMs", record.ConnectedMs },
                { "firstFrameMs", record.FirstFrameMs }
            });
            // Tunnel example with no frame: first exit retries the same route, second disposes the
            // relay and retries direct, third runs the fallback and closes. A direct route skips
            // the middle step.
            if (!record.FirstFrameMs.HasValue)
            {
                if (record.AutoRetryBeforeFirstFrameCount < 1)
                {
                    record.AutoRetryBeforeFirstFrameCount++;
                    RetryBeforeFirstFrame(record, logDir, "retry_before_first_frame");
                    return;
                }
                if (record.TunnelProxy != null && record.DirectRetryBeforeFirstFrameCount < 1)
                {
                    record.DirectRetryBeforeFirstFrameCount++;
                    // With the relay gone and the route set to direct, StartViewer connects to the
                    // record's own host and port.
                    record.TunnelProxy.Dispose();
                    record.TunnelProxy = null;
                    record.RouteType = "direct";
                    RetryBeforeFirstFrame(record, logDir, "direct_retry_before_first_frame");
                    return;
                }
                // FallbackInvoked keeps the fallback to one run per launch.
                if (!record.FallbackInvoked)
                {
                    InvokeFallback(record, logDir);
                }
            }
            // Reached after the fallback step, or at once when a first frame had been seen.
            CloseLaunchFromUi(record, logDir, "viewer_exited");
        }

        /// <summary>
        /// A retried toolbar launch gets a new companion toolbar, since the old one closes itself.
        /// </summary>
        private static void RetryBeforeFirstFrame(LaunchRecord record, string logDir, string reason)
        {
            RestartViewer(record, logDir, reason);
            // The wrapper window is not recreated; only the toolbar case gets a new form.
            if (!record.WrapperEnabled && record.ToolbarEnabled)
            {
                ShowForm(new LanviLorCompanionToolbar(record, FileTransferCommand, logDir));
            }
        }

        private static void InvokeFallback(LaunchRecord record, string logDir)
        {
            // Set before the attempt, so a failed fallback is not tried again.
            record.FallbackInvoked = true;
            try
            {
                // A command takes precedence over a URI, and the URI is opened through the shell.
                // With both blank, fallback_invoked is still logged, with both flags false.
                if (!string.IsNullOrWhiteSpace(record.FallbackCommand))
                {
                    Process.Start(new ProcessStartInfo(record.FallbackCommand) { UseShellExecute = false });
                }
                else if (!string.IsNullOrWhiteSpace(record.FallbackUri))
                {
                    Process.Start(new ProcessStartInfo(record.FallbackUri) { UseShellExecute = true });
                }
                WriteEvent(logDir, "fallback_invoked", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "hasFallbackCommand", !string.IsNullOrWhiteSpace(record.FallbackCommand) },
                    { "hasFallbackUri", !string.IsNullOrWhiteSpace(record.FallbackUri) }
                });
            }
            catch (Exception ex)
            {
                WriteEvent(logDir, "fallback_failed", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "type", ex.GetType().Name },
                    { "message", ex.Message }
                });
            }
        }

        /// <summary>
        /// The one restart, for retries, the Tools menu and stall reconnects: the old viewer is
        /// ended and a new one started on the record's current route, with its timings cleared.
        /// </summary>
        public static void RestartViewer(LaunchRecord record, string logDir, string reason)
        {
            record.RestartingViewer = true;
            try
            {
                WriteEvent(logDir, "viewer_restarting", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "pid", record.Pid },
                    { "reason", reason },
                    { "routeType", record.RouteType }
                });
                EndViewer(record);
                // Cleared so OnViewerOutput records fresh timings for the new viewer, measured
                // from the new start time.
                record.ConnectedMs = null;
                record.FirstFrameMs = null;
                record.StartedAtUtc = DateTime.UtcNow;
                // StartViewer replaces Process and Pid, after which lines from the old process no
                // longer count toward timings.
                StartViewer(record);
            }
            catch (Exception ex)
            {
                // On failure the record stays in ActiveLaunches, holding the ended process.
                WriteEvent(logDir, "viewer_restart_failed", new Dictionary<string, object>
                {
                    { "requestId", record.RequestId },
                    { "reason", reason },
                    { "type", ex.GetType().Name },
                    { "message", ex.Message }
                });
            }
            finally
            {
                // Cleared even when the restart failed, so later exits are handled again.
                record.RestartingViewer = false;
            }
        }
    }
}
