/*
 * Holds one reading of tunnel byte totals, rates, latency and loss; the nullable fields may stay
 * unset.
 */
namespace LanviLor.RdpFastPath {
    internal sealed class TunnelQualitySnapshot {
        /// <summary>
        /// Unlike the nullable fields, these byte totals default to zero when never assigned.
        /// </summary>
        public long UploadBytes;
        public long DownloadBytes;
        public double? UploadBps;
        public double? DownloadBps;
        public double? GatewayRttMs;
        public double? PacketLossPct;
        public long? QuicSentPackets;
        public long? QuicLostPackets;
        public long? LastActivityAgeMs;
        public string Source;
    }
}
