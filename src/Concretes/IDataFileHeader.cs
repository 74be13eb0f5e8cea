/*
 * Header fields every data file format exposes; only Version and TotalRecords are settable here.
 */
namespace ApexZDriver.v200.Concretes
{
    public interface IDataFileHeader
    {
        decimal Version { get; set; }
        string Firmware { get; }
        int TotalRecords { get; set; }
        int TotalAuditTrails { get; }
        Calibration Calibration { get; }
    }
}
