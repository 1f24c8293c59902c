/*
 * Mutable record of public fields, with no behavior of its own.
 */
namespace LastWar.Collector.Lists
{
	public sealed class MapItem
	{
		public MapKind Kind;
		public int Server;
		public int X;
		public int Y;
		public int Level;
		public long? EndMs;
		public long WhenMs;
		/// <summary>
		/// Default to empty strings, so new items hold no null text.
		/// </summary>
		public string Info = "";
		public string Key = "";
	}
}
