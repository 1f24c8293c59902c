/*
 * Decodes protobuf wire-format bytes into a map from field number to its values, kept in order of
 * appearance. Varints become longs. Length-delimited fields become strings when they look like
 * text; otherwise they become nested maps, parsed recursively. Fixed 32- and 64-bit fields are
 * skipped and stored as marker strings. Parsing stops silently at an unknown wire type or an
 * overlong length and returns what was read so far.
 */
using System.Text;

namespace LastWar.Collector.Alarms;

internal static class Pb
{
    public static Dictionary<int, List<object>> Parse(byte[] b)
    {
        int i = 0; var f = new Dictionary<int, List<object>>();
        while (i < b.Length)
        {
            long key = Varint(b, ref i);
            // For example, key 0x12 gives field 2 with wire type 2.
            int field = (int)(key >> 3), wt = (int)(key & 7);
            object val;
            if (wt == 0) val = Varint(b, ref i);
            else if (wt == 2)
            {
                int len = (int)Varint(b, ref i);
                if (len < 0 || i + len > b.Length) break;
                var s = new byte[len]; Array.Copy(b, i, s, 0, len); i += len;
                val = LooksText(s) ? Encoding.UTF8.GetString(s) : Parse(s);
            }
            else if (wt == 5) { i += 4; val = "i32"; }
            else if (wt == 1) { i += 8; val = "i64"; }
            else break;
            if (!f.TryGetValue(field, out var l)) { l = new(); f[field] = l; }
            l.Add(val);
        }
        return f;
    }

    private static long Varint(byte[] b, ref int i)
    {
        long r = 0; int shift = 0;
        // Bytes 0xAC 0x02 give 44 + (2 << 7) = 300. A buffer that ends mid-varint returns the bits
        // read so far.
        while (i < b.Length) { byte x = b[i++]; r |= (long)(x & 0x7F) << shift; shift += 7; if ((x & 0x80) == 0) break; }
        return r;
    }

    private static bool LooksText(byte[] b)
    {
        if (b.Length == 0) return false;
        // Any control byte except tab, newline included, makes the block parse as a nested
        // message.
        foreach (var c in b) if (c < 0x20 && c != 0x09) return false;
        try { _ = Encoding.UTF8.GetString(b); return true; } catch { return false; }
    }

    public static long? Long(Dictionary<int, List<object>> f, int k) =>
        f.TryGetValue(k, out var l) && l.Count > 0 && l[0] is long v ? v : null;
    public static string Text(Dictionary<int, List<object>> f, int k) =>
        f.TryGetValue(k, out var l) && l.Count > 0 && l[0] is string s ? s : "";
    public static object Obj(Dictionary<int, List<object>> f, int k) =>
        f.TryGetValue(k, out var l) && l.Count > 0 ? l[0] : null;
}
