/*
 * Tests GuiMediator's joining methods on small libpcap files written to temp paths. Each joined
 * output is read back with LibCapParser, and its sequence of ts_sec values is compared with the
 * expected order. Other tests check how LibCapParser classifies files and that ValidateLicense
 * refuses bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PcapJoiner.Tests
{
    public class GuiMediatorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own mediator and its
        /// own empty output file.
        /// </summary>
        private GuiMediator _mediator = new GuiMediator(new ToolStripProgressBar());
        private string _saved = Path.GetTempFileName();

        // A libpcap file with one packet of dataLength bytes for each ts_sec in times.
        private static string Capture(int dataLength, IEnumerable<uint> times)
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // Global header of 24 bytes: magic, version 2.4, zero time zone and sigfigs,
                // snaplen 65535 and link type 1.
                w.Write(0xa1b2c3d4); w.Write((ushort)2); w.Write((ushort)4); w.Write(0); w.Write(0); w.Write(65535); w.Write(1);
                foreach (uint t in times)
                {
                    // Record header with ts_sec = t, ts_usec 0 and both lengths equal to
                    // dataLength, followed by that many zero bytes.
                    w.Write(t); w.Write(0); w.Write(dataLength); w.Write(dataLength); w.Write(new byte[dataLength]);
                }
            }
            return path;
        }

        private static string Capture(params uint[] times)
        {
            return Capture(4, times);
        }

        // The ts_sec of every packet in the file, checking that it holds the first file's header.
        private static List<uint> Times(string path, string first)
        {
            Assert.Equal(File.ReadAllBytes(first).Take(24), File.ReadAllBytes(path).Take(24));
            LibCapParser parser = new LibCapParser(path);
            List<uint> times = new List<uint>();
            for (Packet p = parser.GetNextPacket(); p != null; p = parser.GetNextPacket())
                times.Add(BitConverter.ToUInt32(p.PacketBytes.ToArray(), 0));
            // Nothing may follow the last whole record, so no trailing or partial data can slip
            // past the loop.
            Assert.Empty(parser.GetCaptureSegment(1));
            parser.Dispose();
            return times;
        }

        private static uint[] Range(uint from, int count)
        {
            return Enumerable.Range((int)from, count).Select(i => (uint)i).ToArray();
        }

        [Fact]
        public void AppendCapturesOffWritesOneHeaderThenEveryPacketInOrder()
        {
            string a = Capture(5, 1), b = Capture(3, 2, 4);
            _mediator.AppendCapturesOff(new List<string> { a, b }, _saved);
            Assert.Equal(new uint[] { 5, 1, 3, 2, 4 }, Times(_saved, a));
        }

        [Fact]
        public void AppendCapturesOffCopiesAtMostTheLimitOfEachFile()
        {
            string a = Capture(Range(0, 1200)), b = Capture(Range(5000, 3));
            _mediator.AppendCapturesOff(new List<string> { a, b }, _saved);
            // With 1200 packets in the first file, only its first 1000 are expected, followed by
            // all three packets of the second file.
            Assert.Equal(Range(0, 1000).Concat(Range(5000, 3)), Times(_saved, a));
        }

        [Fact]
        public void AppendCapturesCopiesWholeFilesAndEndsAtFullProgress()
        {
            string a = Capture(1000, Range(1, 25)), b = Capture(1000, Range(100, 33));
            _mediator.AppendCaptures(new List<string> { a, b }, _saved);
            Assert.Equal(Range(1, 25).Concat(Range(100, 33)), Times(_saved, a));
            Assert.Equal(100, _mediator.Progress);
        }

        [Fact]
        public void JoinChronilogicalyMergesTheFirstTwoFilesByTime()
        {
            string a = Capture(1, 4, 6), b = Capture(2, 3, 5, 7, 8, 9);
            _mediator.JoinChronilogicaly(new List<string> { a, b, Capture(0) }, _saved);
            // Times 1, 4, 6 and 2, 3, 5, 7, 8, 9 interleave to 1 through 9. The third file's
            // packet at time 0 is absent, so only the first two files are merged.
            Assert.Equal(Range(1, 9), Times(_saved, a));
        }

        [Fact]
        public void JoinChronilogicalyOffMergesByTimeWhenOneFileEndsFirst()
        {
            string a = Capture(Range(2, 30)), b = Capture(1, 3);
            _mediator.JoinChronilogicalyOff(new List<string> { a, b }, _saved);
            // The first file holds 2 to 31 and the second holds 1 and 3. Both packets stamped 3
            // appear, and once the second file is spent, the first is copied through to its end.
            Assert.Equal(new uint[] { 1, 2, 3 }.Concat(Range(3, 29)), Times(_saved, a));
        }

        [Fact]
        public void TypeTellsACaptureFromAnotherFile()
        {
            string other = Path.GetTempFileName();
            File.WriteAllText(other, "this is not a libpcap capture file");
            Assert.Equal(LibCapParser.CaptureType.Libcap, new LibCapParser(Capture(1)).Type);
            Assert.NotEqual(LibCapParser.CaptureType.Libcap, new LibCapParser(other).Type);
        }

        [Fact]
        public void ValidateLicenseRefusesAnUnsignedOrMissingFile()
        {
            _mediator.RegFileName = _saved;
            // Eight text bytes followed by a 256-byte block that is not a matching signature must
            // be refused.
            File.WriteAllBytes(_saved, System.Text.Encoding.ASCII.GetBytes("Licensee").Concat(new byte[256]).ToArray());
            _mediator.ValidateLicense();
            Assert.False(_mediator.IsLicensed);

            // A name with no file behind it must leave IsLicensed false without the call throwing.
            _mediator.RegFileName = _saved + ".missing";
            _mediator.ValidateLicense();
            Assert.False(_mediator.IsLicensed);
        }
    }
}
