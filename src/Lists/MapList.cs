/*
 * Collects map objects from game packets into in-memory tables that a board UI reads through
 * Snapshot, Count and MatchesFilter. Handle is the single entry point. It first runs a throttled
 * purge, then sends each command to trackers that either decode base64 point records or walk
 * nested march data. The trackers upsert MapItem entries keyed by coordinate, usually combined
 * with the server id. Relic spots come from a bundled asset that Init loads, and each read filters
 * them against a viewport box that block packets keep updating. A shared suppression set filled by
 * Remove stops skipped items from coming back, and only relic skips are saved to preferences so
 * they survive a restart.
 */
using System.Text.Json;
using LastWar.Collector.Alarms;

namespace LastWar.Collector.Lists
{
    /// <summary>
    /// 보드(ListFab)용 맵 데이터 수집기 — 좀비 / 유령 / 미션 / 보호막 / 자원 / 관찰 / 유물.
    ///  - world.get.block        : serverPointArr[] { serverId, points[] base64 PB } 공통 컨테이너
    ///      · 17 = 미션, 29 = 유령, 6 = 보호막, 7 = 자원
    ///  - push.world.march.world.get.new / push.world.march.new : 좀비 (monsterId 1031000~1039999)
    ///  - world.get.detail.new : 관찰한 유저
    ///
    /// 앱 수명 동안 메모리에만 보존한다.
    /// </summary>
    public static class MapList
    {
        const string TAG = "LWCollector";
        /// <summary>
        /// Compared with cfg / 100 in TrackGhosts, so any cfg from 60300 to 60399 passes the prefix
        /// check; for example, 60307 / 100 = 603.
        /// </summary>
        const int GhostCfgPrefix = 603;    // cfgId 60301~60312

        /// <summary>
        /// Zombies use string keys of the form "m{monsterId}_{position}", so two monster stages on
        /// one tile are kept as separate entries.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MapItem> _zombies = new();
        /// <summary>
        /// Ghosts, missions and shields are keyed by serverId * 1000000 + position key. Equal
        /// coordinates on different servers therefore stay distinct.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, MapItem> _ghosts = new();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, MapItem> _missions = new();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, MapItem> _shields = new();
        /// <summary>
        /// Resources are keyed by the bare position key, which is unique because TrackResources
        /// keeps only tiles from the current server when that server is known.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, MapItem> _resources = new();
        /// <summary>
        /// Watched players are keyed by uid, so a newer detail packet for the same player replaces
        /// the old position and info. PurgeStale never ages these entries out.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MapItem> _watches = new();
        /// <summary>
        /// GhostDrone, GhostMedal and GhostRes are read only by GhostCat. A cfg found in none of
        /// them gets the fallback category.
        /// </summary>
        static readonly HashSet<long> GhostDrone = new() { 60303, 60306, 60308, 60311 };
        static readonly HashSet<long> GhostMedal = new() { 60304, 60305, 60307, 60312 };
        static readonly HashSet<long> GhostRes = new() { 60301, 60302, 60309, 60310 };
        /// <summary>
        /// Indexed by the resource category computed in TrackResources, where 0, 1 and 2 are the
        /// only values kept.
        /// </summary>
        static readonly string[] ResName = { "철", "식량", "금" };

        /// <summary>앱에 번들된 유물 목록(assets/relics.json → “x,y,레벨”)을 로드.</summary>
        public static void Init(Android.Content.Context ctx)
        {
            // Preferences are opened only once. Later calls skip restoring the relic skip list, so
            // entries added since then are not duplicated.
            if (_prefs == null)
            {
                _prefs = ctx.GetSharedPreferences("maplist", Android.Content.FileCreationMode.Private);
                // 개인 건너뜀 목록(“Relic:x:y”) 복원
                var rm = _prefs.GetStringSet("relic_removed", null);
                // The stored set holds bare "x:y" keys, and the "Relic:" prefix is added back so
                // the entries match the format used by IsRemoved and Remove.
                if (rm != null) lock (_removed)
                    foreach (var s in rm) _removed.Add("Relic:" + s);
            }
            // The relic list is static and is filled only once, so repeated Init calls after a
            // successful load do no more work.
            if (_relics.Count > 0) return;
            try
            {
                using var s = ctx.Assets.Open(AlarmEngine.DataAsset("relics.json"));
                using var doc = JsonDocument.Parse(s);
                // The JSON root is read as an object of groups whose values are arrays of [x, y,
                // level, ...] arrays. Group names are ignored, and entries with fewer than three
                // elements are skipped.
                foreach (var group in doc.RootElement.EnumerateObject())
                    foreach (var e in group.Value.EnumerateArray())
                        if (e.GetArrayLength() >= 3)
                            _relics.Add((e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32()));
                Android.Util.Log.Info(TAG, $"유물 좌표 {_relics.Count}개 로드");
            }
            catch (Exception ex) { Android.Util.Log.Warn(TAG, "relics load: " + ex.Message); }
        }

