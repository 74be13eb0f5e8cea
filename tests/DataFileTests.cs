/*
 * Builds data files in memory and checks how the three readers parse them. Binary LSD input is
 * assembled from fixed-width fields, with a one-byte sum appended to the header and to each
 * record. LSDx and LSRx input is newline-separated JSON lines, each followed by
 * LSDxFile.CalculateCheckSum of its JSON. Each test compares the final progress counts and checks
 * that broken checksums are counted and newer versions refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ApexZDriver.v200.LSDxFileFormat;
using Newtonsoft.Json;
using Xunit;

namespace ApexZDriver.v200.Tests
{
    public class DataFileTests
    {
        /// <summary>
        /// Keeps only the last report, so the counts compared are the final ones.
        /// </summary>
        private class Reporter : IProgress<ProgressReport>
        {
            public ProgressReport Last;
            public void Report(ProgressReport value) => Last = value;
        }

        /// <summary>
        /// Zero-pads the UTF-8 bytes of value to a fixed width; a value encoding to more than
        /// length bytes throws, and Text("", 4) is four zero bytes.
        /// </summary>
        private static byte[] Text(string value, int length)
        {
            var bytes = new byte[length];
            Encoding.UTF8.GetBytes(value, 0, value.Length, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Appends the byte sum of the given parts as a checksum byte.
        /// </summary>
        private static byte[] WithChecksum(params byte[][] parts)
        {
            var bytes = parts.SelectMany(part => part).ToList();
            // The cast keeps only the low eight bits of the sum, so bytes summing to 300 give 44.
            bytes.Add((byte)bytes.Sum(b => b));
            return bytes.ToArray();
        }

        /// <summary>
        /// Ninety-three field bytes plus the checksum make a 94-byte header; the tests expect
        /// version byte 10 to read as Version 1.0 and 11 to be refused.
        /// </summary>
        private static byte[] LsdHeader(byte version) => WithChecksum(
            new[] { version }, Text("ModelX", 16), BitConverter.GetBytes(1234u), BitConverter.GetBytes(2.5f), Text("", 4),
            Text("0.3", 4), Text("0.5", 4), Text("1", 4), Text("5", 4), Text("", 16),
            Text("Temp", 4), Text("RH", 4), Text("", 8), Text("C", 4), Text("%", 4), Text("", 8));

        /// <summary>
        /// Sixty-nine field bytes (4+1+2+8+4+2+32+16) plus the checksum make a 70-byte record; the
        /// tests expect 0x05 to mark channels 0 and 2 valid and 0x02 to mark analog 1.
        /// </summary>
        private static byte[] LsdRecord(int seconds, byte status, short location, int firstChannel) => WithChecksum(
            BitConverter.GetBytes(seconds), new[] { status }, BitConverter.GetBytes(location), Text("Room1", 8), BitConverter.GetBytes(60),
            new byte[] { 0x05, 0x02 },
            Enumerable.Range(0, 8).SelectMany(channel => BitConverter.GetBytes(firstChannel + channel)).ToArray(),
            Enumerable.Range(0, 4).SelectMany(channel => BitConverter.GetBytes(channel + 0.5f)).ToArray());

        private static async Task<(bool, Reporter)> Parse(IDataFile file)
        {
            var reporter = new Reporter();
            return (await file.ParseFile(reporter), reporter);
        }

        /// <summary>
        /// Lines are joined with \n, with no trailing newline, and read from a UTF-8 memory stream.
        /// </summary>
        private static StreamReader Lines(params string[] lines) =>
            new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines))));

        private static string Line(object value)
        {
            var json = JsonConvert.SerializeObject(value);
            // The checksum text follows the JSON directly on the same line, so editing the JSON
            // afterwards leaves a mismatch.
            return json + LSDxFile.CalculateCheckSum(json);
        }

        /// <summary>
        /// Version 2.000 is accepted and 2.001 refused by all three readers in the tests below.
        /// </summary>
        private static string Header(decimal version, int records, int auditTrails) => Line(new
        {
            Version = version,
            Firmware = "3.1",
            TotalRecords = records,
            TotalAuditTrails = auditTrails,
            Calibration = new { InstrumentParam = new { Model = "ModelX", SerialNumber = 1234 }, FlowParam = new { FlowRate = 1.0, FlowRateUnits = "LPM" } }
        });

        private static readonly object Sample = new { timestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), channelData = new[] { 7, 8 }, location = new { locationNumber = 3, name = "Lab" } };

        [Fact]
        public async Task LsdFileReadsHeaderAndRecords()
        {
            var bytes = LsdHeader(10).Concat(LsdRecord(3600, 0x32, 7, 100)).Concat(LsdRecord(7200, 0x01, 8, 200)).ToArray();
            var file = new LSDFile(new MemoryStream(bytes));

            var (parsed, reporter) = await Parse(file);

            Assert.True(parsed);
            Assert.Equal(1.0m, file.FileHeader.Version);
            Assert.Equal("ModelX", file.FileHeader.Calibration.InstrumentParam.Model);
            Assert.Equal(1234u, file.FileHeader.Calibration.InstrumentParam.SerialNumber);
            Assert.Equal("CFM", file.FileHeader.Calibration.FlowParam.FlowRateUnits);
            Assert.Equal(2, file.Samples.Count);
            var sample = file.Samples[0];
            // Record seconds count from the epoch in local time and come back as UTC, so 3600
            // means one local hour after the epoch.
            Assert.Equal(new DateTime(1970, 1, 1, 1, 0, 0, DateTimeKind.Local).ToUniversalTime(), sample.timestamp);
            // Status 0x32 sets alarm, flow and bad flow but not laser or service; the second
            // record's 0x01 sets laser.
            Assert.True(sample.recordStatus.alarm && sample.recordStatus.flow && sample.flowStatus.bad);
            Assert.False(sample.recordStatus.laser || sample.recordStatus.service);
            Assert.Equal(2.5f, sample.flowStatus.flowRate);
            Assert.Equal(7, sample.location.locationNumber);
            Assert.Equal("Room1", sample.location.name);
            Assert.Equal(60, sample.recipe.sampleParam.sampleTime);
            // Labels 1 and 5 come back as 1.0 and 5.0, and the empty label slots still yield eight
            // entries.
            Assert.Equal(new[] { "0.3", "0.5", "1.0", "5.0", "", "", "", "" }, sample.channelLabels);
            Assert.Equal(Enumerable.Range(100, 8), sample.channelData);
            Assert.Equal(new[] { true, false, true, false, false, false, false, false }, sample.validChannels);
            Assert.Equal(new double?[] { 0.5, 1.5, 2.5, 3.5 }, sample.analogData);
            Assert.Equal(new[] { false, true, false, false }, sample.validAnalogs);
            Assert.Equal(new[] { "C", "%", "", "" }, sample.analogDataUnits);
            Assert.True(file.Samples[1].recordStatus.laser);
            Assert.Equal(("ModelX", "1234", 2, 2, 0), (reporter.Last.ModelName, reporter.Last.SerialNumber, reporter.Last.ExpectedRecords, reporter.Last.GoodRecords, reporter.Last.FailedRecords));
        }

        [Fact]
        public async Task LsdFileCountsBadRecordsAndRefusesBadHeaders()
        {
            var badRecord = LsdRecord(0, 0, 1, 0);
            // Index 69 is this record's checksum byte, so the record fails its sum.
            badRecord[69]++;
            // The ten trailing zero bytes count as a third expected record and a second failure.
            var file = new LSDFile(new MemoryStream(LsdHeader(10).Concat(badRecord).Concat(LsdRecord(0, 0, 2, 0)).Concat(new byte[10]).ToArray()));
            var (parsed, reporter) = await Parse(file);
            Assert.True(parsed);
            Assert.Equal(2, file.Samples.Single().location.locationNumber);
            Assert.Equal((3, 1, 2), (reporter.Last.ExpectedRecords, reporter.Last.GoodRecords, reporter.Last.FailedRecords));

            var badChecksum = LsdHeader(10);
            // Index 93 is the header's checksum byte.
            badChecksum[93]++;
            Assert.False(await new LSDFile(new MemoryStream(badChecksum)).ParseFile());
            Assert.False(await new LSDFile(new MemoryStream(LsdHeader(11))).ParseFile());
        }

        [Fact]
        public async Task LsdxFileReadsHeaderSamplesAndAuditTrails()
        {
            var file = new LSDxFile(Lines(Header(2.000m, 2, 1), Line(Sample), Line(Sample), Line(new { })));

            var (parsed, reporter) = await Parse(file);

            Assert.True(parsed);
            Assert.Equal("3.1", file.FileHeader.Firmware);
            Assert.Equal("LPM", file.FileHeader.Calibration.FlowParam.FlowRateUnits);
            Assert.Equal(2, file.Samples.Count);
            Assert.Equal(new[] { 7, 8 }, file.Samples[1].channelData);
            Assert.Equal("Lab", file.Samples[1].location.name);
            Assert.Single(file.AuditTrails);
            // Expected records here are the two samples plus the one audit trail.
            Assert.Equal(("ModelX", "1234", "3.1", 3, 3, 0), (reporter.Last.ModelName, reporter.Last.SerialNumber, reporter.Last.FirmwareVersion, reporter.Last.ExpectedRecords, reporter.Last.GoodRecords, reporter.Last.FailedRecords));
        }

        [Fact]
        public async Task LsdxFileCountsBadLinesAndRefusesNewerVersions()
        {
            // Changing the JSON after its checksum was appended makes the line fail.
            var badLine = Line(Sample).Replace("Lab", "Lbb");
            var file = new LSDxFile(Lines(Header(2.000m, 2, 2), badLine, Line(Sample), badLine, Line(new { })));
            var (parsed, reporter) = await Parse(file);
            Assert.True(parsed);
            Assert.Single(file.Samples);
            Assert.Single(file.AuditTrails);
            // With two samples and two audit trails declared, one of each parses and the two
            // altered lines count as failures.
            Assert.Equal((2, 2), (reporter.Last.GoodRecords, reporter.Last.FailedRecords));

            var newer = new LSDxFile(Lines(Header(2.001m, 1, 0), Line(Sample)));
            Assert.Null(newer.ParseHeader());
            Assert.False(await new LSDxFile(Lines(Header(2.001m, 1, 0), Line(Sample))).ParseFile());
        }

        [Fact]
        public async Task LsrxFileReadsHeaderAndReport()
        {
            // An LSRx body is one JSON report whose channelData array holds the samples.
            var file = new LSRxFile(Lines(Header(2.000m, 1, 0), Line(new { title = "Weekly", channelData = new[] { Sample } })));

            var (parsed, reporter) = await Parse(file);

            Assert.True(parsed);
            Assert.Equal("Weekly", (string)file.Report["title"]);
            Assert.Equal("Lab", file.Samples.Single().location.name);
            Assert.Equal(("ModelX", "1234", 1, 1), (reporter.Last.ModelName, reporter.Last.SerialNumber, reporter.Last.ExpectedRecords, reporter.Last.GoodRecords));
            Assert.False(await new LSRxFile(Lines(Header(2.001m, 1, 0), Line(new { channelData = new[] { Sample } }))).ParseFile());
        }
    }
}
