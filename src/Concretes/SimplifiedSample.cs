/*
 * One parsed data record as the file readers fill it, with nested status, location and recipe
 * objects and the small types they use. Values sit in ObservableCollection lists, so list edits
 * raise change events that the audit logger records.
 */
using System;
using System.Collections.ObjectModel;

namespace ApexZDriver.v200.Concretes
{
    public class SimplifiedSample
    {
        public DateTime timestamp { get; set; }
        /// <summary>
        /// Parallel lists: index i of channelLabels, validChannels and channelData describes the
        /// same channel, eight of each in the LSD tests, with unused labels left empty.
        /// </summary>
        public ObservableCollection<string> channelLabels { get; set; }
        public ObservableCollection<bool> validChannels { get; set; }
        public ObservableCollection<int> channelData { get; set; }
        public ObservableCollection<string> analogLabels { get; set; }
        public ObservableCollection<bool> validAnalogs { get; set; }
        /// <summary>
        /// Entries may be null; analogLabels, validAnalogs and analogDataUnits follow the same
        /// indexing, with four entries in the LSD tests.
        /// </summary>
        public ObservableCollection<double?> analogData { get; set; }
        public ObservableCollection<string> analogDataUnits { get; set; }
        public RecordStatus recordStatus { get; set; }
        public FlowStatus flowStatus { get; set; }
        public LaserStatus laserStatus { get; set; }
        public ServiceStatus serviceStatus { get; set; }
        public SimplifiedLocation location { get; set; }
        public SimplifiedRecipe recipe { get; set; }
    }

    public class RecordStatus
    {
        public bool alarm { get; set; }
        public bool warning { get; set; }
        public bool flow { get; set; }
        public bool laser { get; set; }
        public bool service { get; set; }
    }

    public class FlowStatus
    {
        public float flowRate { get; set; }
        public bool bad { get; set; }
    }

    public class LaserStatus
    {
    }

    public class ServiceStatus
    {
    }

    public class SimplifiedLocation
    {
        public int locationNumber { get; set; }
        public string name { get; set; }
    }

    public class SimplifiedRecipe
    {
        public SimplifiedSampleParam sampleParam { get; set; }
    }

    public class SimplifiedSampleParam
    {
        public int sampleTime { get; set; }
    }

    public class AuditTrail
    {
    }
}
