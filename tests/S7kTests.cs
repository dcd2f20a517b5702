/*
 * Builds S7K records with Formatter, reads them back through RecordFrame and the typed readers,
 * and checks that headers, payload fields and checksums survive the round trip. Each Add call
 * returns a network frame, the record frame inside it and a typed record. The tests reach raw
 * bytes through the record frame's _Buffer and _Offset. AssertChecksumValid is the shared check
 * for every record built or received. The last test passes a built record through S7kConnection
 * and parses the queued bytes as a new packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using FenneMex.S7K;
using Xunit;

namespace Tests
{
    public class S7kTests
    {
        static readonly DateTime Time = new DateTime(2026, 3, 4, 5, 6, 7, 250, DateTimeKind.Utc);

        /// <summary>
        /// The checksum is the uint sum, wrapping on overflow, of every record byte before the last
        /// four, stored in those four; bytes 1, 2 and 255 would give 258.
        /// </summary>
        static void AssertChecksumValid(RecordFrame rf)
        {
            var end = rf._Offset + (int)rf.size - 4;
            uint sum = 0;
            for (var i = rf._Offset; i < end; i++) sum += rf._Buffer[i];
            Assert.Equal(sum, BitConverter.ToUInt32(rf._Buffer, end));
        }

        [Fact]
        public void SettingsAndRawDetectionRecordsReadBackFromStream()
        {
            var formatter = new Formatter();
            var (nf, rf, _) = formatter.AddSonarSettings(SonarTime.fromUtc(Time), 42, 0.5, 12500, 80, 220, 30, 1500, 0.0002);
            // packet_size covers the whole buffer and offset equals the network header size, so
            // the record frame starts right after that header.
            Assert.Equal((uint)nf.Buffer.Length, nf.packet_size);
            Assert.Equal(NetworkFrame.SIZE, nf.offset);
            var data = Enumerable.Range(0, 100).Select(i => (short)(i * 10)).ToArray();
            var (nf2, rf2, _) = formatter.AddRawDetectionData(SonarTime.fromUtc(Time), 42, 12500, 0.1, 2, data, new List<uint> { 5, 60 }, 10, 20);
            // Each Add call on the same Formatter takes the next transmission_id.
            Assert.Equal(nf.transmission_id + 1, nf2.transmission_id);

            var stream = new MemoryStream();
            rf.WriteTo(stream);
            rf2.WriteTo(stream);
            stream.Position = 0;
            var records = RecordFrame.FromStream(stream).ToList();
            Assert.Equal(2, records.Count);
            records.ForEach(AssertChecksumValid);

            Assert.Equal(SonarSettings.RECORD_TYPE, records[0].record_type);
            Assert.Equal(Time, records[0].time_stamp.toDatetimeUtc());
            var ss = SonarSettings.FromRecordFrame(records[0]);
            Assert.Equal(42u, ss.ping_number);
            Assert.Equal(12500f, ss.sample_rate);
            Assert.Equal(80f, ss.range_selection);
            Assert.Equal(1500f, ss.sound_velocity);
            // control_flags is not among the arguments; the constant pins the value the formatter
            // derives for this call.
            Assert.Equal(0x19008200u, ss.control_flags);

            Assert.Equal(RawDetectionData.RECORD_TYPE, records[1].record_type);
            var rdd = new RawDetectionData(records[1]._Buffer, RecordFrame.SIZE);
            Assert.Equal(6u, rdd.number_detection_points);
            Assert.Equal(12500f, rdd.sampling_rate);
            // Second result of beam 2: index 60 shifted by the 100 points of the 10 m before the range.
            var entry = RecordFrame.SIZE + 99 + (2 * 2 + 1) * (int)rdd.data_field_size;
            // Each row starts with its beam as a ushort, and the detection point follows as a
            // float two bytes in.
            Assert.Equal(2, BitConverter.ToUInt16(records[1]._Buffer, entry));
            Assert.Equal(160f, BitConverter.ToSingle(records[1]._Buffer, entry + 2));
            Assert.Equal(1200f, BitConverter.ToSingle(records[1]._Buffer, entry + 22));
        }

        [Fact]
        public void SideScanAndWaterColumnRecordsHoldTheirSamples()
        {
            var formatter = new Formatter();
            var port = new short[] { 1, -2, 300 };
            var starboard = new short[] { 4, 5, -600 };
            // Each short[] is one side, port first, and the last argument comes back as
            // nadir_depth.
            var (_, rf, _) = formatter.AddSideScanData(SonarTime.fromUtc(Time), 7, new[] { port, starboard }, 2);
            AssertChecksumValid(rf);
            var ssd = SideScanData.FromRecordFrame(rf);
            Assert.Equal(3u, ssd.samples_per_side);
            Assert.Equal(2u, ssd.nadir_depth);
            Assert.Equal(port, Enumerable.Range(0, ssd.PortSamples.Count).Select(i => ssd.PortSamples[i]));
            Assert.Equal(starboard, Enumerable.Range(0, ssd.StarboardSamples.Count).Select(i => ssd.StarboardSamples[i]));

            var (_, rf2, gwc) = formatter.AddGenericWaterColumnData(SonarTime.fromUtc(Time), 7, 10, new[] { 1.5f, -2f }, 0, 10, 2);
            AssertChecksumValid(rf2);
            Assert.Equal(2, gwc.number_elements);
            // Last beam's last sample sits right before the checksum.
            Assert.Equal(20, BitConverter.ToInt16(rf2._Buffer, rf2._Offset + (int)rf2.size - 6));

            // A record over 600000 bytes is refused with nulls.
            Assert.Null(formatter.AddSideScanData(SonarTime.fromUtc(Time), 8, new[] { new short[100000] }, 0).rf);
        }

        [Fact]
        public void SendS7kRecordFrameQueuesAFramedRecord()
        {
            var (_, rf, _) = new Formatter().AddSonarSettings(SonarTime.fromUtc(Time), 9, 0.5, 12500, 80, 220, 30, 1500, 0.0002);
            var connection = new S7kConnection { WriteQueue = new BufferBlock<byte[]>() };
            // The window opens a second early for clock granularity; since the record was built
            // with the fixed Time, passing shows that sending restamps it.
            var before = DateTime.UtcNow.AddSeconds(-1);
            // Skipping to _Offset drops the original network header, so the header in the queued
            // bytes is added by SendS7kRecordFrame.
            connection.SendS7kRecordFrame(rf._Buffer.Skip(rf._Offset).ToArray());
            Assert.True(connection.WriteQueue.TryReceive(out var bytes));
            var nf = new NetworkFrame(bytes);
            Assert.Equal((uint)bytes.Length, nf.packet_size);
            var sent = new RecordFrame(bytes, nf.offset);
            // The checksum still holds after the restamp, so it is recomputed for the new time.
            AssertChecksumValid(sent);
            Assert.Equal(9u, SonarSettings.FromRecordFrame(sent).ping_number);
            Assert.InRange(sent.time_stamp.toDatetimeUtc(), before, DateTime.UtcNow.AddSeconds(1));
        }
    }
}
