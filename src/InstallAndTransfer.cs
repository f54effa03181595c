/*
 * Plain data holders: a record of one installed game build, and a progress snapshot for one
 * transfer phase that works out its percentage from its done and total counts.
 */
using System;

namespace ObvoRia
{
    /// <summary>Marker written after a successful install.</summary>
    public class InstallMarker
    {
        public string GameId { get; set; }
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string InstalledAt { get; set; }
    }

    /// <summary>Progress for one transfer phase.</summary>
    public class TransferProgress
    {
        public string Phase { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }   // 0 = unknown
        public double BytesPerSecond { get; set; }

        public double Percent
        {
            // A Total of 0 or less gives 0 rather than dividing by zero, and overshoot is capped,
            // so Done 150 of Total 100 gives 100.
            get { return Total > 0 ? Math.Min(100, Done * 100.0 / Total) : 0; }
        }
    }
}