        /// <summary>패킷 명령별로 수집기에 분배한다 — 처리 전에 오래된 항목을 정리.</summary>
        public static void Handle(string cmd, IDictionary<string, object> pd)
        {
            try
            {
                // Called on every packet with a one-hour age limit and a cap of 3000 per table.
                // PurgeStale itself returns early unless 10 seconds have passed since its last
                // run.
                PurgeStale(3600000, 3000);
                // Commands that are not listed only trigger the purge. Any exception from a
                // tracker is logged, so one malformed packet does not stop later packets from
                // being handled.
                switch (cmd)
                {
                    case "world.get.block":
                        // All five trackers read the same serverPointArr and each decodes every
                        // point again. Each one keeps only the object type it cares about, so
                        // their order does not matter.
                        TrackMissions(pd);
                        TrackGhosts(pd);
                        TrackShields(pd);
                        TrackResources(pd);
                        TrackViewBox(pd);
                        break;
                    case "push.world.march.world.get.new":
                        TrackZombies(pd, true);
                        break;
                    case "push.world.march.new":
                        TrackZombies(pd, false);
                        break;
                    case "world.get.detail.new":
                        TrackWatch(pd);
                        break;
                }
            }
            catch (Exception ex) { Android.Util.Log.Warn(TAG, "maplist: " + ex.Message); }
        }

        // ===== 시야(viewport) 추적 =====
        // 블록 패킷이 ViewBurstGapMs 이내로 이어지면 같은 시야로 보고 박스를 넓힌다.
        // 간격이 벌어지거나 박스가 ViewMaxSpan을 넘으면 새 시야로 시작한다.
        static readonly object _vbLock = new();
        /// <summary>
        /// Inclusive tile bounds of the current viewport box. They are read by SnapshotRelics and
        /// written only under _vbLock.
        /// </summary>
        static int _vbMinX, _vbMinY, _vbMaxX, _vbMaxY;
        static bool _vbValid;
        /// <summary>
        /// Taken from Environment.TickCount64, a monotonic millisecond counter, so the burst gap is
        /// not affected by wall-clock changes, unlike the Unix times used for WhenMs.
        /// </summary>
        static long _vbLastMs;
        const long ViewBurstGapMs = 4000;
        const int ViewMaxSpan = 60;

        /// <summary>
        /// Builds the bounding box of every decodable point key in one block packet, then either
        /// merges it into the current viewport or starts a new one.
        /// </summary>
        static void TrackViewBox(IDictionary<string, object> pd)
        {
            if (!(Get(pd, "serverPointArr") is List<object> groups)) return;
            int mnX = int.MaxValue, mnY = int.MaxValue, mxX = int.MinValue, mxY = int.MinValue;
            bool any = false;
            foreach (var g in groups)
            {
                if (!(g is IDictionary<string, object> grp)) continue;
                if (!(Get(grp, "points") is List<object> pts)) continue;
                foreach (var p in pts)
                {
                    if (!(p is string b64)) continue;
                    byte[] pb;
                    try { pb = Convert.FromBase64String(b64); } catch { continue; }
                    // A missing or negative key is treated as -1 and skipped, so bad points never
                    // widen the box.
                    long key = Pb.Long(Pb.Parse(pb), 1) ?? -1;
                    if (key < 0) continue;
                    // Position keys pack y * 1000 + x. For example, 123456 gives x = 456 and y =
                    // 123.
                    int x = (int)(key % 1000), y = (int)(key / 1000);
                    if (x < mnX) mnX = x; if (x > mxX) mxX = x;
                    if (y < mnY) mnY = y; if (y > mxY) mxY = y;
                    any = true;
                }
            }
            // A packet with no usable points leaves the box and its timestamp untouched, so it
            // neither extends nor renews the burst.
            if (!any) return;
            lock (_vbLock)
            {
                long now = Environment.TickCount64;
                // Example: the box is x 100..120 and the next packet, 2 s later, covers 130..140.
                // The merged span is 40, which is within 60, so the box becomes 100..140. A packet
                // covering 170 would make the span 70, so the box restarts at that packet's own
                // bounds.
                bool fresh = !_vbValid || now - _vbLastMs > ViewBurstGapMs;
                if (!fresh)
                {
                    int nmnx = Math.Min(_vbMinX, mnX), nmny = Math.Min(_vbMinY, mnY);
                    int nmxx = Math.Max(_vbMaxX, mxX), nmxy = Math.Max(_vbMaxY, mxY);
                    if (nmxx - nmnx > ViewMaxSpan || nmxy - nmny > ViewMaxSpan) fresh = true;
                    else { _vbMinX = nmnx; _vbMinY = nmny; _vbMaxX = nmxx; _vbMaxY = nmxy; }
                }
                if (fresh) { _vbMinX = mnX; _vbMinY = mnY; _vbMaxX = mxX; _vbMaxY = mxY; }
                _vbValid = true; _vbLastMs = now;
            }
        }

