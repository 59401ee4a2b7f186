using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

namespace LanviLor.RdpFastPath.Tests
{
    public class EngineCtlTests
    {
        private readonly string _programData = Processes.NewFolder();

        [Fact]
        public void EmptyRequestExits64()
        {
            string stdout, stderr;
            int exit = Processes.RunEngineCtl("--pipe lanvilor-test-none", string.Empty, _programData, out stdout, out stderr);
            Assert.Equal(64, exit);
            Assert.Contains("empty_request", stderr);
        }

        [Fact]
        public void NoEngineExits1WithPipeTimeout()
        {
            string stdout, stderr;
            int exit = Processes.RunEngineCtl("--pipe lanvilor-test-none --timeout-ms 500 --request {\"requestId\":\"r1\"}", string.Empty, _programData, out stdout, out stderr);
            Assert.Equal(1, exit);
            Assert.Contains("pipe_timeout", stderr);
        }

        [Fact]
        public void RequestFileIsReadThenDeleted()
        {
            string file = Path.Combine(_programData, "request.json");
            File.WriteAllText(file, "{\"requestId\":\"from-file\"}");
            string stdout, stderr;
            int exit = Processes.RunEngineCtl("--pipe lanvilor-test-none --timeout-ms 300 --request-file " + file, string.Empty, _programData, out stdout, out stderr);
            Assert.Equal(1, exit);
            Assert.False(File.Exists(file));
            Assert.Contains("\"event\":\"request_file_deleted\"", Processes.LogText(_programData, "enginectl-events-"));

            exit = Processes.RunEngineCtl("--pipe lanvilor-test-none --timeout-ms 300 --request-file " + file, string.Empty, _programData, out stdout, out stderr);
            Assert.Equal(1, exit);
            Assert.Contains("FileNotFoundException", stderr);
            Assert.Contains("\"event\":\"request_file_read_failed\"", Processes.LogText(_programData, "enginectl-events-"));
        }

        [Fact]
        public async Task StandardInputSplitsIntoRequestAndSecretAndTheLogHoldsNeither()
        {
            string pipeName = "lanvilor-test-" + System.Guid.NewGuid().ToString("N");
            Task<string[]> server = Task.Run(() =>
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    StreamReader reader = new StreamReader(pipe);
                    StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                    string[] lines = { reader.ReadLine(), reader.ReadLine() };
                    writer.WriteLine("{\"ok\":true}");
                    return lines;
                }
            });
            string stdout, stderr;
            int exit = Processes.RunEngineCtl("--pipe " + pipeName, "{\"passwordPipe\":true,\"hostPort\":\"request-text\"}\nsecret-text\n", _programData, out stdout, out stderr);
            Assert.Equal(0, exit);
            Assert.Equal(new[] { "{\"passwordPipe\":true,\"hostPort\":\"request-text\"}", "secret-text" }, await server);
            string log = Processes.LogText(_programData, "enginectl-events-");
            Assert.Contains("\"requestLength\":47,\"hasPipeSecret\":true,\"requestUsesPipeSecret\":true", log);
            Assert.DoesNotContain("request-text", log);
            Assert.DoesNotContain("secret-text", log);
        }
    }
}
