using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LanviLor.RdpFastPath.Tests
{
    public class TunnelTests
    {
        [Fact]
        public void RelayCountsBytesBothWaysAndTheLastScreenData()
        {
            TcpListener target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            using (TunnelProxySession proxy = new TunnelProxySession("127.0.0.1:" + ((IPEndPoint)target.LocalEndpoint).Port))
            using (TcpClient viewer = new TcpClient("127.0.0.1", int.Parse(proxy.LocalHostPort.Split(':')[1])))
            using (TcpClient server = target.AcceptTcpClient())
            {
                viewer.GetStream().Write(new byte[100], 0, 100);
                Assert.Equal(100, ReadAll(server, 100));
                Assert.True(Processes.WaitFor(() => proxy.Snapshot().UploadBytes == 100, 5000));
                Assert.Null(proxy.Snapshot().LastActivityAgeMs);

                server.GetStream().Write(new byte[250], 0, 250);
                Assert.Equal(250, ReadAll(viewer, 250));
                Assert.True(Processes.WaitFor(() => proxy.Snapshot().DownloadBytes == 250, 5000));
                TunnelQualitySnapshot snapshot = proxy.Snapshot();
                Assert.Equal(100, snapshot.UploadBytes);
                Assert.InRange(snapshot.LastActivityAgeMs.Value, 0, 5000);
                Assert.Null(snapshot.GatewayRttMs);
            }
            target.Stop();
        }

        private static int ReadAll(TcpClient client, int count)
        {
            byte[] buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                total += client.GetStream().Read(buffer, total, count - total);
            }
            return total;
        }

        /// <summary>
        /// Readings: age of the last screen data, age of the last input, stall reconnects so far and
        /// how long ago the last one was (null: never).
        /// </summary>
        [Theory]
        [InlineData(90000L, null, 0, null, true)]
        [InlineData(89999L, null, 0, null, false)]
        [InlineData(12000L, 5000L, 0, null, true)]
        [InlineData(12000L, 2000L, 0, null, false)]
        [InlineData(70000L, 65000L, 0, null, false)]
        [InlineData(12000L, 13000L, 0, null, false)]
        [InlineData(90000L, null, 2, null, false)]
        [InlineData(90000L, null, 1, 29000, false)]
        [InlineData(90000L, null, 1, 30000, true)]
        public void StallRuleFollowsTheConstants(long heartbeatAgeMs, long? inputAgeMs, int attempts, int? lastReconnectAgoMs, bool reconnect)
        {
            DateTime now = DateTime.UtcNow;
            DateTime lastReconnect = lastReconnectAgoMs.HasValue ? now.AddMilliseconds(-lastReconnectAgoMs.Value) : DateTime.MinValue;
            Assert.Equal(reconnect, LanviLorRemoteWindow.ShouldReconnectForScreenStall(heartbeatAgeMs, inputAgeMs, attempts, lastReconnect, now));
        }
    }
}
