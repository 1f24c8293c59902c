/*
 * Holds one parsed frame: where it sat in the stream, its header flag byte, the body bytes copied
 * off the wire and, for compressed frames, the declared original size. The flag properties each
 * test a single header bit, and Body returns the bytes a decoder should read.
 */
using System;

namespace LastWar.Collector.Sfs
{
    /// <summary>SFS2X 바이너리 프레임. 헤더: flag 바이트(bit7=binary), 페이로드 길이(flag bit3 ? 4바이트 BE : 2바이트 BE).
    /// flag bit5(압축)면 4바이트 원본 크기가 오고 본문은 zstd.</summary>
    public sealed class Sfs2xFrame
    {
        public int Offset;
        public int NextOffset;
        public int Length;          // 본문(와이어) 바이트 수
        public int UncompressedSize;
        public byte Flag;
        public byte[] Raw = Array.Empty<byte>();

        public bool Binary     => (Flag & 0x80) != 0;
        public bool Encrypted  => (Flag & 0x40) != 0;
        public bool Compressed => (Flag & 0x20) != 0;
        public bool BigSized   => (Flag & 0x08) != 0;

        public string Flags() =>
            $"{(Binary ? 'B' : '-')}{(Encrypted ? 'E' : '-')}{(Compressed ? 'C' : '-')}{(BigSized ? 'L' : '-')}";

        /// <summary>본문. 압축 프레임이면 zstd 해제.</summary>
        public byte[] Body() => Compressed ? Zstd.Decompress(Raw, UncompressedSize) : Raw;
    }
}
