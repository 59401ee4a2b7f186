/*
 * Takes one request line from the first source that yields a non-blank value: --request, then the
 * environment variable named by --request-env, then a file (deleted after a successful read), then
 * the first line of standard input. It may pair the request with a secret taken from a named
 * environment variable or from the rest of stdin, and sends both as UTF-8 lines over a local named
 * pipe. It reads one reply line, echoes it to standard output and turns it into an exit code: 0
 * when its JSON "ok" is true, 2 for any other reply, 1 on file, connect or I/O errors, and 64 for
 * an empty request. Each step appends a JSON event line to a daily log, and a failure to log is
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace LanviLor.RdpFastPath
{
    internal static class EngineCtl
    {
        /// <summary>
        /// Used when --pipe is absent or is the last argument.
        /// </summary>
        private const string DefaultPipeName = "lanvilor-rdp-engine";

        private static int Main(string[] args)
        {
            string pipeName = GetArg(args, "--pipe", DefaultPipeName);
            // Sets the connect timeout; a missing or non-numeric value gives 5000 ms.
            int timeoutMs = GetIntArg(args, "--timeout-ms", 5000);
            string request = GetArg(args, "--request", null);
            string requestEnv = GetArg(args, "--request-env", null);
            string requestFile = GetArg(args, "--request-file", null);
            string pipeSecretEnv = GetArg(args, "--pipe-secret-env", null);
            string pipeSecret = null;

            // A later source is consulted only while the request is still blank, which gives the
            // order --request, --request-env, --request-file, stdin.
            if (string.IsNullOrWhiteSpace(request) && !string.IsNullOrWhiteSpace(requestEnv))
            {
                request = Environment.GetEnvironmentVariable(requestEnv);
            }

            if (string.IsNullOrWhiteSpace(request) && !string.IsNullOrWhiteSpace(requestFile))
            {
                try
                {
                    request = File.ReadAllText(requestFile, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // A missing, locked or unreadable file ends as any other failure: logged, exit code 1.
                    WriteEvent(pipeName, "request_file_read_failed", new Dictionary<string, object>
                    {
                        { "type", ex.GetType().Name },
                        { "message", ex.Message }
                    });
                    Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                    return 1;
                }
                WriteEvent(pipeName, "request_file_read", new Dictionary<string, object>
                {
                    { "requestLength", request.Length }
                });
                // The file is removed right after it has been read; a failed delete is logged and
                // the run continues.
                TryDeleteRequestFile(pipeName, requestFile);
            }

            if (!string.IsNullOrWhiteSpace(pipeSecretEnv))
            {
                // A secret set here is kept, because the stdin branch below fills pipeSecret only
                // while it is still blank.
                pipeSecret = Environment.GetEnvironmentVariable(pipeSecretEnv);
            }

            if (string.IsNullOrWhiteSpace(request))
            {
                // ReadToEnd blocks until stdin closes. The first line becomes the request and the
                // rest becomes the secret, so "{…}\nabc\n" yields the secret "abc\n", which is
                // trimmed to "abc" below. Empty input gives a null request, which the next step
                // turns into an empty string.
                string stdinPayload = Console.In.ReadToEnd() ?? string.Empty;
                using (StringReader reader = new StringReader(stdinPayload))
                {
                    request = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(pipeSecret))
                    {
                        pipeSecret = reader.ReadToEnd();
                    }
                }
            }

            // A secret that is blank after trimming becomes null, so later checks only need to
            // test for null or whitespace.
            request = (request ?? string.Empty).Trim();
            pipeSecret = string.IsNullOrWhiteSpace(pipeSecret) ? null : pipeSecret.Trim();
            // Computed before the empty-request check so the request_ready event can record it.
            bool requestUsesPipeSecret = RequestUsesPipeSecret(request);
            WriteEvent(pipeName, "request_ready", new Dictionary<string, object>
            {
                { "requestLength", request.Length },
                { "hasPipeSecret", !string.IsNullOrWhiteSpace(pipeSecret) },
                { "requestUsesPipeSecret", requestUsesPipeSecret }
            });
            if (string.IsNullOrWhiteSpace(request))
            {
                Console.Error.WriteLine("empty_request");
                // Exit code 64 separates an empty request from connection failures (1) and from a
                // reply that is not ok (2).
                return 64;
            }

            try
            {
                WriteEvent(pipeName, "pipe_connect_start", null);
                using (NamedPipeClientStream client = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut))
                {
                    // Throws TimeoutException when the server does not accept within timeoutMs;
                    // the first catch block handles it.
                    client.Connect(timeoutMs);
                    WriteEvent(pipeName, "pipe_connected", null);

                    // No BOM is written, so the server's first line starts with the request text.
                    // Both writer and reader are built with leaveOpen, and the outer using owns
                    // and disposes the pipe.
                    UTF8Encoding utf8 = new UTF8Encoding(false);
                    using (StreamWriter writer = new StreamWriter(client, utf8, 4096, true))
                    using (StreamReader reader = new StreamReader(client, utf8, false, 4096, true))
                    {
                        // Each line is pushed to the pipe at once; otherwise the request could
                        // stay in the 4096-byte buffer while this process waits in ReadLine.
                        writer.AutoFlush = true;
                        writer.WriteLine(request);
                        WriteEvent(pipeName, "request_written", new Dictionary<string, object>
                        {
                            { "requestLength", request.Length }
                        });
                        // When the request sets passwordPipe, a second line is sent even without a
                        // secret, and it is then empty. Any secret that is present is sent whether
                        // or not the request asks for it.
                        if (requestUsesPipeSecret || !string.IsNullOrWhiteSpace(pipeSecret))
                        {
                            writer.WriteLine(pipeSecret ?? string.Empty);
                            WriteEvent(pipeName, "pipe_secret_written", new Dictionary<string, object>
                            {
                                { "hasPipeSecret", !string.IsNullOrWhiteSpace(pipeSecret) }
                            });
                        }
                        else
                        {
                            WriteEvent(pipeName, "pipe_secret_skipped", null);
                        }
                        WriteEvent(pipeName, "response_read_start", null);

                        // A pipe closed without a reply gives null, which is treated as empty and
                        // leads to exit code 2.
                        string response = reader.ReadLine() ?? string.Empty;
                        WriteEvent(pipeName, "response_read", new Dictionary<string, object>
                        {
                            { "responseLength", response.Length }
                        });
                        Console.Out.WriteLine(response);
                        // The reply is printed before the check, so callers see it whatever the
                        // exit code.
                        return IsOk(response) ? 0 : 2;
                    }
                }
            }
            catch (TimeoutException ex)
            {
                WriteEvent(pipeName, "pipe_timeout", new Dictionary<string, object>
                {
                    { "message", ex.Message }
                });
                Console.Error.WriteLine("pipe_timeout: " + ex.Message);
                return 1;
            }
            catch (Exception ex)
            {
                WriteEvent(pipeName, "exception", new Dictionary<string, object>
                {
                    { "type", ex.GetType().Name },
                    { "message", ex.Message }
                });
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Parses the reply as a JSON object and converts its "ok" value. {"ok":true} gives true.
        /// An array, a missing key, malformed JSON or a value Convert.ToBoolean rejects, such as
        /// "yes", gives false.
        /// </summary>
        private static bool IsOk(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var parsed = serializer.DeserializeObject(response) as Dictionary<string, object>;
                if (parsed == null || !parsed.ContainsKey("ok"))
                {
                    return false;
                }
                return Convert.ToBoolean(parsed["ok"]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the token after the first case-insensitive match of name. The loop stops one
        /// short of the end, so ["--pipe"] has no value and returns fallback.
        /// </summary>
        private static string GetArg(string[] args, string name, string fallback)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return fallback;
        }

        private static void TryDeleteRequestFile(string pipeName, string requestFile)
        {
            try
            {
                File.Delete(requestFile);
                WriteEvent(pipeName, "request_file_deleted", null);
            }
            catch (Exception ex)
            {
                WriteEvent(pipeName, "request_file_delete_failed", new Dictionary<string, object>
                {
                    { "type", ex.GetType().Name },
                    { "message", ex.Message }
                });
            }
        }

        /// <summary>
        /// Plain text search instead of JSON parsing. Spaces and line breaks are removed first, and
        /// letter case is ignored, so {"passwordPipe" : TRUE} matches. A tab between the tokens or
        /// a quoted "true" does not match, while a match inside any nested object still counts.
        /// </summary>
        private static bool RequestUsesPipeSecret(string request)
        {
            string normalized = (request ?? string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty);
            return normalized.IndexOf("\"passwordPipe\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// int.TryParse fails on null, so a missing flag gives fallback; zero and negative numbers
        /// pass through unchanged.
        /// </summary>
        private static int GetIntArg(string[] args, string name, int fallback)
        {
            string value = GetArg(args, name, null);
            int parsed;
            if (!int.TryParse(value, out parsed))
            {
                return fallback;
            }
            return parsed;
        }

        /// <summary>
        /// Appends one JSON line to a file named by the UTC date, so each UTC day starts a new
        /// file. Caller fields with a null value are dropped, and a field whose key is ts, event or
        /// pipeName replaces the base value. All exceptions are swallowed.
        /// </summary>
        private static void WriteEvent(
            string pipeName,
            string eventName,
            Dictionary<string, object> fields)
        {
            try
            {
                string programData = Environment.GetEnvironmentVariable("PROGRAMDATA");
                if (string.IsNullOrWhiteSpace(programData))
                {
                    // Used when PROGRAMDATA is unset or blank.
                    programData = @"C:\ProgramData";
                }

                string logDirectory = Path.Combine(programData, "LanviLor", "rdp-fastpath", "logs");
                // Does nothing when the folder already exists, so it can run on every event.
                Directory.CreateDirectory(logDirectory);

                var payload = new Dictionary<string, object>
                {
                    { "ts", DateTime.UtcNow.ToString("o") },
                    { "event", eventName },
                    { "pipeName", pipeName }
                };

                if (fields != null)
                {
                    foreach (var pair in fields)
                    {
                        if (pair.Value != null)
                        {
                            payload[pair.Key] = pair.Value;
                        }
                    }
                }

                string line = new JavaScriptSerializer().Serialize(payload) + Environment.NewLine;
                string path = Path.Combine(
                    logDirectory,
                    "enginectl-events-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                // Opens and closes the file on each call, so no handle stays open between events.
                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch
            {
                // Diagnostics must not change the product launch path.
            }
        }
    }
}
