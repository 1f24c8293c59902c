/*
 * Turns game command payloads into alerts for treasure sites, alliance gifts and shield expiry.
 * Handle is the single entry point: it sends each command name to a tracker and ignores unknown
 * names. The profile and rank trackers fill the shared static fields for own uid, server and
 * alliance abbreviation. The treasure trackers use own server to drop other servers' points, and
 * the gift tracker needs the abbreviation, so nothing is sent until one of those responses has
 * arrived. Shield alerts come from a separate minute timer that reads the expiry stored by
 * TrackShieldInfo, so StartShieldWatch must run for them to appear.
 */
namespace LastWar.Collector.Alarms;

// 로그에 찍히는 명령 데이터를 보고 알림을 만든다 (보물·선물·쉴드).
public static class AlarmEngine
{
    const string TAG = "LWCollector";
    /// <summary>
    /// Own server stays 0 until learned, and while it is 0 the treasure filters let every server
    /// through.
    /// </summary>
    static volatile int _myServer;
    static volatile string? _myUid = null;
    static volatile string? _myAbbr = null;        // 내 연맹 약칭 — 선물의 para0([ABB] …) 대조에
    /// <summary>
    /// Holds the last positive serverId seen in a world.get.block response, used when a treasure
    /// push names no server.
    /// </summary>
    static volatile int _viewServer;
    public static int MyServer => _myServer;
    public static string? MyAbbr => _myAbbr;

    /// <summary>번들 데이터 파일의 asset 경로 (Assets/data/ 아래).</summary>
    public static string DataAsset(string name) => "data/" + name;

    // ── 보물 ──
    const long TreasurePointType = 21;       // 보물 포인트 유형
    static readonly HashSet<long> _treasureExcludeCfg = new();        // 배제할 cfg (빈 set = 필터 없음)
    static readonly Dictionary<long, string> _treasureNames = new() { [25194] = "강화석" };
    /// <summary>
    /// Maps a point id to the time in ms until which further updates of that point raise no alert.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<long, long> _treasureSeen = new();   // pointId → expire ms

    static string TreasureName(long cfg) =>
        cfg > 0 && _treasureNames.TryGetValue(cfg, out var n) ? n : "";

    /// <summary>
    /// Any exception from a tracker, such as a bad cast, is logged and swallowed, so one malformed
    /// payload never stops the caller.
    /// </summary>
    public static void Handle(string cmd, IDictionary<string, object?> payload)
    {
        try
        {
            switch (cmd)
            {
                case "world.get.block": TrackViewServer(payload); TrackTreasuresBlock(payload); break;
                case "push.world.point.update": TrackTreasuresPush(payload); break;
                case "push.all.notice": TrackNotice(payload); break;
                case "shield.info": TrackShieldInfo(payload); break;
                case "get.new.user.info": TrackSelf(payload); break;     // 본인 프로필
                case "rank.get": TrackSelfFromRank(payload); break;       // 영웅 순위 응답으로 uid 확보(프로필 트리거 없는 경우 대비)
            }
        }
        catch (Exception e) { Android.Util.Log.Warn(TAG, "alarm: " + e.Message); }
    }

    // 본인(내) uid 확보 — 영웅 순위(rank.get type==13)에 selfRanking이 있으면 serverRanking[selfRanking-1]가 본인 행.
    // 일반 순위 목록에는 다른 사람이 많아 오인하지 않게 selfRanking 필드가 있을 때만 처리.
    static void TrackSelfFromRank(IDictionary<string, object?> p)
    {
        // LongAt returns -1 for a missing key, so a payload without type is rejected here.
        if ((int)LongAt(p, "type") != 13) return;
        int self = (int)LongAt(p, "selfRanking");
        if (self < 1) return;
        var rows = Get(p, "serverRanking") as List<object?>;
        // selfRanking is 1-based: a value of 3 takes rows[2], and a value past the end of the list
        // is ignored.
        if (rows == null || self > rows.Count) return;
        if (rows[self - 1] is not IDictionary<string, object?> row) return;
        var uid = Get(row, "uid") as string;
        if (!string.IsNullOrEmpty(uid)) _myUid = uid;
        int sv = (int)LongAt(p, "serverId");
        if (sv > 0) _myServer = sv;
        var abbrR = Get(row, "abbr") as string;          // 해당 행의 연맹 약칭 — 발신자 약칭 대조에 씀
        if (!string.IsNullOrEmpty(abbrR) && abbrR != _myAbbr)
        {
            _myAbbr = abbrR;
            Android.Util.Log.Info(TAG, "내 연맹 약칭 인식 — [" + _myAbbr + "]");
            EventFeed.Add(EventFeed.Kind.Info, "내 연맹 [" + _myAbbr + "] 인식");
        }
    }

