/*
 * Header fields read from a binary LSD file, plus the flag bits of an LSD record's status byte.
 */
using System;

namespace ApexZDriver.v200.Concretes.DataDownload
{
    public class LSDFileHeader : IDataFileHeader
    {
        public decimal Version { get; set; }
        public string Firmware { get; set; }
        public int TotalRecords { get; set; }
        public int TotalAuditTrails { get; set; }
        public Calibration Calibration { get; set; }
    }

    /// <summary>
    /// Status byte of an LSD record.
    /// </summary>
    [Flags]
    public enum ExpressDataPointStatus : byte
    {
        BadLaser = 1,
        BadFlow = 2,
        Service = 8,
        /// <summary>
        /// Status 0x32 in the tests combines ThresholdLow, ThresholdHigh and BadFlow, and reads as
        /// an alarm with bad flow.
        /// </summary>
        ThresholdHigh = 16,
        ThresholdLow = 32
    }
}
