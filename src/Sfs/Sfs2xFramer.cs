/*
 * Parses one frame at a given offset and returns Ok with the filled frame and the next offset,
 * Incomplete when the array ends before the header or body does, or Desync when the byte there
 * cannot start a frame or a length is out of range. Every bounds check uses the array's full
 * length, so callers must pass an array that holds only received bytes.
 */
using System;

namespace LastWar.Collector.Sfs
{
    /// <summary>SFS2X 프레임 파서.
    /// 태그 바이트(첫 바이트): bit7=바이너리, bit3=큰 길이(4바이트BE), bit5=압축(4바이트 원본 크기 추가).</summary>
    public static class Sfs2xFramer
    {
        public static FrameStatus TryParseOne(byte[] d, int p, out Sfs2xFrame frame)
        {
            frame = new Sfs2xFrame { Offset = p };
            // Three bytes is the shortest possible header: the flag plus a 2-byte length.
            if (p + 3 > d.Length) return FrameStatus.Incomplete;
            byte b0 = d[p];
            if ((b0 & 0x80) == 0) return FrameStatus.Desync;
            int lenSz = (b0 & 0x08) != 0 ? 4 : 2;
            if (p + 1 + lenSz > d.Length) return FrameStatus.Incomplete;
            int wire = BE(d, p + 1, lenSz);
            bool comp = (b0 & 0x20) != 0;
            // Example: flag 0xA8 (binary, compressed, 4-byte length) gives 1 + 4 + 4 = 9 header
            // bytes before the body.
            int hdr = 1 + lenSz + (comp ? 4 : 0);
            // A zero length, a negative one (a 4-byte length with its top bit set) or anything
            // above 50,000,000 is rejected as not a frame.
            if (wire <= 0 || wire > 50_000_000) return FrameStatus.Desync;
            if (p + hdr + wire > d.Length) return FrameStatus.Incomplete;
            frame.Flag = b0;
            frame.Length = wire;
            if (comp)
            {
                frame.UncompressedSize = BE(d, p + 1 + lenSz, 4);
                if (frame.UncompressedSize < 0 || frame.UncompressedSize > 50_000_000) return FrameStatus.Desync;
            }
            frame.Raw = new byte[wire];
            Array.Copy(d, p + hdr, frame.Raw, 0, wire);
            frame.NextOffset = p + hdr + wire;
            return FrameStatus.Ok;
        }

        private static int BE(byte[] d, int o, int n)
        {
            int v = 0;
            // Big-endian accumulation: bytes 01 02 give 0x0102 = 258.
            for (int i = 0; i < n; i++) v = (v << 8) | d[o + i];
            return v;
        }
    }
}
