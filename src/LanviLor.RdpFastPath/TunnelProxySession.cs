using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LanviLor.RdpFastPath
{
    /// <summary>
    /// The FastPath relay: listens on a free loopback port, and for each connection from the viewer
    /// opens one to the target and copies both ways. Upload is viewer to target, download is target
    /// to viewer, and the time of the last download bytes is the remote screen's heartbeat.
    /// </summary>
    internal sealed class TunnelProxySession : IDisposable
    {
        private readonly string _targetHost;
        private readonly int _targetPort;
        private readonly TcpListener _listener;
        private readonly object _snapshotLock = new object();
        private long _uploadBytes;
        private long _downloadBytes;
        private long _lastDownloadTicks;
        private long _snapshotUploadBytes;
        private long _snapshotDownloadBytes;
        private DateTime _snapshotUtc = DateTime.UtcNow;
        private volatile bool _disposed;

        public TunnelProxySession(string targetHostPort)
        {
            int colon = targetHostPort.LastIndexOf(':');
            _targetHost = targetHostPort.Substring(0, colon);
            _targetPort = int.Parse(targetHostPort.Substring(colon + 1));
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "tunnel-proxy-accept" }.Start();
        }

        /// <summary>The host:port that the viewer is given in place of the target.</summary>
        public string LocalHostPort
        {
            get { return "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Totals, and rates since the previous snapshot. A TCP relay cannot read round-trip time,
        /// loss or QUIC packets, so those stay null; the activity age is null until the first bytes
        /// down.
        /// </summary>
        public TunnelQualitySnapshot Snapshot()
        {
            lock (_snapshotLock)
            {
                DateTime now = DateTime.UtcNow;
                long upload = Interlocked.Read(ref _uploadBytes);
                long download = Interlocked.Read(ref _downloadBytes);
                long lastDownloadTicks = Interlocked.Read(ref _lastDownloadTicks);
                double seconds = (now - _snapshotUtc).TotalSeconds;
                TunnelQualitySnapshot snapshot = new TunnelQualitySnapshot
                {
                    UploadBytes = upload,
                    DownloadBytes = download,
                    UploadBps = seconds > 0 ? (upload - _snapshotUploadBytes) / seconds : (double?)null,
                    DownloadBps = seconds > 0 ? (download - _snapshotDownloadBytes) / seconds : (double?)null,
                    LastActivityAgeMs = lastDownloadTicks == 0 ? (long?)null : (long)(now - new DateTime(lastDownloadTicks, DateTimeKind.Utc)).TotalMilliseconds,
                    Source = "tcp_relay"
                };
                _snapshotUploadBytes = upload;
                _snapshotDownloadBytes = download;
                _snapshotUtc = now;
                return snapshot;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (!_disposed)
            {
                try
                {
                    TcpClient viewer = _listener.AcceptTcpClient();
                    new Thread(delegate() { Relay(viewer); }) { IsBackground = true, Name = "tunnel-proxy-relay" }.Start();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// When either direction ends, both connections are closed, so the viewer sees the server
        /// close and the target sees the viewer leave.
        /// </summary>
        private void Relay(TcpClient viewer)
        {
            using (viewer)
            {
                try
                {
                    using (TcpClient target = new TcpClient(_targetHost, _targetPort))
                    {
                        Thread upload = new Thread(delegate() { Copy(viewer, target, false); }) { IsBackground = true, Name = "tunnel-proxy-upload" };
                        upload.Start();
                        Copy(target, viewer, true);
                        upload.Join();
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        private void Copy(TcpClient from, TcpClient to, bool download)
        {
            byte[] buffer = new byte[16384];
            try
            {
                int read;
                while ((read = from.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.GetStream().Write(buffer, 0, read);
                    if (download)
                    {
                        Interlocked.Add(ref _downloadBytes, read);
                        Interlocked.Exchange(ref _lastDownloadTicks, DateTime.UtcNow.Ticks);
                    }
                    else
                    {
                        Interlocked.Add(ref _uploadBytes, read);
                    }
                }
            }
            catch (Exception)
            {
            }
            from.Client.Close();
            to.Client.Close();
        }
    }
}