    // 내 계정 자신 프로필만 통과시킨다(상대 프로필 열람 시 나를 덮어쓰지 않게).
    // 표식: 자기 전용 payload 키(powerDetail, 또는 armyPower+buildingPower+sciencePower)가 있음.
    static void TrackSelf(IDictionary<string, object?> p)
    {
        // Viewing another player's profile sends the same command, so only payloads with self-only
        // keys may overwrite own state.
        if (!IsSelfProfile(p)) return;
        var uid = Get(p, "uid") as string;
        if (!string.IsNullOrEmpty(uid)) _myUid = uid;            // 본인 uid
        var abbr = Get(p, "abbr") as string;
        if (!string.IsNullOrEmpty(abbr) && abbr != _myAbbr)
        {
            _myAbbr = abbr;
            Android.Util.Log.Info(TAG, "내 연맹 약칭 인식 — [" + _myAbbr + "]");
            EventFeed.Add(EventFeed.Kind.Info, "내 연맹 [" + _myAbbr + "] 인식");
        }
        int sv = (int)LongAt(p, "serverId");
        // Server is only logged and announced when it changes, so repeated profile loads stay
        // quiet.
        if (sv > 0 && sv != _myServer) { _myServer = sv; Android.Util.Log.Info(TAG, $"self 인식 — server={_myServer} uid={_myUid}"); EventFeed.Add(EventFeed.Kind.Info, $"내 서버 {_myServer} 인식"); }
    }

    static bool IsSelfProfile(IDictionary<string, object?> p) =>
        p.ContainsKey("powerDetail")
        || (p.ContainsKey("armyPower") && p.ContainsKey("buildingPower") && p.ContainsKey("sciencePower"));

    // 보고 있는 서버 — 서버 목록(world.get.block 응답 serverPointArr[].serverId)에서 잡는다.
    static void TrackViewServer(IDictionary<string, object?> pd)
    {
        if (Get(pd, "serverPointArr") is not List<object?> serverArr) return;
        foreach (var s in serverArr)
        {
            if (s is not IDictionary<string, object?> o) continue;
            var sid = Get(o, "serverId");
            if (sid == null) continue;
            // Every positive id overwrites the last one, so entries with serverId 5 then 7 leave 7
            // as the viewed server.
            int v = (int)AsLong(sid);
            if (v > 0) _viewServer = v;
        }
    }

    // 보물 갱신 push. 서버는 sid(없으면 serverId, 둘 다 없으면 보고 있는 서버)로 가려
    // 우리 서버 것만 처리한다.
    static void TrackTreasuresPush(IDictionary<string, object?> pd)
    {
        // sid wins over serverId, and either may be a number or a numeric string, which AsLong parses.
        long sid = Get(pd, "sid") is { } s ? AsLong(s) : Get(pd, "serverId") is { } s2 ? AsLong(s2) : -1L;
        int server = sid > 0 ? (int)sid : _viewServer;
        // The point passes when own server is still unknown, or when the push names no server and
        // no viewed server is known yet.
        if (_myServer > 0 && server > 0 && server != _myServer) return;           // 우리 서버 것만
        if (Get(pd, "points") is not List<object?> points) return;
        // A missing or other type value counts as an add or update.
        bool remove = Get(pd, "type") as string is "remove" or "del";   // 만료/삭제는 알림 없음
        foreach (var pe in points) HandleTreasurePoint(pe, remove);
    }

    // 보물 스냅샷(world.get.block 응답 serverPointArr[].points) 파싱 — 우리 서버 항목만.
    static void TrackTreasuresBlock(IDictionary<string, object?> pd)
    {
        if (Get(pd, "serverPointArr") is not List<object?> serverArr) return;
        foreach (var sa in serverArr)
        {
            if (sa is not IDictionary<string, object?> so) continue;
            if (Get(so, "points") is not List<object?> points) continue;
            // An entry without serverId gets 0, which passes the server filter.
            int serverId = Get(so, "serverId") is { } sid ? (int)AsLong(sid) : 0;
            if (_myServer > 0 && serverId > 0 && serverId != _myServer) continue;
            foreach (var pe in points) HandleTreasurePoint(pe, remove: false);
        }
    }

