/*
 * Reads a libpcap capture one record at a time. The constructor consumes the 24-byte global header
 * and classifies the file by its magic number. Each GetNextPacket call then reads one 16-byte
 * record header plus the number of data bytes that header declares.
 */
using System;
using System.IO;
using System.Linq;

namespace PcapJoiner
{
    public class LibCapParser : IDisposable
    {
        private BinaryReader _reader;

        public CaptureType Type { get; private set; }

        // True until GetNextPacket has returned null.
        public bool HasNext { get; private set; }

        public LibCapParser(string fileName)
        {
            if (fileName == null)
                return;

            _reader = new BinaryReader(File.OpenRead(fileName));

            byte[] header = _reader.ReadBytes(24);
            // BitConverter reads the magic in machine byte order, and a file shorter than 24 bytes
            // or with any other magic is Unknown.
            Type = header.Length == 24 && BitConverter.ToUInt32(header, 0) == 0xa1b2c3d4 ? CaptureType.Libcap : CaptureType.Unknown;
            HasNext = true;
        }

        public Packet GetNextPacket()
        {
            byte[] header = _reader.ReadBytes(16);

            if (header.Length == 16)
            {
                // Offset 8 holds incl_len, so a value of 4 yields a Packet of 16 + 4 = 20 bytes.
                int length = BitConverter.ToInt32(header, 8);
                byte[] data = _reader.ReadBytes(length);

                if (data.Length == length)
                    return new Packet(header.Concat(data).ToList());
            }

            HasNext = false;
            return null;
        }

        public byte[] GetCaptureSegment(int size)
        {
            return _reader.ReadBytes(size);
        }

        public void Dispose()
        {
            if (_reader != null)
                _reader.Close();
        }

        public enum CaptureType
        {
            Libcap,
            Unknown
        }
    }
}
