/*
 * Holds one raw capture record and orders records by their timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PcapJoiner
{
    public class Packet
    {
        // The 16-byte record header (ts_sec, ts_usec, incl_len, orig_len) followed by the data.
        public List<byte> PacketBytes { get; private set; }

        public Packet(List<byte> packetBytes)
        {
            PacketBytes = packetBytes;
        }

        public bool IsOlder(Packet other)
        {
            return Time < other.Time;
        }

        private ulong Time
        {
            get
            {
                byte[] bytes = PacketBytes.Take(8).ToArray();
                // ts_sec goes in the high 32 bits and ts_usec in the low, so ts_sec 5 with ts_usec
                // 10 gives (5 << 32) | 10, and seconds always outrank microseconds.
                return ((ulong)BitConverter.ToUInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4);
            }
        }
    }
}