    static void HandleTreasurePoint(object? pe, bool remove)
    {
        // Points arrive as base64-encoded protobuf; undecodable or unparseable entries are skipped
        // silently.
        if (pe is not string b64) return;
        byte[] blob; try { blob = Convert.FromBase64String(b64); } catch { return; }
        Dictionary<int, List<object?>> pt; try { pt = Pb.Parse(blob); } catch { return; }
        long pointId = Pb.Long(pt, 1) ?? -1, type = Pb.Long(pt, 2) ?? -1;
        if (pointId < 0 || type != TreasurePointType) return;    // 21(보물)만
        if (remove) return;                                       // 만료/삭제는 알림 없음
        Dictionary<int, List<object?>>? expire = null, info = null;
        // Field 11 is preferred over field 10, and the two keep cfg and end time under different
        // numbers: 3 and 13 versus 2 and 3.
        if (Pb.Obj(pt, 11) is Dictionary<int, List<object?>> sub11) { info = sub11; }
        else if (Pb.Obj(pt, 10) is Dictionary<int, List<object?>> sub10) expire = sub10;
        else return;                                             // 보물인데 해당 필드 없음 — 무시

        long cfg = info != null ? CfgVal(info, 3) : CfgVal(expire!, 2);
        long? firstEnd = info != null ? Pb.Long(info, 13) : Pb.Long(expire!, 3);   // 종료 시각
        if (_treasureExcludeCfg.Contains(cfg)) return;           // 배제 목록
        // A cfg of 0 (absent or unparseable) still raises an alert, with no detail text.
        if (cfg > 0 && cfg <= 19999) return;                     // 1~19999 cfg는 제외

        // The point id packs y*1000+x, so 123456 gives x 456 and y 123.
        int x = (int)(pointId % 1000), y = (int)(pointId / 1000);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (_treasureSeen.TryGetValue(pointId, out var seenExp) && seenExp > now) return;   // 반복 갱신 억제
        // Suppression lasts until the end time plus 10 minutes, or 6 hours 10 minutes from now
        // when the end is missing or already past; an end of 14:00 keeps the point silent until
        // 14:10.
        _treasureSeen[pointId] = (firstEnd > now ? firstEnd.Value : now + 6 * 3600_000L) + 10 * 60_000;

        string nm = TreasureName(cfg); string detail = nm.Length > 0 ? " · " + nm : (cfg > 0 ? " · #" + cfg : "");
        string end = firstEnd > now ? " · 종료 " + DateTimeOffset.FromUnixTimeMilliseconds(firstEnd.Value).ToLocalTime().ToString("HH:mm") : "";
        // Notification ids stay within 100000–149999, and an update of the same point reuses its
        // id.
        Notifier.Show(AlarmType.Treasure, 100000 + (int)(pointId % 50000), $"💎 보물 발견",
            $"좌표 ({x}, {y}){detail}{end}");
    }

    /// <summary>
    /// Takes the field as a number first, then as parsable text, and falls back to 0.
    /// </summary>
    static long CfgVal(Dictionary<int, List<object?>> f, int k) =>
        Pb.Long(f, k) ?? (long.TryParse(Pb.Text(f, k), out var v) ? v : 0L);

    // ── 행운의 선물(우리 연맹) ──
    const long LuckyMin = 20000, LuckyMax = 20999;
    static readonly HashSet<long> _luckyExclude = new() { 20013, 20044, 20045, 20046, 20047, 20048, 20049, 20050 };

    // 행운의 선물 — 송신자 약칭(params.para0의 [ABB]) 대조로 우리 연맹 전용.
    static void TrackNotice(IDictionary<string, object?> pd)
    {
        // The notice id arrives as a string; a non-numeric id drops the notice.
        var idS = Get(pd, "id") as string; if (idS == null || !long.TryParse(idS, out var noticeId)) return;
        if (noticeId < LuckyMin || noticeId > LuckyMax) return;
        if (_luckyExclude.Contains(noticeId)) return;                                          // 비해당 id 제외
        // para0 becomes empty when params or para0 is absent; an empty para0 then yields no
        // abbreviation and is dropped below.
        string para0 = Get(pd, "params") is IDictionary<string, object?> prm ? Get(prm, "para0") as string ?? "" : "";
        // The volatile field is read once, so the check and the comparison use the same value.
        var myAb = _myAbbr;                                                                     // 캡처해 둔 내 연맹 약칭
        if (string.IsNullOrEmpty(myAb))                                                     // 영웅 순위/내 프로필을 한 번 열어야 인식
        {
            Android.Util.Log.Info(TAG, "gift skip — 내 연맹 약칭 미확인(영웅 순위/내 프로필 한 번 열기). para0=" + para0);
            return;
        }
        string? send = BracketAbbr(para0);
        // The comparison is ordinal, so letter case must match exactly.
        if (send == null || !string.Equals(send, myAb, StringComparison.Ordinal)) return;      // 발신자가 우리 연맹이 아니면 버림
        // Each gift gets a fresh id from the notifier, so gifts stack instead of replacing one
        // another.
        Notifier.Show(AlarmType.Gift, Notifier.NextGiftId(), "🎁 행운의 선물", string.IsNullOrEmpty(para0) ? "연맹에 선물이 도착했습니다" : para0);
    }

