using System;

namespace SU3.Statistics
{
    /// <summary>One gathering of install states for the statistics report (Statistics.dat).</summary>
    public class SU3Statistics
    {
        public string SN { get; set; }
        public string Version { get; set; }
        public string Region { get; set; }
        public string OS { get; set; }
        public string Lang { get; set; }
        public string BIOS { get; set; }
        /// <summary>UTC.</summary>
        public DateTime GatherDT { get; set; }
        public StatisticsInfo[] Items { get; set; }
        public bool Reported { get; set; }
    }

    /// <summary>Whether one item (by CIS code) is installed.</summary>
    public class StatisticsInfo
    {
        public string ID { get; set; }
        public bool Install { get; set; }
    }
}
