/*
 * Names the three results a frame can get: Ok, Incomplete or Desync.
 */
using System.Buffers.Binary;
using ZstdSharp;

namespace LastWar.Collector.Sfs;

public enum FrameStatus { Ok, Incomplete, Desync }
