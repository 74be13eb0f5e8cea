/*
 * Each path is parsed by the reader its extension selects, and a successful parse prints the
 * header, the final good and failed counts, and a line per sample. Then a fresh User gets an
 * AuditLogger whose snapshot delegate serializes that user to JSON. Its password is set and
 * checked, and the logged entries and undo state are printed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ApexZDriver.v200.Concretes;
using ApexZDriver.v200.LSDxFileFormat;
using Newtonsoft.Json;

namespace ApexZDriver.v200.Example
{
    /// <summary>
    /// Reads the data files named on the command line, then sets a user's password under an audit logger.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keeps only the latest progress report, so after parsing it holds the final counts.
        /// </summary>
        private class Reporter : IProgress<ProgressReport>
        {
            public ProgressReport Last;
            public void Report(ProgressReport value) => Last = value;
        }

        public static async Task Main(string[] args)
        {
            foreach (var path in args)
            {
                // Lower-casing lets .LSD match too; a path with no extension gives an empty string
                // and falls through to null.
                var extension = Path.GetExtension(path).ToLowerInvariant();
                // The cast on the LSRx branch gives the nested conditional a common IDataFile
                // type, which a bare null cannot supply.
                var file = extension == ".lsd" ? new LSDFile(File.OpenRead(path))
                    : extension == ".lsdx" ? new LSDxFile(new StreamReader(path))
                    : extension == ".lsrx" ? (IDataFile)new LSRxFile(new StreamReader(path))
                    : null;
                var reporter = new Reporter();
                // Short-circuiting skips ParseFile for an unknown extension, and a failed parse
                // prints the same message.
                if (file == null || !await file.ParseFile(reporter))
                {
                    Console.WriteLine($"{path}: not a readable LSD, LSDx or LSRx file");
                    continue;
                }

                var header = file.FileHeader;
                Console.WriteLine($"{path}: {header.Calibration.InstrumentParam.Model} #{header.Calibration.InstrumentParam.SerialNumber}, "
                    + $"flow {header.Calibration.FlowParam.FlowRate} {header.Calibration.FlowParam.FlowRateUnits}, firmware {header.Firmware}, {header.TotalRecords} records");
                Console.WriteLine($"  good {reporter.Last.GoodRecords}, failed {reporter.Last.FailedRecords}");
                foreach (var sample in file.Samples)
                {
                    Console.WriteLine($"  {sample.timestamp:u} location {sample.location?.locationNumber} {sample.location?.name}: {string.Join(" ", sample.channelData)}");
                }
            }

            var user = new User();
            var logger = new AuditLogger(user, () => JsonConvert.SerializeObject(user));
            user.SetPassword("s3cret");
            Console.WriteLine($"CheckPassword(\"s3cret\"): {user.CheckPassword("s3cret")}, CheckPassword(\"wrong\"): {user.CheckPassword("wrong")}");
            foreach (var entry in logger.AuditLogEntries)
            {
                Console.WriteLine($"Audit: {entry.Identifier} {entry.PropertyName}: {entry.Before ?? "(none)"} -> {entry.After}");
            }
            Console.WriteLine($"IsUndoAvailable: {logger.IsUndoAvailable}");
        }
    }
}
