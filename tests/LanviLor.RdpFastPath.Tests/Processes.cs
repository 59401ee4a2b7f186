using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanviLor.RdpFastPath.Tests
{
    /// <summary>Runs the built programs under Mono as a user runs them, each with its own log folder.</summary>
    internal static class Processes
    {
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "lanvilor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static Process Start(string exe, string arguments, string programData)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["PROGRAMDATA"] = programData;
            return Process.Start(info);
        }

        public static int RunEngineCtl(string arguments, string stdin, string programData, out string stdout, out string stderr)
        {
            using (Process process = Start("EngineCtl.exe", arguments, programData))
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
                stdout = process.StandardOutput.ReadToEnd();
                stderr = process.StandardError.ReadToEnd();
                Assert(process.WaitForExit(30000), "EngineCtl did not exit");
                return process.ExitCode;
            }
        }

        public static string LogText(string programData, string prefix)
        {
            string logs = Path.Combine(programData, "LanviLor", "rdp-fastpath", "logs");
            return !Directory.Exists(logs) ? string.Empty : string.Concat(Directory.GetFiles(logs, prefix + "*").Select(File.ReadAllText));
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new TimeoutException(message);
        }
    }
}