    static string? BracketAbbr(string s)                                  // para0("[ABB] 닉네임" 등)에서 대괄호 약칭 추출
    {
        // "[ABC] Nick" gives "ABC"; empty brackets "[]" or a missing ']' give null.
        int a = s.IndexOf('['); if (a < 0) return null;
        int b = s.IndexOf(']', a + 1); if (b <= a + 1) return null;
        return s[(a + 1)..b];
    }

    // ── 쉴드 만료 임박 ──
    static readonly int[] _shieldThresholdsMin = { 10, 5, 1 };
    /// <summary>
    /// Holds thresholds already alerted for the current expiry; read and written only under
    /// _shieldLock.
    /// </summary>
    static readonly HashSet<int> _shieldFired = new();
    static long _shieldExpireMs;
    static readonly object _shieldLock = new();

    static void TrackShieldInfo(IDictionary<string, object?> pd)
    {
        if (Get(pd, "shieldInfo") is not IDictionary<string, object?> si) return;
        long exp = LongAt(si, "expireTime");
        // A new expiry clears the fired set so every threshold can alert again; a repeated value
        // keeps it, and a missing expireTime stores -1, which the tick ignores.
        lock (_shieldLock) { if (exp != _shieldExpireMs) { _shieldExpireMs = exp; _shieldFired.Clear(); } }   // 갱신 시 리셋
        // Integer division rounds down, so 9.9 minutes left logs as 9.
        if (exp > 0) { long minLeft = (exp - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60_000; Android.Util.Log.Info(TAG, $"shield.info — 만료까지 약 {minLeft}분"); EventFeed.Add(EventFeed.Kind.Info, $"실드 만료까지 약 {minLeft}분"); }
    }

    static System.Threading.Timer? _shieldTimer;
    public static void StartShieldWatch()
    {
        // Stopping first keeps repeated starts from leaving two timers running.
        StopShieldWatch();
        _shieldTimer = new System.Threading.Timer(_ => ShieldTick(), null, 60_000, 60_000);   // 1분마다 확인
    }
    public static void StopShieldWatch() { try { _shieldTimer?.Dispose(); } catch { } _shieldTimer = null; }

    static void ShieldTick()
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), expireMs;
            lock (_shieldLock) expireMs = _shieldExpireMs;
            // No stored expiry, or one already passed, means no shield and no alert.
            if (expireMs <= 0 || expireMs <= now) return;                                     // 무방비(쉴드 없음) = 알림 X
            long minLeft = (expireMs - now) / 60_000;
            int? firedNow = null;
            lock (_shieldLock)
            {
                // The array is in descending order, so the last match is the smallest threshold
                // reached: with 4 minutes left and nothing fired, 10 and 5 match and firedNow ends
                // as 5.
                foreach (var th in _shieldThresholdsMin)
                    if (minLeft <= th && !_shieldFired.Contains(th)) firedNow = th;
                // Marking every threshold at or above the one fired gives a single alert for that
                // tick; in the example, 10 and 5 are marked, and 1 still fires later at 0 minutes.
                if (firedNow.HasValue) foreach (var th in _shieldThresholdsMin) if (th >= firedNow.Value) _shieldFired.Add(th);   // 임계 통과 시 그 이상 임계 전부 마킹
            }
            if (firedNow is { } tm)
                Notifier.Show(AlarmType.Shield, 300_002, "🛡️ 실드 만료 임박",
                    $"약 {minLeft}분 남음 ({DateTimeOffset.FromUnixTimeMilliseconds(expireMs).ToLocalTime():HH:mm} 만료)");
        }
        catch (Exception e) { Android.Util.Log.Warn(TAG, "shieldTick: " + e.Message); }
    }

    static object? Get(IDictionary<string, object?> d, string k) => d.TryGetValue(k, out var v) ? v : null;
    static long LongAt(IDictionary<string, object?> d, string k) => d.TryGetValue(k, out var v) ? AsLong(v) : -1;
    /// <summary>
    /// Integer types are widened to long and numeric strings are parsed; anything else, including
    /// null, becomes -1, the same value used for a missing key.
    /// </summary>
    static long AsLong(object? o) => o switch { long l => l, int i => i, short sh => sh, sbyte sb => sb, byte by => by, ushort us => us, uint ui => ui, ulong ul => (long)ul, string str when long.TryParse(str, out var r) => r, _ => -1 };
}
