/*
 * Checks the NMEA helpers: GGA, GNS, VTG, HDT and GLL parsing, the proprietary attitude sentence,
 * and lines built with valid checksums that parse back. It also checks that bad checksums and
 * short lines are refused, and that the UDP receiver splits datagrams into a stream of lines.
 * Position fields in ddmm.mm are converted to decimal degrees, negative for S and W.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenneMex.NMEA;
using Xunit;

namespace Tests
{
    public class NmeaTests
    {
        [Fact]
        public void SentencesAreParsed()
        {
            var gga = GGA.Parse("$GPGGA,163823.250,4521.47,N,07114.02,W,1,03,4.4,27.4,M,-34.0,M,,*7B");
            // 163823.250 is 16 h 38 min 23.25 s.
            Assert.Equal(TimeSpan.FromSeconds(16 * 3600 + 38 * 60 + 23.25), gga.Time);
            // 4521.47 is 45 degrees and 21.47 minutes. The W on the longitude makes it negative.
            Assert.Equal(45 + 21.47 / 60, gga.Latitude, 9);
            Assert.Equal(-(71 + 14.02 / 60), gga.Longitude, 9);
            Assert.Equal(27.4, gga.Altitude, 9);

            var gns = GNS.Parse("$GNGNS,014035.00,4332.69262,S,17235.48549,E,RR,13,0.9,25.63,11.24,,*70");
            Assert.Equal(-(43 + 32.69262 / 60), gns.Latitude, 9);
            Assert.Equal(172 + 35.48549 / 60, gns.Longitude, 9);

            var vtg = VTG.Parse("$GPVTG,054.7,T,,M,005.5,N,010.2,K*48");
            Assert.Equal(54.7, vtg.TrackDeg);
            Assert.Null(vtg.TrackMagneticDeg);
            Assert.Equal(5.5, vtg.SpeedKnots);
            // A GPS unit that is not moving leaves the track empty.
            vtg = VTG.Parse("$GPVTG,,T,,M,0.0,N,0.0,K,A*23");
            Assert.Null(vtg.TrackDeg);
            Assert.Equal(0.0, vtg.SpeedKnots);

            var hdt = HDT.Parse("$ECHDT,45.3,T*23");
            Assert.Equal(45.3, hdt.Heading);
            Assert.Equal(HeadingType.True, hdt.Type);

            var gll = GLL.Parse("$GPGLL,4916.45,N,12311.12,W,225444,A*31");
            Assert.Equal(49 + 16.45 / 60, gll.Latitude, 9);
            Assert.Equal(-(123 + 11.12 / 60), gll.Longitude, 9);

            var att = FECatt.Parse("$PFEC,GPatt,346.7,-2.9,0.1*6A");
            Assert.Equal(new[] { 346.7, -2.9, 0.1 }, new[] { att.Heading, att.Pitch, att.Roll });
            // A PFEC sentence of another kind gives null instead of an attitude.
            Assert.Null(FECatt.Parse("$PFEC,GPhve,1,2,3*00"));
        }

        [Fact]
        public void BuiltLinesCarryValidChecksumsAndParseBack()
        {
            // The 42 ms become .042 in the time field. -59.25 is 59 degrees 15 minutes S, and 24.5
            // is 24 degrees 30 minutes E, with three-digit longitude degrees. Fix quality 4 is RTK
            // fixed in GGA.
            var line = GGA.LineOf(new DateTime(2020, 1, 2, 13, 8, 5, 42, DateTimeKind.Utc), new Point(24.5, -59.25));
            Assert.StartsWith("$GPGGA,130805.042,5915,S,02430,E,4,17,", line);
            Assert.True(NMEA.IsChecksumOk(line));
            var gga = GGA.Parse(line);
            Assert.Equal(-59.25, gga.Latitude, 9);
            Assert.Equal(24.5, gga.Longitude, 9);
            // Minutes that round to 60 carry into the degrees.
            Assert.Contains(",5900,N,02500,E,", GGA.LineOf(DateTime.UtcNow, new Point(24.999999999, 58.9999999999)));

            var hdt = HDT.LineOf(123.45);
            Assert.True(NMEA.IsChecksumOk(hdt));
            Assert.Equal(HeadingType.True, HDT.Parse(hdt).Type);

            var builder = new Builder();
            builder.Start();
            builder.Append("GPHDT,");
            builder.Append('1');
            // The builder appends the checksum of what was added and then the given line end,
            // matching AppendChecksum.
            Assert.Equal(NMEA.AppendChecksum("$GPHDT,1") + "\r\n", builder.Finish("\r\n"));
            // A null middle value must still give a line whose checksum verifies.
            Assert.True(NMEA.IsChecksumOk(NMEA.AppendChecksum(FECatt.ToNmeaLine(1, null, -2))));
        }

        [Fact]
        public void BadChecksumsAndShortLinesAreRefused()
        {
            Assert.False(NMEA.IsChecksumOk("$ECHDT,45.3,T*24"));
            Assert.False(NMEA.IsChecksumOk("$ECHDT,45.3,T"));
            // A star with nothing before it is not a sentence.
            Assert.False(NMEA.IsChecksumOk("*23"));
            Assert.True(NMEA.IsSentence("$GPGGA,1", "GGA"));
            Assert.False(NMEA.IsSentence("$GPGG", "GGA"));
            // The type must be three letters; a longer one is a caller error and throws instead of
            // returning false.
            Assert.Throws<ArgumentException>(() => NMEA.IsSentence("$GPGGA,1", "GGAX"));
        }

        [Fact]
        public void UdpReceiverSplitsDatagramsIntoLines()
        {
            int port;
            // Binding port 0 lets the system pick a free UDP port, which is released before the
            // receiver binds it.
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                port = ((IPEndPoint)probe.LocalEndPoint).Port;
            }
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                // Take(3) ends the enumeration after three lines, and that completes the task.
                var received = Task.Run(() => UdpReceiver.ReceiveNmeaStream(port, null, cts.Token).Take(3).ToList());
                using (var sender = new UdpClient())
                {
                    // Repeated until the receiver has bound its socket.
                    while (!received.Wait(300))
                    {
                        // The second and third lines meet without a line end, so a dollar sign
                        // must also start a new line.
                        var bytes = Encoding.ASCII.GetBytes("$GPHDT,1.0,T*00\r\n$GPHDT,2.0,T*00$GPHDT,3.0,T*00\r\n");
                        sender.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
                    }
                }
                Assert.Equal(new[] { "$GPHDT,1.0,T*00", "$GPHDT,2.0,T*00", "$GPHDT,3.0,T*00" }, received.Result);
            }
            // A datagram is kept while the next one arrives.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            using (var lines = UdpReceiver.ReceiveNmeaStream(port, null, cts.Token).GetEnumerator())
            using (var sender = new UdpClient())
            {
                // text.Length equals the byte count because the text is ASCII.
                Action<string> send = text => sender.Send(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, port));
                var first = Task.Run(() => lines.MoveNext());
                // Repeated until the receiver has bound its socket.
                while (!first.Wait(300))
                    send("$GPHDT,1.0,T*00\r\n$GPHDT,2.0,T*00\r\n");
                // The consumer pauses after the first line while the next datagram arrives.
                send("$GPHDT,8.0,T*00\r\n$GPHDT,9.0,T*00\r\n");
                // Gives the second datagram time to arrive before the enumerator is advanced
                // again.
                Thread.Sleep(300);
                Assert.Equal("$GPHDT,1.0,T*00", lines.Current);
                // The next line is still the second one of the first datagram; the newer datagram
                // did not replace it.
                Assert.True(lines.MoveNext());
                Assert.Equal("$GPHDT,2.0,T*00", lines.Current);
            }
        }
    }
}
