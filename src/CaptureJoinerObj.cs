/*
 * Writes a joined capture. Construction creates or truncates the output file. A 24-byte global
 * header is then copied from an existing capture, and whole packet records are appended as raw
 * bytes until Dispose closes the stream.
 */
using System;
using System.IO;

namespace PcapJoiner
{
    public class CaptureJoinerObj : IDisposable
    {
        private FileStream _file;

        public CaptureJoinerObj(string savedFile)
        {
            _file = File.Create(savedFile);
        }

        public void AddBytes(byte[] bytes)
        {
            _file.Write(bytes, 0, bytes.Length);
        }

        public void AddCaptureHeader(string captureFile)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(captureFile)))
                AddBytes(br.ReadBytes(24));
        }

        public void WritePacket(Packet packet)
        {
            if (packet != null)
                AddBytes(packet.PacketBytes.ToArray());
        }

        public void Dispose()
        {
            _file.Close();
        }
    }
}
