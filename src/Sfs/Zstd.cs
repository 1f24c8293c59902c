/*
 * Decompresses zstd bodies with one lazily created decompressor per thread, so concurrent callers
 * never share an instance.
 */
using System;
using ZstdSharp;

namespace LastWar.Collector.Sfs
{
    /// <summary>SFS2X zstd 해제 래퍼(네이티브 라이브러리 없이 pure managed = ZstdSharp.Port). 스레드당 하나 재사용.</summary>
    public static class Zstd
    {
        [ThreadStatic] private static Decompressor? _d;

        public static byte[] Decompress(byte[] comp, int expected)
        {
            _d ??= new Decompressor();
            // When the header declares no size (0), the output bound falls back to 20 times the
            // compressed length, e.g. 1,000 compressed bytes allow up to 20,000 out.
            return _d.Unwrap(comp, expected > 0 ? expected : comp.Length * 20).ToArray();
        }
    }
}
