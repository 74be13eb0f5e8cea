/*
 * Reads a text report file made of two checksummed lines: a JSON header, then one JSON object
 * holding the whole report. ParseHeader stores the header in FileHeader, and ParseFile reuses it
 * or reads it first. ParseFile then parses the report line, keeps it in Report and converts its
 * channelData array into Samples. Line checksums use the same 8-hex-digit scheme as LSDxFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApexZDriver.v200.Concretes;
using ApexZDriver.v200.Concretes.DataDownload;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApexZDriver.v200.LSDxFileFormat
{
    public class LSRxFile : IDataFile
    {
        public static readonly decimal LSRxFileVersionSupported = 2.000m;

        private readonly StreamReader fileStream;

        public LSRxFile(StreamReader fileStream)
        {
            this.fileStream = fileStream;
        }

        public IDataFileHeader FileHeader { get; private set; }

        public List<SimplifiedSample> Samples { get; private set; }
        /// <summary>
        /// This format carries no audit trails, so the property is always null rather than an empty
        /// list.
        /// </summary>
        public List<AuditTrail> AuditTrails => null;

        public JObject Report { get; private set; }

        /// <summary>
        /// Any failure, including a version above 2.000, leaves FileHeader null and returns null,
        /// so ParseFile can tell the header is missing.
        /// </summary>
        public IDataFileHeader ParseHeader()
        {
            try
            {
                var fileHeader = JsonConvert.DeserializeObject<LSDFileHeader>(ReadLine(fileStream.ReadLine()));

                if (fileHeader.Version > LSRxFileVersionSupported)
                {
                    throw new NotImplementedException($"This application only supports LSRx file versions up to version {LSRxFileVersionSupported}");
                }

                FileHeader = fileHeader;
            }
            catch
            {
                FileHeader = null;
            }
            return FileHeader;
        }

        public async Task<bool> ParseFile(IProgress<ProgressReport> reportBack = null)
        {
            return await Task.Run(() =>
                                  {
                                      try
                                      {
                                          // A header already read by ParseHeader is reused, so
                                          // calling ParseHeader first is allowed here. If no
                                          // header is available either way, the method returns
                                          // false without reading the report.
                                          if (FileHeader == null && ParseHeader() == null)
                                          {
                                              return false;
                                          }

                                          // Read in Report
                                          var data = ReadLine(fileStream.ReadLine());
                                          Report = JObject.Parse(data);

                                          // Read in Samples
                                          var samples = (JArray)Report["channelData"];
                                          // A missing channelData property gives an empty sample
                                          // list. A property that is not an array makes the cast
                                          // throw, and the method returns false.
                                          Samples = samples != null ? samples.Select(c => c.ToObject<SimplifiedSample>()).ToList() : new List<SimplifiedSample>();

                                          // Progress is reported once, after everything is parsed,
                                          // with GoodRecords equal to the sample count and no
                                          // failures counted.
                                          reportBack?.Report(new ProgressReport
                                                             {
                                                                 ModelName = FileHeader?.Calibration?.InstrumentParam?.Model,
                                                                 SerialNumber = FileHeader?.Calibration?.InstrumentParam?.SerialNumber.ToString(CultureInfo.InvariantCulture),
                                                                 ExpectedRecords = (FileHeader?.TotalRecords ?? 0) + (FileHeader?.TotalAuditTrails ?? 0),
                                                                 GoodRecords = Samples.Count,
                                                                 FirmwareVersion = FileHeader?.Firmware
                                                             });

                                          return true;
                                      }
                                      catch
                                      {
                                          return false;
                                      }
                                  });
        }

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
        /// Sums the low byte of each char into an int and writes it as 8 lowercase hex digits, so
        /// "AB" gives "00000083".
        /// </summary>
        public static string CalculateCheckSum(string data)
        {
            return ToHex(BitConverter.GetBytes(data.Aggregate(0, (current, b) => current + (byte)b)).Reverse().ToArray())
                .ToLower();
        }

        public static bool VerifyCheckSum(string data, string checksum)
        {
            return string.Equals(CalculateCheckSum(data), checksum, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLine(string line)
        {
            // Splits off the trailing 8-character checksum. A line shorter than that, or a null
            // line at the end of the stream, throws.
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
