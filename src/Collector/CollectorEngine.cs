/*
 * The frame sink of the relay's s2c tap. Every frame is counted into TotalFrames, which the health
 * monitor reads; encrypted frames stop there. Other frames are decompressed when needed, decoded,
 * split into command name and payload, and a dictionary payload goes to the alert, map list and
 * upload consumers. With DumpDir set, each command's latest payload is also written there as
 * indented JSON, one file per command. A frame that fails anywhere on the way is logged and dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LastWar.Collector.Alarms;
using LastWar.Collector.Api;
using LastWar.Collector.Lists;
using LastWar.Collector.Sfs;

namespace LastWar.Collector.Collector
{
    /// <summary>s2c 프레임 → 메시지 → 알림·맵 목록·업로드 분배. 여러 연결이 동시에 호출한다.</summary>
    public static class CollectorEngine
    {
        private const string TAG = "LWCollector";
        private static long _frames;
        // One lock for all dump files, so two connections never write the same file at once.
        private static readonly object _dumpLock = new();

        /// <summary>지금까지 받은 프레임 수(암호화 프레임 포함).</summary>
        public static long TotalFrames => Interlocked.Read(ref _frames);

        /// <summary>명령별 최신 payload JSON을 쓸 폴더. null이면 덤프 안 함.</summary>
        public static volatile string? DumpDir;

        public static void Emit(Sfs2xFrame f)
        {
            Interlocked.Increment(ref _frames);
            // 암호화 프레임은 해독 키가 없으므로 세기만 한다.
            if (f.Encrypted) return;
            try
            {
                var (cmd, payload) = SfsReader.Envelope(SfsReader.Decode(f.Body()));
                // System messages without a string command still get a "sys.a<N>" name; only a tree
                // with no name or a non-object payload is skipped.
                if (cmd == null || payload is not Dictionary<string, object?> pd) return;
                AlarmEngine.Handle(cmd, pd);
                // Same dictionary: the nullable annotations differ only at compile time.
                MapList.Handle(cmd, pd!);
                Push.Handle(cmd, pd!);
                if (DumpDir is { } dir) Dump(dir, cmd, pd);
            }
            catch (Exception e) { Android.Util.Log.Warn(TAG, $"frame dropped ({f.Flags()} {f.Length}B): {e.Message}"); }
        }

        // Example: "world.get.block" → <DumpDir>/world.get.block.json, replaced by the next one.
        private static void Dump(string dir, string cmd, Dictionary<string, object?> pd)
        {
            var name = string.Join("_", cmd.Split(Path.GetInvalidFileNameChars()));
            var json = SfsReader.ToJson(pd, indent: true);
            // A write failure loses only the dump; the consumers already have the message.
            try
            {
                lock (_dumpLock)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, name + ".json"), json);
                }
            }
            catch (Exception e) { Android.Util.Log.Warn(TAG, "dump: " + e.Message); }
        }
    }
}
