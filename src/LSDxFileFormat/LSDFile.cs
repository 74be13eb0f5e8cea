/*
 * Reads a binary instrument log held fully in memory: a 94-byte header followed by fixed 70-byte
 * records, each ending in a one-byte additive checksum. ParseHeader checks the header checksum and
 * version, fills FileHeader, and keeps the channel labels and units in fields. ParseFile calls
 * ParseHeader first if it has not run, then copies those fields into every sample. Records are
 * decoded in sequence on a worker thread; records with a bad checksum are skipped, and parsing
 * stops at a truncated tail. Multi-byte numbers are read with BitConverter, so they follow the
 * machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ApexZDriver.v200.Concretes;
using ApexZDriver.v200.Concretes.DataDownload;

namespace ApexZDriver.v200.LSDxFileFormat
{
    public class LSDFile : IDataFile
    {
        /// <summary>
        /// Header layout: version byte, 16-byte model, 4-byte serial, 4-byte flow rate, 4-byte flow
        /// units, then 8 particle labels, 4 analog labels and 4 analog units at 4 bytes each, then
        /// the checksum byte. That gives 1+16+4+4+4+32+16+16+1 = 94.
        /// </summary>
        public const int HeaderByteLength = 94;
        /// <summary>
        /// Record layout: 4-byte timestamp, status byte, 2-byte location number, 8-byte location
        /// name, 4-byte sample time, two enable bytes, 8 four-byte counts, 4 four-byte floats, then
        /// the checksum byte. That gives 69 + 1 = 70.
        /// </summary>
        public const int DataRecordByteLength = 70;
        public const int MaxParticleChannels = 8;
        public const int MaxAnalogChannels = 4;
        /// <summary>
        /// The version byte is stored in tenths, so only a byte of 10 or less passes the check.
        /// </summary>
        public static readonly decimal LSDFileVersionSupported = 1.0m;

        private readonly byte[] lsdFileBytes;

        private List<string> particleChannelLabels;
        private List<string> analogChannelLabels;
        private List<string> analogChannelUnits;

        /// <summary>
        /// The whole stream is copied once into lsdFileBytes, and every later parse works on this
        /// array. Reading Length requires a stream that supports seeking.
        /// </summary>
        public LSDFile(Stream fileStream)
        {
            lsdFileBytes = new byte[fileStream.Length];
            fileStream.Read(lsdFileBytes, 0, (int)fileStream.Length);
        }

        public IDataFileHeader FileHeader { get; private set; }
        public List<SimplifiedSample> Samples { get; private set; }
        public List<AuditTrail> AuditTrails { get; private set; }

        public IDataFileHeader ParseHeader()
        {
            // Calibration and its two parameter objects are created up front because the parse
            // below writes straight into their properties.
            FileHeader = new LSDFileHeader
                         {
                             Calibration = new Calibration
                                           {
                                               InstrumentParam = new InstrumentParam(),
                                               FlowParam = new FlowParam()
                                           }
                         };            

            // Validate file header
            var checksumFromFile = lsdFileBytes[HeaderByteLength - 1];
            // The checksum sums bytes 0 to 92 into a byte, so it wraps modulo 256: bytes summing
            // to 300 must be followed by 44. A file shorter than 94 bytes throws an index error on
            // the read just above.
            byte checksumFromData = 0;
            for (var i = 0; i < HeaderByteLength - 1; i++)
            {
                checksumFromData += lsdFileBytes[i];
            }

            if (checksumFromFile != checksumFromData)
            {
                throw new Exception("File header checksum failed");
            }

            // The record count is rounded up. For example, 94 + 140 + 10 bytes gives 150 / 70 = 2
            // with remainder 10, so 3 records. ParseFile then counts the partial third record as
            // failed and stops.
            FileHeader.TotalRecords = (lsdFileBytes.Length - HeaderByteLength) / DataRecordByteLength;
            if ((lsdFileBytes.Length - HeaderByteLength) % DataRecordByteLength != 0)
            {
                // Do not trust file size... sample might be incomplete.
                FileHeader.TotalRecords++;
            }

            // Parse header contents
            var currentByteIndex = 0;

            // A version byte of 10 becomes 1.0 and passes; a byte of 11 becomes 1.1 and is
            // rejected.
            FileHeader.Version = (decimal)(lsdFileBytes[currentByteIndex++]) / 10;
            if (FileHeader.Version > LSDFileVersionSupported)
            {
                throw new Exception("LSD version is not supported");
            }

            // Fields are read in header order, and each read advances currentByteIndex by its
            // width. Changing one width therefore shifts every later field.
            FileHeader.Calibration.InstrumentParam.Model = ReadLSDString(lsdFileBytes, ref currentByteIndex, 16);
            FileHeader.Calibration.InstrumentParam.SerialNumber = BitConverter.ToUInt32(lsdFileBytes, currentByteIndex);
            currentByteIndex += 4;

            FileHeader.Calibration.FlowParam.FlowRate = BitConverter.ToSingle(lsdFileBytes, currentByteIndex);
            currentByteIndex += 4;

            FileHeader.Calibration.FlowParam.FlowRateUnits = ReadLSDString(lsdFileBytes, ref currentByteIndex, 4);

            // A units field that is blank after trimming falls back to CFM.
            if (FileHeader.Calibration.FlowParam.FlowRateUnits == string.Empty)
            {
                FileHeader.Calibration.FlowParam.FlowRateUnits = "CFM";
            }

            // LSD files can only have 8 particle channels
            particleChannelLabels = new List<string>();
            for (var i = 0; i < MaxParticleChannels; i++)
            {
                var channelTitle = ReadLSDString(lsdFileBytes, ref currentByteIndex, 4);
                // Numeric particle labels are normalised to at least one decimal place: "5"
                // becomes "5.0" and "0.50" becomes "0.5". Text labels stay as read.
                // NumberStyles.Any also accepts signs, thousands separators and currency symbols.
                if (double.TryParse(channelTitle, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                {
                    channelTitle = d.ToString("0.0###", CultureInfo.InvariantCulture);
                }
                particleChannelLabels.Add(channelTitle);
            }

            // LSD files can only to 4 analog channels
            analogChannelLabels = new List<string>();
            for (var i = 0; i < MaxAnalogChannels; i++)
            {
               analogChannelLabels.Add(ReadLSDString(lsdFileBytes, ref currentByteIndex, 4));
            }

            analogChannelUnits = new List<string>();
            for (var i = 0; i < MaxAnalogChannels; i++)
            {
                analogChannelUnits.Add(ReadLSDString(lsdFileBytes, ref currentByteIndex, 4));
            }

            return FileHeader;
        }

        /// <summary>
        /// Runs on the thread pool and returns false on any exception, keeping whatever Samples
        /// were added before it. Samples and AuditTrails are replaced on each call, and AuditTrails
        /// stays empty for this format.
        /// </summary>
        public async Task<bool> ParseFile(IProgress<ProgressReport> reportBack = null)
        {
            return await Task.Run(() =>
                                  {
                                      try
                                      {
                                          Samples = new List<SimplifiedSample>();
                                          AuditTrails = new List<AuditTrail>();

                                          var progressReport = new ProgressReport();

                                          if (FileHeader == null)
                                          {
                                              ParseHeader();
                                          }

                                          progressReport.ModelName = FileHeader.Calibration.InstrumentParam.Model;
                                          progressReport.SerialNumber = FileHeader.Calibration.InstrumentParam.SerialNumber.ToString(CultureInfo.InvariantCulture);
                                          progressReport.ExpectedRecords = FileHeader.TotalRecords + FileHeader.TotalAuditTrails;
                                          reportBack?.Report(progressReport);


                                          var byteIndex = HeaderByteLength;
                                          // byteIndex starts just past the header, and each pass
                                          // consumes exactly one 70-byte record, whether or not it
                                          // is valid.
                                          for (var i = 0; i < FileHeader.TotalRecords; i++)
                                          {
                                              // Report back
                                              if ((progressReport.GoodRecords + progressReport.FailedRecords) % 100 == 0)
                                              {
                                                  // This fires whenever the processed count is a
                                                  // multiple of 100. That includes 0 on the first
                                                  // pass, so the header report is followed at once by
                                                  // a second report of the same counts.
                                                  reportBack?.Report(progressReport);
                                              }

                                              // Validate record size
                                              if (lsdFileBytes.Length <= byteIndex + DataRecordByteLength - 1)
                                              {
                                                  // The record's last byte would lie at byteIndex +
                                                  // 69. If that is past the end of the array, the
                                                  // record is truncated: it is counted once as failed
                                                  // and parsing stops.
                                                  progressReport.FailedRecords++;
                                                  break;
                                              }

                                              // Validate record checksum
                                              var checksumFromFile = lsdFileBytes[byteIndex + DataRecordByteLength - 1];
                                              // Uses the same wrapping byte sum as the header,
                                              // taken over the record's first 69 bytes and
                                              // compared with its 70th byte.
                                              byte checksumFromData = 0;
                                              for (var j = byteIndex; j < byteIndex + DataRecordByteLength - 1; j++)
                                              {
                                                  checksumFromData += lsdFileBytes[j];
                                              }

                                              if (checksumFromFile != checksumFromData)
                                              {
                                                  progressReport.FailedRecords++;
                                                  // A bad record is skipped whole so that the next
                                                  // record stays aligned.
                                                  byteIndex += DataRecordByteLength;
                                              }
                                              else
                                              {
                                                  // Valid record, ingest
                                                  var sample = new SimplifiedSample
                                                               {
                                                                   analogLabels = new ObservableCollection<string>(analogChannelLabels),
                                                                   channelLabels = new ObservableCollection<string>(particleChannelLabels),
                                                                   validChannels = new ObservableCollection<bool>(),
                                                                   channelData = new ObservableCollection<int>(),
                                                                   validAnalogs = new ObservableCollection<bool>(),
                                                                   analogData = new ObservableCollection<double?>(),
                                                                   analogDataUnits = new ObservableCollection<string>(analogChannelUnits),
                                                                   recordStatus = new RecordStatus(),
                                                                   flowStatus = new FlowStatus(),
                                                                   laserStatus = new LaserStatus(),
                                                                   serviceStatus = new ServiceStatus()
                                                               };

                                                  // The stored value is seconds since the epoch, taken
                                                  // as local time and then converted to UTC, so the
                                                  // result shifts by the machine's zone offset. For
                                                  // example, 3600 means one hour after local midnight
                                                  // of the epoch.
                                                  sample.timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(lsdFileBytes, byteIndex)).ToUniversalTime();
                                                  byteIndex += 4;

                                                  var status = (ExpressDataPointStatus)lsdFileBytes[byteIndex++];
                                                  // Alarm and warning both come from the same two
                                                  // threshold flags, so they are always equal here.
                                                  sample.recordStatus.alarm = status.HasFlag(ExpressDataPointStatus.ThresholdLow) || status.HasFlag(ExpressDataPointStatus.ThresholdHigh);
                                                  sample.recordStatus.warning = status.HasFlag(ExpressDataPointStatus.ThresholdLow) || status.HasFlag(ExpressDataPointStatus.ThresholdHigh);
                                                  sample.recordStatus.flow = status.HasFlag(ExpressDataPointStatus.BadFlow);
                                                  sample.recordStatus.laser = status.HasFlag(ExpressDataPointStatus.BadLaser);
                                                  sample.recordStatus.service = status.HasFlag(ExpressDataPointStatus.Service);

                                                  // The record carries no flow rate; every sample gets
                                                  // the header's single flow rate.
                                                  sample.flowStatus.flowRate = FileHeader.Calibration.FlowParam.FlowRate;
                                                  sample.flowStatus.bad = status.HasFlag(ExpressDataPointStatus.BadFlow);
                                                  
                                                  sample.location = new SimplifiedLocation
                                                                    {
                                                                        locationNumber = BitConverter.ToInt16(lsdFileBytes, byteIndex)
                                                                    };
                                                  byteIndex += 2;

                                                  // The location name is a fixed 8-byte field, so
                                                  // byteIndex moves 8 bytes even for shorter names.
                                                  sample.location.name = ReadLSDString(lsdFileBytes, ref byteIndex, 8);
                                                                                                
                                                  sample.recipe = new SimplifiedRecipe
                                                                  {
                                                                      sampleParam = new SimplifiedSampleParam
                                                                                    {
                                                                                        sampleTime = BitConverter.ToInt32(lsdFileBytes, byteIndex)
                                                                                    }
                                                                  };

                                                  byteIndex += 4;

                                                  //Validity flag indicators
                                                  short iByteEnable = lsdFileBytes[byteIndex++];
                                                  short iByteAnalogEnable = lsdFileBytes[byteIndex++];

                                                  //Extract Particle channel validity and values
                                                  for (var channel = 0; channel < MaxParticleChannels; channel++)
                                                  {
                                                      // Bit 0 of the enable byte belongs to channel 0, and
                                                      // shifting right after each channel brings the next
                                                      // bit down; 0x05 marks channels 0 and 2 valid.
                                                      // Counts are read for all 8 channels, even those
                                                      // marked invalid.
                                                      var validityFlag = (iByteEnable & 1) == 1;
                                                      iByteEnable = ShiftRightInt(iByteEnable, 1);

                                                      var data = BitConverter.ToInt32(lsdFileBytes, byteIndex);
                                                      byteIndex += 4;

                                                      sample.validChannels.Add(validityFlag);
                                                      sample.channelData.Add(data);
                                                  }
                                                  
                                                  //Extract Analog channel validity and values
                                                  for (var channel = 0; channel < MaxAnalogChannels; channel++)
                                                  {
                                                      // Analog validity works the same way with the second
                                                      // enable byte, using only its low 4 bits.
                                                      var analogValidityFlag = (iByteAnalogEnable & 1) == 1;
                                                      iByteAnalogEnable = ShiftRightInt(iByteAnalogEnable, 1);

                                                      // Each analog value is a 4-byte float widened into
                                                      // double?; none is null here.
                                                      var data = BitConverter.ToSingle(lsdFileBytes, byteIndex);
                                                      byteIndex += 4;

                                                      sample.validAnalogs.Add(analogValidityFlag);
                                                      sample.analogData.Add(data);
                                                  }

                                                  // The 69 bytes read above plus this one fill the
                                                  // 70-byte record. This final byte is the one
                                                  // compared as the record checksum.
                                                  byteIndex++; // Skip reserved byte at end of record

                                                  Samples.Add(sample);

                                                  progressReport.GoodRecords++;
                                              }
                                          }

                                          // True means the loop finished. Failed records show only
                                          // in ProgressReport.FailedRecords.
                                          return true;
                                      }
                                      catch
                                      {
                                          return false;
                                      }
                                  });
        }

        /// <summary>
        /// Decodes a fixed-width UTF-8 field, turns NUL padding into spaces and trims, so "AB\0\0"
        /// yields "AB". The index always moves by the full width.
        /// </summary>
        private static string ReadLSDString(byte[] lsdFileBytes, ref int currentByteIndex, int stringLength)
        {
            var str = Encoding.UTF8.GetString(lsdFileBytes, currentByteIndex, stringLength).Replace('\0', ' ').Trim();
            currentByteIndex += stringLength;
            return str;
        }

        /// <summary>
        /// Performs a logical right shift within 16 bits: the mask drops copies of the sign bit, so
        /// 0xFFFF (-1) shifted by 1 gives 0x7FFF. A shift of 0 or less returns the value unchanged,
        /// and 16 or more returns 0. The enable bytes here are 0 to 255, so the mask changes
        /// nothing for them.
        /// </summary>
        private static short ShiftRightInt(short value, int bits)
        {
            if (bits <= 0) { return value; }
            if (bits >= 16) { return 0; }

            return (short)((value >> bits) & ((1 << (16 - bits)) - 1));
        }
    }
}
