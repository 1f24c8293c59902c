/*
 * Decodes a decompressed body into plain .NET values: null, bool, numbers, strings, List<object?>
 * for arrays and Dictionary<string, object?> for objects, by reading one type tag and recursing
 * for nested values. Envelope then picks the command name and payload out of that tree, and ToJson
 * turns any such tree into JSON text for logs and dumps. A reader holds its own position, so each
 * Decode call walks its own buffer from byte 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LastWar.Collector.Sfs
{
    /// <summary>SFS2X 타입 태그 인코딩 리더(바이너리 모드). 숫자는 모두 BE.
    /// 9,11..16=원시형 배열(u16 개수), 10=바이트 배열(i32 길이, Base64), 17=원소마다 태그 포함 배열, 18=객체, 20=i32 길이 UTF.</summary>
    public sealed class SfsReader
    {
        private readonly byte[] _d;
        private int _p;
        private SfsReader(byte[] b) { _d = b; }

        /// <summary>
        /// Only the first top-level value is read; trailing bytes are ignored.
        /// InvalidDataException, and an index exception when a fixed-size read runs past the end,
        /// can escape to the caller.
        /// </summary>
        public static object? Decode(byte[] body) => new SfsReader(body).Val();

        /// <summary>엔벨로프 분해: p.c가 문자열이면 (c, p.p), 아니면 ("sys.a&lt;N&gt;", p) 리턴.</summary>
        public static (string? achan, object? payload) Envelope(object? tree)
        {
            // Example: {"a":13,"p":{"c":"x","p":{…}}} gives ("x", inner p); with no string "c" it
            // gives ("sys.a13", the whole outer p); when "a" is missing or not an integer the name
            // is null but the payload is still returned.
            if (tree is Dictionary<string, object?> d && d.TryGetValue("p", out var p) && p is Dictionary<string, object?> pd)
            {
                if (pd.TryGetValue("c", out var cv) && cv is string name)
                    return (name, pd.TryGetValue("p", out var pv) ? pv : null);
                // The numeric type of "a" depends on the tag it was encoded with, so every integer
                // width the reader can produce is accepted.
                long a = d.TryGetValue("a", out var av)
                    ? av switch { long l => l, int i => i, short s => s, sbyte sb => sb, byte by => by, _ => -1L }
                    : -1;
                return (a >= 0 ? "sys.a" + a : null, pd);
            }
            return (null, null);
        }

        private object? Val()
        {
            // Each value begins with a one-byte tag; the position moves past it before the value
            // is read, so the error message subtracts one to point at the tag.
            byte tag = _d[_p++];
            switch (tag)
            {
                case 0: return null;
                case 1: return _d[_p++] != 0;
                case 2: return (sbyte)_d[_p++];
                case 3: return I16();
                case 4: return I32();
                case 5: return I64();
                // Floats are stored big-endian, and Rev reverses them so BitConverter can read
                // them on a little-endian host.
                case 6: return BitConverter.ToSingle(Rev(4));
                case 7: return BitConverter.ToDouble(Rev(8));
                case 8: return Utf(U16());
                // Boolean arrays take one byte per element, non-zero meaning true.
                case 9: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(_d[_p++] != 0); return l; }
                // Byte arrays become Base64 strings, so a decoded tree holds only JSON-friendly
                // types.
                case 10: { int n = I32(); Need(n); var b = new byte[n]; Array.Copy(_d, _p, b, 0, n); _p += n; return Convert.ToBase64String(b); }
                case 11: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(I16()); return l; }
                case 12: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(I32()); return l; }
                case 13: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(I64()); return l; }
                case 14: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(BitConverter.ToSingle(Rev(4))); return l; }
                case 15: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(BitConverter.ToDouble(Rev(8))); return l; }
                case 16: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(Utf(U16())); return l; }
                // Mixed arrays carry a tag per element, so each element recurses into Val.
                case 17: { int n = U16(); var l = new List<object?>(n); for (int i = 0; i < n; i++) l.Add(Val()); return l; }
                case 18: { int n = U16(); var m = new Dictionary<string, object?>(n);
                           // A key that repeats inside one object keeps the last value.
                           for (int i = 0; i < n; i++) { string k = Utf(U16()); m[k] = Val(); } return m; }
                case 20: return Utf(I32()); // UTF_STRING_WITH_LENGTH: i32 바이트 길이
                // Tag 19 and anything above 20 are unknown and abort the whole decode.
                default: throw new InvalidDataException($"SFS type {tag} @ {_p - 1}");
            }
        }

        /// <summary>
        /// Both take two bytes: FF FE gives -2 as I16 and 65534 as U16.
        /// </summary>
        private short I16() { int v = (_d[_p] << 8) | _d[_p + 1]; _p += 2; return (short)v; }
        private int U16() { int v = (_d[_p] << 8) | _d[_p + 1]; _p += 2; return v; }
        private int I32() { int v = (_d[_p] << 24)|(_d[_p+1] << 16)|(_d[_p+2] << 8)|_d[_p+3]; _p += 4; return v; }
        private long I64() { long v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | _d[_p++]; return v; }
        private byte[] Rev(int n) { var b = new byte[n]; for (int i = n - 1; i >= 0; i--) b[i] = _d[_p++]; return b; }
        private string Utf(int n) { Need(n); string s = Encoding.UTF8.GetString(_d, _p, n); _p += n; return s; }

        /// <summary>
        /// Written as n &gt; length - position, so a large n cannot overflow the comparison.
        /// </summary>
        private void Need(int n)
        {
            if (n < 0 || n > _d.Length - _p)
                throw new InvalidDataException($"SFS length {n} @ {_p}");
        }

        /// <summary>
        /// Walks the tree produced by Decode; indent only adds line breaks inside objects, while
        /// arrays stay on one line.
        /// </summary>
        public static string ToJson(object? v, bool indent = false)
        {
            var sb = new StringBuilder();
            Write(sb, v, indent, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object? v, bool ind, int d)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: Str(sb, s); break;
                // Keys come out in the dictionary's enumeration order.
                case Dictionary<string, object?> m:
                    sb.Append('{');
                    bool first = true;
                    foreach (var kv in m)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        if (ind) sb.Append('\n').Append(' ', (d + 1) * 2);
                        Str(sb, kv.Key); sb.Append(':');
                        Write(sb, kv.Value, ind, d + 1);
                    }
                    if (ind && m.Count > 0) sb.Append('\n').Append(' ', d * 2);
                    sb.Append('}');
                    break;
                // Placed after the string case, so strings are never written as character arrays;
                // the guard repeats that rule.
                case System.Collections.IEnumerable e when v is not string:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (var x in e) { if (!firstItem) sb.Append(','); firstItem = false; Write(sb, x, ind, d + 1); }
                    sb.Append(']');
                    break;
                // Numbers are written in the invariant culture, whatever the device's language.
                default: sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); break; // 숫자
            }
        }

        private static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                sb.Append(c switch
                {
                    '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                    _ when c < 0x20 => $"\\u{(int)c:x4}",
                    _ => c.ToString()
                });
            sb.Append('"');
        }
    }
}
