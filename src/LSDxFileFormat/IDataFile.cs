/*
 * Defines the common contract for instrument data files: read the header, then parse samples and
 * audit trails on a background task while reporting counts through ProgressReport.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ApexZDriver.v200.Concretes;

namespace ApexZDriver.v200.LSDxFileFormat
{
    public interface IDataFile
    {
        IDataFileHeader FileHeader { get; }
        List<SimplifiedSample> Samples { get; }
        List<AuditTrail> AuditTrails { get; }

        IDataFileHeader ParseHeader();

        Task<bool> ParseFile(IProgress<ProgressReport> reportBack = null);
    }

    /// <summary>
    /// These are mutable counters handed to the progress callback. LSDFile and LSDxFile pass the
    /// same instance repeatedly and update it between reports.
    /// </summary>
    public class ProgressReport
    {
        public int ExpectedRecords { get; set; }
        public int FailedRecords { get; set; }
        public string FirmwareVersion { get; set; }
        public int GoodRecords { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
    }
}
