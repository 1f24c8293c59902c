namespace LastWar.Collector.Alarms;

/// <summary>
/// 라이브 로그 — 알람/업로드/안내 이벤트를 최근 것부터 최대 Max 개 보관한다. 어느 스레드에서나 Add 가능,
/// 바뀌면 Changed 를 (추가한 스레드에서) 알린다.
/// </summary>
public static class EventFeed
{
    public enum Kind { Info, Alarm, Push }

    public sealed record Entry(long WhenMs, Kind Kind, string Text);

    const int Max = 200;
    static readonly LinkedList<Entry> _items = new();   // 앞쪽이 최신

    public static event Action? Changed;

    public static void Add(Kind kind, string text)
    {
        var e = new Entry(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), kind, text ?? "");
        lock (_items)
        {
            _items.AddFirst(e);
            while (_items.Count > Max) _items.RemoveLast();
        }
        // 구독자 예외가 호출한 쪽(수집 스레드)을 멈추지 않게
        try { Changed?.Invoke(); } catch (Exception ex) { Android.Util.Log.Warn("LWCollector", "feed: " + ex.Message); }
    }

    /// <summary>최신 것부터의 복사본.</summary>
    public static List<Entry> Snapshot()
    {
        lock (_items) return new List<Entry>(_items);
    }
}
