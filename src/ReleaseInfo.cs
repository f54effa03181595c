/*
 * Holds one catalog release: game id, title and price, plus the version, object key, size, hash,
 * executable path and notes used for a staged install.
 */
using System;

namespace ObvoRia
{
    public class ReleaseInfo
    {
        public string GameId { get; set; }
        public string Title { get; set; }
        public decimal PriceThb { get; set; }

        // Staged-install metadata. Version/ObjectKey/ExePath/Sha256 default
        // to empty strings.
        public string Version { get; set; }
        public string ObjectKey { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public string ExePath { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Every string property starts empty, so a new instance holds no nulls, while SizeBytes
        /// and PriceThb start at zero.
        /// </summary>
        public ReleaseInfo()
        {
            GameId = ""; Title = "";
            Version = ""; ObjectKey = ""; Sha256 = ""; ExePath = ""; Notes = "";
        }
    }
}