        /// <summary>종류별 사용자 소분류(예: "50"=레벨) 매칭 — 빈 목록은 전부 통과.</summary>
        public static bool MatchesFilter(MapItem it, System.Collections.Generic.ICollection<string> subs)
        {
            // Returns true for an empty filter, and also for Watch and Relic items, which no case
            // handles.
            if (subs.Count == 0) return true;
            switch (it.Kind)
            {
                case MapKind.Zombie: case MapKind.Mission: case MapKind.Resource:
                    // Levels are compared as decimal strings. A zombie with Level 50 matches only
                    // the exact entry "50".
                    return subs.Contains(it.Level.ToString());
                case MapKind.Ghost:
                    // Substring match against the category name that GhostCat put in Info.
                    foreach (var s in subs) if (it.Info.Contains(s)) return true;   // Info=분류명(드론부품 등)
                    return false;
                case MapKind.Shield:
                    // "mine" = 내 연맹 약칭 태그와 매칭, "a:약칭" = 해당 연맹
                    foreach (var s in subs)
                    {
                        // Shield Info starts with "[abbr]" only when TrackShields found an
                        // alliance abbreviation, so shields without one match no entry here.
                        // Entries other than "mine" and "a:..." are ignored.
                        if (s == "mine")
                        {
                            var mt = AlarmEngine.MyAbbr;
                            if (!string.IsNullOrEmpty(mt) && it.Info.StartsWith("[" + mt + "]")) return true;
                        }
                        else if (s.StartsWith("a:"))
                        {
                            var ab = s.Substring(2);
                            if (it.Info.StartsWith("[" + ab + "]")) return true;
                        }
                    }
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a new list of the chosen table's items ordered newest first by WhenMs. Relics
        /// are built on demand instead, and any unlisted kind falls back to missions.
        /// </summary>
        public static System.Collections.Generic.List<MapItem> Snapshot(MapKind kind)
        {
            if (kind == MapKind.Relic) return SnapshotRelics();
            System.Collections.Generic.ICollection<MapItem> col = kind switch
            {
                MapKind.Zombie => _zombies.Values,
                MapKind.Ghost => _ghosts.Values,
                MapKind.Mission => _missions.Values,
                MapKind.Shield => _shields.Values,
                MapKind.Resource => _resources.Values,
                MapKind.Watch => _watches.Values,
                _ => _missions.Values
            };
            return col.OrderByDescending(i => i.WhenMs).ToList();
        }

        /// <summary>
        /// Relics are shown only inside the current viewport box widened by 2 tiles on each side.
        /// With no box yet, the list is empty.
        /// </summary>
        static System.Collections.Generic.List<MapItem> SnapshotRelics()
        {
            (int, int, int, int)? vb;
            // The four bounds are copied under the lock so a concurrent TrackViewBox cannot
            // produce a mixed box.
            lock (_vbLock) { vb = _vbValid ? (_vbMinX, _vbMinY, _vbMaxX, _vbMaxY) : null; }
            var list = new System.Collections.Generic.List<MapItem>();
            if (vb is { } box)
            {
                long now = Now();
                // Every visible relic gets the current time as WhenMs, so relic items carry no
                // real detection time.
                foreach (var (x, y, lv) in _relics)
                {
                    if (x < box.Item1 - 2 || x > box.Item3 + 2 || y < box.Item2 - 2 || y > box.Item4 + 2) continue;
                    var key = $"{x}:{y}";
                    if (IsRemoved(MapKind.Relic, key)) continue;
                    list.Add(new MapItem { Kind = MapKind.Relic, X = x, Y = y, Level = lv, WhenMs = now, Key = key });
                }
            }
            // Sorted by level instead of time because all relic timestamps are equal.
            return list.OrderBy(i => i.Level).ToList();   // 레벨 오름차순
        }

        /// <summary>
        /// The relic count builds the full filtered relic list each time, so it always matches what
        /// Snapshot would return at that moment.
        /// </summary>
        public static int Count(MapKind kind) => kind switch
        {
            MapKind.Zombie => _zombies.Count, MapKind.Ghost => _ghosts.Count,
            MapKind.Mission => _missions.Count, MapKind.Shield => _shields.Count,
            MapKind.Resource => _resources.Count, MapKind.Watch => _watches.Count,
            MapKind.Relic => SnapshotRelics().Count, _ => 0
        };

        /// <summary>
        /// Suppression entries use the form "{Kind}:{Key}", for example "Mission:12123456". The
        /// lock is needed because _removed is a plain HashSet shared across threads, unlike the
        /// concurrent tables.
        /// </summary>
        static bool IsRemoved(MapKind k, string key) { lock (_removed) return _removed.Contains(k + ":" + key); }

        /// <summary>
        /// 항목 건너뜀 — 목록에서 빼고 _removed 에 넣어 재감지를 막는다.
        /// 유물만 환경설정에 저장해 앱을 껐다 켜도 유지한다.
        /// </summary>
        public static void Remove(MapItem it)
        {
            // Added before the table removal so a tracker running at the same time will see the
            // skip and not re-add the item.
            lock (_removed) _removed.Add(it.Kind + ":" + it.Key);
            if (it.Kind == MapKind.Relic && _prefs != null)   // 유물은 앱을 껐다 켜도 유지
            {
                var stored = _prefs.GetStringSet("relic_removed", null);
                // A new set is built from the stored one so the stored set itself is not changed
                // in place before saving. Only the bare Key, "x:y", is written, and Init adds the
                // prefix back.
                var s = stored != null ? new System.Collections.Generic.HashSet<string>(stored) : new System.Collections.Generic.HashSet<string>();
                s.Add(it.Key);
                _prefs.Edit().PutStringSet("relic_removed", s).Apply();
            }
            switch (it.Kind)
            {
                case MapKind.Zombie: _zombies.TryRemove(it.Key, out _); break;
                case MapKind.Watch: _watches.TryRemove(it.Key, out _); break;
                // Numeric tables are keyed by long while MapItem.Key is a string, so the key is
                // parsed back. A key that does not parse removes nothing, but the suppression
                // entry still applies.
                case MapKind.Resource: if (long.TryParse(it.Key, out var kk)) _resources.TryRemove(kk, out _); break;
                case MapKind.Ghost: if (long.TryParse(it.Key, out var gk)) _ghosts.TryRemove(gk, out _); break;
                case MapKind.Mission: if (long.TryParse(it.Key, out var mk)) _missions.TryRemove(mk, out _); break;
                case MapKind.Shield: if (long.TryParse(it.Key, out var sk)) _shields.TryRemove(sk, out _); break;
            }
        }
        /// <summary>
        /// Clearing a live table leaves its suppression entries in place, so items skipped earlier
        /// stay hidden when packets bring them back.
        /// </summary>
        public static void ClearKind(MapKind kind)
        {
            switch (kind)
            {
                case MapKind.Zombie: _zombies.Clear(); break;
                case MapKind.Ghost: _ghosts.Clear(); break;
                case MapKind.Mission: _missions.Clear(); break;
                case MapKind.Shield: _shields.Clear(); break;
                case MapKind.Resource: _resources.Clear(); break;
                case MapKind.Watch: _watches.Clear(); break;
                // The relic list itself is never cleared. Instead, all relic skips are dropped
                // from memory and preferences, so every relic in view shows again.
                case MapKind.Relic:
                    lock (_removed) _removed.RemoveWhere(k => k.StartsWith("Relic:"));   // 건너뜀 해제 → 다시 잡히기 시작
                    _prefs?.Edit().Remove("relic_removed").Apply();
                    break;
            }
        }

        // ===== 유틸 =====

        static readonly System.Collections.Generic.HashSet<string> _removed = new();   // 건너뜀한 항목 억제

        /// <summary>
        /// Unix time in UTC milliseconds. WhenMs, the purge cut-off and _lastPurgeMs all use this
        /// clock.
        /// </summary>
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // ===== 자동 만료(맵 초기화) =====
        static long _lastPurgeMs;

        /// <summary>
        /// maxAgeMs보다 오래된 항목(미션/유령/보호막/자원/좀비)을 지우고,
        /// 종류별로 hardCap 개를 넘으면 오래된 것부터 지운다 — 10초에 한 번만.
        /// </summary>
        public static void PurgeStale(long maxAgeMs, int hardCap)
        {
            long now = Now();
            // Limits purging to once per 10 seconds. Watches are not included in the purge.
            if (now - _lastPurgeMs < 10000) return;
            _lastPurgeMs = now;
            long cut = now - maxAgeMs;
            PurgeMap(_missions, cut, hardCap);
            PurgeMap(_ghosts, cut, hardCap);
            PurgeMap(_shields, cut, hardCap);
            PurgeMap(_resources, cut, hardCap);
            PurgeMap(_zombies, cut, hardCap);
        }

        /// <summary>
        /// First drops entries whose WhenMs is older than cut, then removes the oldest entries
        /// until the count fits hardCap. For example, 3005 entries with a cap of 3000 lose the 5
        /// with the smallest WhenMs.
        /// </summary>
        static void PurgeMap<K>(System.Collections.Concurrent.ConcurrentDictionary<K, MapItem> map, long cut, int hardCap)
        {
            foreach (var kv in map) if (kv.Value.WhenMs < cut) map.TryRemove(kv.Key, out _);
            int over = map.Count - hardCap;
            if (over > 0)
                foreach (var old in map.OrderBy(e => e.Value.WhenMs).Take(over).ToList()) map.TryRemove(old.Key, out _);
        }

        static void TrackMissions(IDictionary<string, object> pd)
        {
            if (!(Get(pd, "serverPointArr") is List<object> groups)) return;
            long now = Now();
            foreach (var g in groups)
            {
                if (!(g is IDictionary<string, object> grp)) continue;
                // A missing serverId gives server 0, so those entries are keyed by the bare
                // position key.
                var sid = Get(grp, "serverId"); int srv = sid != null ? (int)AsLong(sid) : 0;
                if (!(Get(grp, "points") is List<object> pts)) continue;
                foreach (var p in pts)
                {
                    if (!(p is string b64)) continue;
                    byte[] pb;
                    try { pb = Convert.FromBase64String(b64); } catch { continue; }
                    var m = Pb.Parse(pb);
                    var key = Pb.Long(m, 1);
                    if (key == null) continue;
                    var kind = Pb.Long(m, 2);
                    if (kind != 17) continue;                          // 미션 개체 type = 17
                    if (!(Pb.Obj(m, 10) is Dictionary<int, List<object>> data)) continue;
                    var cfg = Pb.Long(data, 2);
                    var s = (cfg ?? -1).ToString();
                    // The cfg must be at least six digits and start with "60000", and its sixth
                    // digit becomes the level. For example, 6000031 gives "6000031", so s[5] is
                    // '3' and the level is 3. A digit of 0 is rejected below.
                    if (string.IsNullOrEmpty(s) || s.Length < 6 || !s.StartsWith("60000")) continue;
                    int lv = s[5] - '0';
                    if (lv == 0) continue;
                    // Taken as read from field 3 of the object data. It may be null, and it is
                    // passed to EndMs unconverted.
                    var end = Pb.Long(data, 3);
                    // Example: server 12 with position key 123456 gives 12123456.
                    var mapKey = (long)srv * 1000000 + key.Value;   // 서버별로 따로 본다 — 다른 서버 동숫자가 한 항목으로 묶이는 버그 방지
                    if (IsRemoved(MapKind.Mission, mapKey.ToString())) continue;
                    // Re-sending the same mission overwrites the entry and refreshes WhenMs, which
                    // keeps it from expiring while it stays in view.
                    _missions[mapKey] = new MapItem
                    {
                        Kind = MapKind.Mission, Server = srv,
                        X = (int)(key.Value % 1000), Y = (int)(key.Value / 1000),
                        Level = lv, EndMs = end,
                        WhenMs = now, Key = mapKey.ToString()
                    };
                }
            }
        }

        static void TrackGhosts(IDictionary<string, object> pd)
        {
            if (!(Get(pd, "serverPointArr") is List<object> groups)) return;
            long now = Now();
            foreach (var g in groups)
            {
                if (!(g is IDictionary<string, object> grp)) continue;
                var sid = Get(grp, "serverId"); int srv = sid != null ? (int)AsLong(sid) : 0;
                if (!(Get(grp, "points") is List<object> pts)) continue;
                foreach (var p in pts)
                {
                    if (!(p is string b64)) continue;
                    byte[] pb;
                    try { pb = Convert.FromBase64String(b64); } catch { continue; }
                    var m = Pb.Parse(pb);
                    var key = Pb.Long(m, 1);
                    if (key == null) continue;
                    var kind = Pb.Long(m, 2);
                    if (kind != 29) continue;                          // 유령 개체 type = 29
                    // The object data is read from field 10, or from field 14 when field 10 is
                    // absent or not a message.
                    var data = Pb.Obj(m, 10) as Dictionary<int, List<object>> ?? Pb.Obj(m, 14) as Dictionary<int, List<object>>;
                    if (!(data is Dictionary<int, List<object>> d)) continue;
                    var cfg = Pb.Long(d, 2);            // 2=구분번호, 3=만료
                    // Negative cfgs are rejected before dividing, because integer division would
                    // otherwise map values such as -60300 to -603.
                    if (cfg == null || cfg < 0 || cfg / 100 != GhostCfgPrefix) continue;
                    var mapKey = (long)srv * 1000000 + key.Value; if (IsRemoved(MapKind.Ghost, mapKey.ToString())) continue;
                    _ghosts[mapKey] = new MapItem
                    {
                        Kind = MapKind.Ghost, Server = srv,
                        X = (int)(key.Value % 1000), Y = (int)(key.Value / 1000),
                        Info = GhostCat(cfg.Value), EndMs = Pb.Long(d, 3),    // Info=분류명(드론부품 등)
                        WhenMs = now, Key = mapKey.ToString()
                    };
                }
            }
        }

        /// <summary>
        /// Checks the three ghost sets in order and falls back to "기타" for cfgs that share the 603
        /// prefix but appear in none of them.
        /// </summary>
        static string GhostCat(long cfg) => GhostDrone.Contains(cfg) ? "드론부품" : (GhostMedal.Contains(cfg) ? "스킬훈장" : (GhostRes.Contains(cfg) ? "자원" : "기타"));

        static void TrackShields(IDictionary<string, object> pd)
        {
            if (!(Get(pd, "serverPointArr") is List<object> groups)) return;
            long now = Now();
            // Shield expiry is compared in Unix seconds, while WhenMs stays in milliseconds.
            long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var g in groups)
            {
                if (!(g is IDictionary<string, object> grp)) continue;
                var sid = Get(grp, "serverId");
                int srv = sid != null ? (int)AsLong(sid) : 0;
                if (!(Get(grp, "points") is List<object> pts)) continue;
                foreach (var p in pts)
                {
                    if (!(p is string b64)) continue;
                    byte[] pb;
                    try { pb = Convert.FromBase64String(b64); } catch { continue; }
                    var m = Pb.Parse(pb);
                    var key = Pb.Long(m, 1) ?? -1;
                    if (key < 0) continue;
                    if (Pb.Long(m, 2) != 6) continue;                    // 보호막 type = 6
                    if (!(Pb.Obj(m, 3) is Dictionary<int, List<object>> data)) continue;
                    var expire = Pb.Long(data, 11) ?? -1;                // 14=이름, 15=연맹 약칭, 11=만료시각(초)
                    var mapKey = (long)srv * 1000000 + key;
                    // An expired or missing expiry removes any entry already stored for that tile
                    // before the suppression check, so stale shields vanish even if they were
                    // skipped.
                    if (expire <= 0 || expire <= nowSec) { _shields.TryRemove(mapKey, out _); continue; }   // 만료된 보호막은 제거
                    var ks = mapKey.ToString();
                    if (IsRemoved(MapKind.Shield, ks)) continue;
                    var name = Pb.Text(data, 14);
                    var owner = Pb.Text(data, 15);
                    // Produces "[abbr]name" when an abbreviation is present. MatchesFilter relies
                    // on this prefix.
                    var tag = owner.Length > 0 ? "[" + owner + "]" + name : name;
                    _shields[mapKey] = new MapItem
                    {
                        Kind = MapKind.Shield, Server = srv,
                        X = (int)(key % 1000), Y = (int)(key / 1000),
                        Info = tag, EndMs = expire * 1000,
                        WhenMs = now, Key = ks
                    };
                }
            }
        }

        static void TrackResources(IDictionary<string, object> pd)
        {
            if (!(Get(pd, "serverPointArr") is List<object> groups)) return;
            int mine = AlarmEngine.MyServer;
            long now = Now();
            foreach (var g in groups)
            {
                if (!(g is IDictionary<string, object> grp)) continue;
                var sid = Get(grp, "serverId"); int srv = sid != null ? (int)AsLong(sid) : 0;
                // Tiles are skipped only when both our server and the packet's server are known
                // and they differ. If either is 0, everything is kept.
                if (mine > 0 && srv > 0 && srv != mine) continue;   // 현재 서버만 — 다른 서버 타일 무시
                if (!(Get(grp, "points") is List<object> pts)) continue;
                foreach (var p in pts)
                {
                    if (!(p is string b64)) continue;
                    byte[] pb;
                    try { pb = Convert.FromBase64String(b64); } catch { continue; }
                    var m = Pb.Parse(pb);
                    var key = Pb.Long(m, 1) ?? -1;
                    if (key < 0) continue;
                    if (Pb.Long(m, 2) != 7) continue;                     // 자원 개체 type = 7
                    if (!(Pb.Obj(m, 6) is Dictionary<int, List<object>> data)) continue;
                    var lvKey = Pb.Long(data, 1) ?? -1;
                    if (lvKey < 0) continue;
                    // Example: lvKey 210 gives category 2 and level 10.
                    int cat = (int)(lvKey / 100), lv = (int)(lvKey % 100);
                    // 종류 0~2(철/식량/금), 레벨 8~12만
                    if (cat > 2 || lv < 8 || lv > 12) continue;
                    // 점유·채집 중이면 빈 자원이 아니므로 목록에서 뺀다
                    if (Pb.Text(data, 8).Length > 0 || ((Pb.Long(data, 8) ?? 0) > 0) || Pb.Obj(data, 3) != null || Pb.Text(data, 10).Length > 0) { _resources.TryRemove(key, out _); continue; }
                    // A tile that is later seen occupied is removed by the check above, and a free
                    // one is upserted again with a new WhenMs.
                    var ks = key.ToString();
                    if (IsRemoved(MapKind.Resource, ks)) continue;
                    _resources[key] = new MapItem
                    {
                        Kind = MapKind.Resource, Server = srv,
                        X = (int)(key % 1000), Y = (int)(key / 1000),
                        Level = lv, Info = cat is >= 0 and < 3 ? ResName[cat] : "자원",
                        WhenMs = now, Key = ks
                    };
                }
            }
        }

        /// <summary>
        /// 관찰한 유저(detail.new): uid → 연맹태그·닉네임·좌표·전투력.
        /// </summary>
        static void TrackWatch(IDictionary<string, object> pd)
        {
            // Missing or non-string fields fall back to empty strings, and a record without a uid
            // is ignored.
            string uid = Get(pd, "uid") as string ?? "";
            if (uid.Length == 0) return;
            string name = Get(pd, "name") as string ?? "";
            string abbr = Get(pd, "afn") as string ?? "";
            // AsLong returns -1 for a missing value, so a packet without pointId is dropped here.
            long pt = AsLong(Get(pd, "pointId"));
            if (pt <= 0) return;   // 좌표(pointId)가 없으면 (0,0)에 잘못 찍히므로 건너뜀
            long pw = AsLong(Get(pd, "power"));   // 전투력 없으면 표시 생략
            if (IsRemoved(MapKind.Watch, uid)) return;
            _watches[uid] = new MapItem
            {
                Kind = MapKind.Watch,
                X = (int)(pt % 1000), Y = (int)(pt / 1000),
                Info = (abbr.Length > 0 ? "[" + abbr + "]" : "") + name + (pw > 0 ? $" · {pw:N0}" : ""),
                WhenMs = Now(), Key = uid
            };
        }

        /// <summary>
        /// 좀비(몹) = push.world.march 패킷의 monsterId 1031000~1039999 개체.
        /// - 좌표: targetPos(y*1000+x), 없으면 startPos.
        /// - Level = (monsterId - 1031000) * 5.
        /// - 키 = "m{monsterId}_{좌표}" 단위로 덮어쓴다.
        /// - mapLoad(push.world.march.world.get.new) → 받은 범위 안에서 사라진 좀비 정리.
        /// </summary>
        static void TrackZombies(IDictionary<string, object> pd, bool mapLoad)
        {
            // 중첩 어디에 있든 monsterId 개체를 serverId와 함께 재귀로 모은다
            var found = new System.Collections.Generic.List<(int Srv, IDictionary<string, object> M)>();
            // Starts with server 0. CollectMarch replaces it with any positive serverId or server
            // found on the way down.
            CollectMarch(pd, 0, found);
            long now = Now();
            int mine = AlarmEngine.MyServer;
            // With seen and the box below, records which tiles and area the load packet covered,
            // so missing zombies can be removed afterwards.
            var seen = new HashSet<long>();   // 로드 패킷에 포함된 좌표(정리용)
            int mnX = int.MaxValue, mnY = int.MaxValue, mxX = int.MinValue, mxY = int.MinValue;
            bool anyPt = false;
            foreach (var (srv, m) in found)
            {
                var cfg = AsLong(Get(m, "monsterId"));
                var tp = Get(m, "targetPos");
                long target = tp != null ? AsLong(tp) : -1;                       // 도착지
                // A missing or non-positive targetPos falls back to startPos. If neither is
                // positive, the march is ignored.
                if (target <= 0) { var sp = Get(m, "startPos"); if (sp != null) target = AsLong(sp); }
                if (target <= 0) continue;
                // 다른 서버의 좀비 패킷 무시 — serverId가 0(해석 실패)이면 필터 생략
                if (mine > 0 && srv > 0 && srv != mine) continue;
                // The box and seen set include every march that passes the server filter, not just
                // monsters, so any march on a tile marks that tile as covered.
                if (mapLoad) { int lx = (int)(target % 1000), ly = (int)(target / 1000);
                    if (lx < mnX) mnX = lx; if (lx > mxX) mxX = lx;
                    if (ly < mnY) mnY = ly; if (ly > mxY) mxY = ly;
                    anyPt = true; }
                if (mapLoad) seen.Add(target);
                // Example: monsterId 1031010 passes and gets Level (1031010 - 1031000) * 5 = 50.
                if (!(cfg >= 1031000 && cfg <= 1039999)) continue;        // 몹 단계 1031~1039
                var zombieKey = $"m{cfg}_{target}";
                if (IsRemoved(MapKind.Zombie, zombieKey)) continue;
                // 보호 중이면 맵에 잡지 않고 기존도 뺀다
                if (Get(m, "isProtected") is true) { _zombies.TryRemove(zombieKey, out _); continue; }
                var owner = Get(m, "ownerName") as string ?? "";
                var alAbbr = Get(m, "allianceAbbr") as string ?? "";
                // Info always starts with "공격가능", followed by "[abbr]owner" or just the owner when
                // those fields are present.
                var tag = "공격가능" + (alAbbr.Length > 0 ? " · [" + alAbbr + "]" + owner : (owner.Length > 0 ? " · " + owner : ""));
                _zombies[zombieKey] = new MapItem
                {
                    Kind = MapKind.Zombie, Server = srv,
                    X = (int)(target % 1000), Y = (int)(target / 1000),
                    Level = (int)((cfg - 1031000) * 5),
                    Info = tag, WhenMs = now, Key = zombieKey
                };
            }
            // 로드 패킷 = 받은 범위 안에서 사라진 좀비(처치·보호) 정리
            if (mapLoad && anyPt)
                foreach (var (k, item) in _zombies.ToArray())
                {
                    if (item.X >= mnX && item.X <= mxX && item.Y >= mnY && item.Y <= mxY && !seen.Contains((long)item.Y * 1000 + item.X))
                        _zombies.TryRemove(k, out _);
                }
        }

        // 중첩 어디든 serverId(없으면 server)를 따라가며 monsterId 개체를 모은다
        static void CollectMarch(object o, int srv, List<(int, IDictionary<string, object>)> outp)
        {
            // serverId takes priority over server, and a value of 0 or less keeps the inherited
            // server. The chosen server then applies to this dictionary and everything nested
            // below it.
            if (o is IDictionary<string, object> d)
            {
                var sidv = Get(d, "serverId");
                if (sidv != null) { int sv = (int)AsLong(sidv); if (sv > 0) srv = sv; }
                else { var srvv = Get(d, "server"); if (srvv != null) { int sv = (int)AsLong(srvv); if (sv > 0) srv = sv; } }
                // A monster dictionary is still searched recursively, so monster objects nested
                // inside it are collected too.
                if (d.ContainsKey("monsterId")) outp.Add((srv, d));
                foreach (var v in d.Values) CollectMarch(v, srv, outp);
            }
            else if (o is List<object> li) foreach (var v in li) CollectMarch(v, srv, outp);
        }

        /// <summary>
        /// Returns null for a missing key, which the callers treat as absent.
        /// </summary>
        static object Get(IDictionary<string, object> d, string k) => d.TryGetValue(k, out var v) ? v : null;
        /// <summary>
        /// Accepts the integer types and numeric strings that the decoded dictionaries may contain.
        /// Anything else, including null, gives -1, which callers treat as missing.
        /// </summary>
        static long AsLong(object o) => o switch { long l => l, int i => i, short s => s, sbyte s => s, byte b => b, ushort u => u, uint u => u, ulong u => (long)u, string str when long.TryParse(str, out var x) => x, _ => -1 };

        // ==== 유물 ====
        static readonly System.Collections.Generic.List<(int x, int y, int lv)> _relics = new();
        /// <summary>
        /// Stays null until Init runs. Remove and ClearKind then skip the saving step and change
        /// only the in-memory state.
        /// </summary>
        static Android.Content.ISharedPreferences _prefs;
    }
}
