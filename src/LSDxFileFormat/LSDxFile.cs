/*
 * Reads a text instrument file in which every line is JSON followed by an 8-character hex
 * checksum. The first line is the header, the next TotalRecords lines are samples, and any lines
 * after those are audit trails. ParseFile reads the whole StreamReader forward in one pass on a
 * worker thread, calling ParseHeader itself for the first line. ReadLine strips and checks each
 * line's checksum before the line is deserialised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ApexZDriver.v200.Concretes;
using ApexZDriver.v200.Concretes.DataDownload;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApexZDriver.v200.LSDxFileFormat
{
    public class LSDxFile : IDataFile
    {
        public static readonly decimal LSDxFileVersionSupported = 2.000m;

        private readonly StreamReader fileStream;

        /// <summary>
        /// The reader is consumed forward only. ParseHeader reads the next line, so calling it
        /// before ParseFile leaves ParseFile treating the first sample line as the header.
        /// </summary>
        public LSDxFile(StreamReader fileStream)
        {
            this.fileStream = fileStream;
        }

        public IDataFileHeader FileHeader { get; private set; }

        public List<SimplifiedSample> Samples { get; private set; }
        public List<AuditTrail> AuditTrails { get; private set; }

        /// <summary>
        /// Returns null instead of throwing on any failure, including a bad checksum, bad JSON or a
        /// version above 2.000. It does not store the result in FileHeader.
        /// </summary>
        public IDataFileHeader ParseHeader()
        {
            try
            {
                var lsdFileHeader = JsonConvert.DeserializeObject<LSDFileHeader>(ReadLine(fileStream.ReadLine()));

                if (lsdFileHeader.Version > LSDxFileVersionSupported)
                {
                    throw new NotImplementedException($"This application only supports LSDx file versions up to version {LSDxFileVersionSupported}");
                }

                return lsdFileHeader;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false if anything outside the per-line handlers throws. An empty stream also
        /// gives false, because the header is never read.
        /// </summary>
        public async Task<bool> ParseFile(IProgress<ProgressReport> reportBack = null)
        {
            return await Task.Run(() =>
                                  {
                                      try
                                      {
                                          Samples = new List<SimplifiedSample>();
                                          AuditTrails = new List<AuditTrail>();

                                          var getHeader = true;
                                          var progressReport = new ProgressReport();
                                          var expectedRecords = 0;

                                          // Loops until the header is read and TotalRecords lines
                                          // have been processed. Failed lines count too, so with
                                          // TotalRecords 3 and one bad line the loop still stops
                                          // after three lines, before any audit lines.
                                          while (!fileStream.EndOfStream && ((progressReport.GoodRecords + progressReport.FailedRecords < expectedRecords) || getHeader))
                                          {
                                              if (!getHeader)
                                              {
                                                  // Parse Sample Data
                                                  try
                                                  {
                                                      var sample = JsonConvert.DeserializeObject<SimplifiedSample>(ReadLine(fileStream.ReadLine()));
                                                      Samples.Add(sample);
                                                      progressReport.GoodRecords++;
                                                  }
                                                  catch
                                                  {
                                                      // A line that fails its checksum or its JSON is
                                                      // counted and skipped; the reader has already moved
                                                      // past it.
                                                      progressReport.FailedRecords++;
                                                  }

                                                  // Report back
                                                  if ((progressReport.GoodRecords + progressReport.FailedRecords) % 100 == 0)
                                                  {
                                                      reportBack?.Report(progressReport);
                                                  }
                                              }
                                              else
                                              {
                                                  // Parse File Header
                                                  FileHeader = ParseHeader();

                                                  progressReport.ModelName = FileHeader.Calibration.InstrumentParam.Model;
                                                  progressReport.SerialNumber = FileHeader.Calibration.InstrumentParam.SerialNumber.ToString(CultureInfo.InvariantCulture);
                                                  // ExpectedRecords includes audit trails for progress
                                                  // reporting, while the loop limit uses samples only.
                                                  progressReport.ExpectedRecords = FileHeader.TotalRecords + FileHeader.TotalAuditTrails;
                                                  progressReport.FirmwareVersion = FileHeader.Firmware;
                                                  reportBack?.Report(progressReport);

                                                  expectedRecords = FileHeader.TotalRecords;

                                                  getHeader = false;
                                              }
                                          }

                                          // Every remaining line is treated as an audit trail, and
                                          // the good and failed counts continue from the sample
                                          // phase.
                                          while (!fileStream.EndOfStream)
                                          {
                                              try
                                              {
                                                  var audit = JsonConvert.DeserializeObject<AuditTrail>(ReadLine(fileStream.ReadLine()));
                                                  AuditTrails.Add(audit);
                                                  progressReport.GoodRecords++;
                                              }
                                              catch
                                              {
                                                  progressReport.FailedRecords++;
                                              }

                                              // Report back
                                              if ((progressReport.GoodRecords + progressReport.FailedRecords) % 100 == 0)
                                              {
                                                  reportBack?.Report(progressReport);
                                              }
                                          }

                                          // True once the header was read, even if some lines
                                          // failed.
                                          return !getHeader;
                                      }
                                      catch
                                      {
                                          return false;
                                      }
                                  });
        }

        /// <summary>
        /// BitConverter.ToString gives dashed uppercase pairs such as 00-00-00-83; removing the
        /// dashes leaves 00000083.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static byte[] FromHex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Sums the low byte of each char into an int, then writes the int as 8 hex digits.
        /// Reversing BitConverter's bytes puts the most significant byte first on a little-endian
        /// machine. For example, "AB" sums 65 + 66 = 131, giving "00000083".
        /// </summary>
        public static string CalculateCheckSum(string data)
        {
            return ToHex(BitConverter.GetBytes(data.Aggregate(0, (current, b) => current + (byte)b)).Reverse().ToArray())
                .ToLower();
        }

        public static bool VerifyCheckSum(string data, string checksum)
        {
            // Case is ignored, so uppercase checksums in the file also match.
            return string.Equals(CalculateCheckSum(data), checksum, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLine(string line)
        {
            // The last 8 characters are the checksum and the rest is the payload. A line shorter
            // than 8 characters, or a null line at the end of the stream, throws.
            var chksum = line.Substring(line.Length - 8);
            line = line.Substring(0, line.Length - 8);

            if (!VerifyCheckSum(line, chksum))
            {
                throw new Exception("Invalid Checksum");
            }

            return line;
        }
    }
}
