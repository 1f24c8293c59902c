/*
 * Turns a TCP byte stream into frames regardless of how the bytes were split into reads. Feed
 * appends each read to a growing buffer and Extract hands every complete frame to the callback,
 * keeping any partial tail for the next read. A connection whose very first byte lacks the binary
 * flag is marked Dead and ignored from then on.
 */
using System;

namespace LastWar.Collector.Sfs
{
    /// <summary>SFS2X 바이너리 프레이밍 스트림 디코더.
    /// 첫 바이트에 바이너리 플래그(bit7)가 없으면 Dead. 수신 경계와 무관하게 스트림으로 누적 처리하며,
    /// desync 시 1바이트씩 전진해 재동기화한다.</summary>
    public sealed class Sfs2xStreamDecoder
    {
        public bool Dead { get; private set; }
        private byte[]? _buf;
        private int _len;
        private bool _first = true;
        private readonly Action<Sfs2xFrame> _onFrame;

        public Sfs2xStreamDecoder(Action<Sfs2xFrame> onFrame) { _onFrame = onFrame; }

        public void Feed(byte[] data, int count)
        {
            if (Dead || count <= 0) return;
            if (_first)
            {
                _first = false;
                // The first chunk alone decides whether the connection carries binary frames; the
                // buffer is only allocated when it does.
                if ((data[0] & 0x80) == 0) { Dead = true; return; }
                _buf = new byte[65536];
            }
            if (_len + count > _buf!.Length)
                Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
            Array.Copy(data, 0, _buf, _len, count);
            _len += count;
            Extract();
        }

        private void Extract()
        {
            // The framer checks bounds against the array length, so it gets an exact-size copy
            // instead of the oversized buffer, whose unused tail would otherwise look like
            // received data.
            byte[] arr = new byte[_len];
            Array.Copy(_buf!, 0, arr, 0, _len);
            int p = 0;
            while (p < _len)
            {
                var st = Sfs2xFramer.TryParseOne(arr, p, out var fr);
                if (st == FrameStatus.Ok) { _onFrame(fr); p = fr.NextOffset; continue; }
                if (st == FrameStatus.Incomplete) break;
                p++; // desync: 1바이트 전진하며 재동기화
            }
            // Consumed bytes are shifted to the front. Example: 10 buffered bytes holding a 7-byte
            // frame and 3 bytes of the next one leave _len = 3.
            if (p > 0)
            {
                Array.Copy(_buf!, p, _buf!, 0, _len - p);
                _len -= p;
            }
        }
    }
}
