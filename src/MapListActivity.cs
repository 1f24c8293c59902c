/*
 * Builds a list screen for saved map items entirely in code: a title row with a clear button, a
 * row of kind chips, a row of sub-filter chips whose options depend on the chosen kind, a count
 * line and a scrolling list of item rows. The selected kind (_kind) and the sub-filter key set
 * (_subs) are the shared state. Every change to either repaints the chips and calls Refresh, which
 * re-reads MapList.Snapshot for that kind, filters it through MapList.MatchesFilter and recreates
 * the rows. Sub-filter choices are saved per kind through AlarmPrefs and reloaded when the kind
 * changes. While resumed, a main-looper Handler refreshes every 5 seconds so the remaining-time
 * text stays current, and each row has its own gesture detector for copy, delete and swipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using LastWar.Collector.Alarms;
using LastWar.Collector.Lists;

namespace LastWar.Collector;

/// <summary>
/// 맵 항목 목록 — 좌표/시간/레벨/서버. 종류 칩으로 필터링, 항목 클릭=복사, 좌스와이프=삭제 버튼, 길게 누르기=삭제.
/// 이전 위젯보다 조금 더 세련된 톤(군청 그라디언트 + 라운드 + 살짝 떠 있는 그림자).
/// </summary>
[Android.App.Activity(Label = "위치 목록")]
public sealed class MapListActivity : Android.App.Activity
{
    // 팔레트 (위젯과 같은 계열 + 타입별 파스텔 액센트 살림)
    static readonly Color Bg0 = Color.Argb(255, 10, 14, 26);
    static readonly Color Bg1 = Color.Argb(255, 14, 20, 40);
    static readonly Color Surface = Color.Argb(255, 22, 31, 52);
    static readonly Color Surface2 = Color.Argb(255, 27, 39, 64);
    static readonly Color SurfaceHi = Color.Argb(255, 34, 48, 78);
    static readonly Color Accent = Color.Argb(255, 78, 141, 255);      // 진파랑
    static readonly Color AccentD = Color.Argb(255, 47, 107, 255);     // 진파랑 그라
    static readonly Color Accent2 = Color.Argb(255, 122, 169, 255);    // 좌표 강조(연파랑)
    static readonly Color Violet = Color.Argb(255, 155, 107, 255);     // 레벨/뱃지
    static readonly Color VioletD = Color.Argb(255, 107, 75, 255);
    static readonly Color TextPri = Color.Argb(255, 233, 236, 242);
    static readonly Color TextSec = Color.Argb(255, 152, 162, 182);
    static readonly Color TextDim = Color.Argb(255, 107, 117, 144);
    static readonly Color Red = Color.Argb(255, 236, 92, 92);
    static readonly Color Line = Color.Argb(255, 44, 54, 82);

    /// <summary>
    /// Kind shown on first open. The chip click handler overwrites it, and every filter, label and
    /// clear action reads it.
    /// </summary>
    MapKind _kind = MapKind.Zombie;
    LinearLayout _listBox = null!;
    LinearLayout _subRow = null!;
    HorizontalScrollView _subScroll = null!;
    readonly HashSet<string> _subs = new();            // 선택된 부 필터(비면 전체)
    /// <summary>
    /// Kept so that every kind chip can be repainted when the selection moves to another one.
    /// </summary>
    readonly List<(TextView v, MapKind kind)> _chips = new();
    /// <summary>
    /// Rebuilt by BuildSubChips on each kind change. The entry with an empty key is the "all" chip.
    /// </summary>
    readonly List<(TextView v, string key)> _subChips = new();
    TextView _empty = null!;
    Handler? _timer;
    /// <summary>
    /// Rows are recreated on every Refresh, so Row derives the delete button's visibility from this
    /// key instead of keeping it in a view.
    /// </summary>
    string? _revealed;   // 스와이프로 삭제 버튼을 연 행(Kind:Key) — 주기 갱신 후에도 유지

    /// <summary>
    /// Converts dp to pixels by multiplying by screen density and truncating, e.g. Dp(16) at
    /// density 2.75 gives 44.
    /// </summary>
    int Dp(int v) => (int)(v * Resources!.DisplayMetrics!.Density);

    /// <summary>
    /// Order of the kind chips in the top row.
    /// </summary>
    static readonly MapKind[] Kinds =
        { MapKind.Zombie, MapKind.Ghost, MapKind.Mission, MapKind.Shield, MapKind.Resource, MapKind.Watch, MapKind.Relic };

    protected override void OnCreate(Bundle? b)
    {
        base.OnCreate(b);
        ActionBar?.Hide();
        // Prefs, localisation and the item store are initialised before any view is built, because
        // labels come from Loc.T and the chip and list code reads MapList and AlarmPrefs.
        LastWar.Collector.Alarms.AlarmPrefs.Init(this);
        Loc.Sync();
        MapList.Init(this);

        var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        root.Background = Grad(Bg1, Bg0, 0, dir: 0);   // 위→아래 군청 그라
        root.SetClipToPadding(false);
        root.SetPadding(Dp(16), Dp(20), Dp(16), Dp(12));

        // 제목 행
        var head = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        head.SetGravity(GravityFlags.CenterVertical);
        var title = new TextView(this) { Text = Loc.T("mlTitle"), TextSize = 20 };
        title.SetTextColor(TextPri);
        title.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
        head.AddView(title, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
        var clear = new TextView(this) { Text = Loc.T("mlClear"), TextSize = 13 };
        clear.SetTextColor(Red);
        clear.SetPadding(Dp(12), Dp(7), Dp(12), Dp(7));
        clear.Background = Round(Surface, 16, Line);
        clear.Click += (_, _) => ConfirmClear();
        head.AddView(clear);
        root.AddView(head);

        var hint = new TextView(this) { Text = Loc.T("mlHint"), TextSize = 12 };
        hint.SetTextColor(TextDim);
        hint.SetPadding(0, Dp(2), 0, Dp(10));
        root.AddView(hint);

        // 종류 칩 줄
        var chipRow = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        foreach (var k in Kinds) chipRow.AddView(Chip(k));
        var chipScroll = new HorizontalScrollView(this) { HorizontalScrollBarEnabled = false };
        chipScroll.AddView(chipRow);
        root.AddView(chipScroll);

        // 부 필터 (종류별: 좀비=레벨, 유령=드론/훈장/자원, 미션=단계). 종류 바꾸면 갱신.
        _subRow = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        _subScroll = new HorizontalScrollView(this) { HorizontalScrollBarEnabled = false };
        _subScroll.AddView(_subRow);
        root.AddView(_subScroll, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(6) });

        _empty = new TextView(this) { TextSize = 13 };
        _empty.SetTextColor(TextSec);
        _empty.SetPadding(Dp(2), Dp(10), 0, Dp(6));
        root.AddView(_empty);

        var scroll = new ScrollView(this);
        _listBox = new LinearLayout(this) { Orientation = Orientation.Vertical };
        scroll.AddView(_listBox);
        // Height 0 with weight 1 lets the list take all space left below the fixed header rows and
        // scroll inside it.
        root.AddView(scroll, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));

        SetContentView(root);
        // Saved filters are loaded before the sub chips are built, so the chips paint with the
        // restored selection. Refresh runs last because it filters with _subs.
        LoadPersistedSubs(_kind);
        BuildSubChips();
        Refresh();
    }

    // ─── 그라디언트/라운드 드로어블 헬퍼 (xml shape 대신 코드로 — 더 유연) ───
    GradientDrawable Round(Color c, int radius, Color? stroke = null)
    {
        var d = new GradientDrawable();
        d.SetColor(c);
        d.SetCornerRadius(Dp(radius));
        if (stroke != null) d.SetStroke(Dp(1), stroke.Value);
        return d;
    }

    // dir: 0=TopBottom(세로), 1=TlBr(대각), 2=LeftRight(가로)
    GradientDrawable Grad(Color a, Color b, int radius, int dir, Color? stroke = null)
    {
        // Any dir other than 1 or 2 falls back to top-to-bottom.
        var orient = dir switch { 1 => GradientDrawable.Orientation.TlBr, 2 => GradientDrawable.Orientation.LeftRight, _ => GradientDrawable.Orientation.TopBottom };
        var d = new GradientDrawable(orient, new[] { a.ToArgb(), b.ToArgb() });
        d.SetCornerRadius(Dp(radius));
        if (stroke != null) d.SetStroke(Dp(1), stroke.Value);
        return d;
    }

    /// <summary>
    /// The default 7dp left margin spaces badges from the view before them in the row header.
    /// </summary>
    TextView Badge(string text, Color txt, Color bg, Color? stroke = null, bool bold = true)
    {
        var t = new TextView(this) { Text = text, TextSize = 11 };
        t.SetTextColor(txt);
        if (bold) t.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
        t.SetPadding(Dp(7), Dp(2), Dp(7), Dp(2));
        t.Background = Round(bg, 8, stroke);
        t.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { LeftMargin = Dp(7) };
        return t;
    }

    TextView Chip(MapKind kind)
    {
        var t = new TextView(this) { Text = KindChipLabel(kind), TextSize = 14 };
        t.SetPadding(Dp(16), Dp(8), Dp(16), Dp(8));
        t.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { RightMargin = Dp(8), TopMargin = Dp(4), BottomMargin = Dp(4) };
        _chips.Add((t, kind));
        PaintChip(t, kind);
        t.Click += (_, _) =>
        {
            _kind = kind;
            // The set is cleared before loading the new kind's saved keys, so one kind's filters
            // never carry over to another.
            _subs.Clear();
            LoadPersistedSubs(kind);
            foreach (var (v, k) in _chips) PaintChip(v, k);
            BuildSubChips();
            Refresh();
        };
        return t;
    }

    void PaintChip(TextView t, MapKind kind)
    {
        bool sel = _kind == kind;
        t.SetTextColor(sel ? Color.White : TextSec);
        t.Background = sel ? Grad(Accent, AccentD, 18, 1) : Round(Surface, 18, Line);
        // 선택된 칩만 은은한 그림자(Elevation) — 살짝 떠 있는 느낌
        t.Elevation = sel ? Dp(3) : 0;
    }

    // 종류별 부 필터 후보 — 선택값은 공용 kind_filters 키(MapKind 이름)
    List<(string label, string key)> SubOptions(MapKind kind) => kind switch
    {
        MapKind.Mission => Enumerable.Range(1, 7).Select(n => (Loc.F("missFmt", n), n.ToString())).ToList(),
        MapKind.Ghost => new List<(string, string)> { (Loc.T("ghDrone"), "드론"), (Loc.T("ghMedal"), "스킬훈장"), (Loc.T("ghRes"), "자원") },
        MapKind.Resource => Enumerable.Range(8, 5).Select(n => (Loc.F("lvFmt", n), n.ToString())).ToList(),
        MapKind.Zombie => MapList.Snapshot(MapKind.Zombie).Select(z => z.Level).Distinct().OrderBy(x => x)
            .Select(n => (Loc.F("lvFmt", n), n.ToString())).ToList(),
        MapKind.Shield => new List<(string, string)> { (Loc.T("mine"), "mine") }
            .Concat(MapList.Snapshot(MapKind.Shield).Select(z => ExtractAbbr(z.Info)).Where(a => a.Length > 0)
                .Distinct().OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                .Select(a => ("[" + a + "]", "a:" + a))).ToList(),
        _ => new List<(string, string)>()
    };

    /// <summary>
    /// Options come from SubOptions: mission stages 1–7, resource levels 8–12, zombie levels
    /// present in the current list, and for shields "mine" plus each distinct "[ABBR]" tag found in
    /// item info. Other kinds have none. The keys are what ToggleSub stores and
    /// MapList.MatchesFilter receives.
    /// </summary>
    void BuildSubChips()
    {
        // Guards a call made before OnCreate has created the sub row.
        if (_subRow == null) return;
        _subChips.Clear();
        _subRow.RemoveAllViews();
        var opts = SubOptions(_kind);
        // A kind without options hides the whole sub-filter row.
        _subScroll!.Visibility = opts.Count == 0 ? ViewStates.Gone : ViewStates.Visible;
        if (opts.Count == 0) return;
        // The "all" chip uses the empty key and is added only when real options exist.
        opts.Insert(0, (Loc.T("mlAll"), ""));
        foreach (var o in opts)
        {
            var t = new TextView(this) { Text = o.label, TextSize = 13 };
            t.SetPadding(Dp(14), Dp(6), Dp(14), Dp(6));
            t.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { RightMargin = Dp(7), TopMargin = Dp(2), BottomMargin = Dp(2) };
            _subChips.Add((t, o.key));
            PaintSub(t, o.key);
            var key = o.key;
            t.Click += (_, _) =>
            {
                ToggleSub(key);
                // Every sub chip is repainted, not only the tapped one, because choosing "all" or
                // the first real key changes other chips' state too.
                foreach (var (v, k) in _subChips) PaintSub(v, k);
                Refresh();
            };
            _subRow.AddView(t);
        }
    }

    /// <summary>
    /// An empty key clears the set, which means no filtering. Any other key toggles, because Remove
    /// returns false when the key was absent, and the key is then added.
    /// </summary>
    void ToggleSub(string key)
    {
        if (key.Length == 0) _subs.Clear();
        else if (!_subs.Remove(key)) _subs.Add(key);
        // Saved as sorted, comma-joined keys, e.g. {"3","1"} becomes "1,3". LoadPersistedSubs
        // splits this back.
        AlarmPrefs.SetKindFilter(_kind.ToString(), string.Join(",", _subs.OrderBy(s => s)));
    }

    /// <summary>
    /// Adds to the current set without clearing it, so callers start from an empty set: the chip
    /// handler clears it first, and it is still empty in OnCreate.
    /// </summary>
    void LoadPersistedSubs(MapKind kind)
    {
        foreach (var t in AlarmPrefs.KindFilter(kind.ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries))
            _subs.Add(t);
    }

    void PaintSub(TextView t, string key)
    {
        // The "all" chip counts as selected exactly when no key is chosen.
        bool sel = key.Length == 0 ? _subs.Count == 0 : _subs.Contains(key);
        t.SetTextColor(sel ? Color.White : TextSec);
        t.Background = Round(sel ? SurfaceHi : Surface, 15, sel ? Accent : Line);
    }

    bool Match(MapItem it) => MapList.MatchesFilter(it, _subs);

    // info의 "[ABBR]..." 에서 ABBR 부분만
    static string ExtractAbbr(string info)
    {
        // Takes the text between a leading '[' and the first ']', e.g. "[ABC]x" gives end 4 and
        // returns "ABC". Text with "[]", no ']' or no leading bracket yields "", which the shield
        // options drop.
        if (string.IsNullOrEmpty(info) || info[0] != '[') return "";
        int end = info.IndexOf(']', 1);
        return end > 1 ? info.Substring(1, end - 1) : "";
    }

    protected override void OnResume()
    {
        base.OnResume();
        // Redraws at once so items changed while paused show without waiting for the first tick.
        Refresh();
        // The handler is created once and reused across pause and resume.
        _timer ??= new Handler(Looper.MainLooper!);
        Tick();
    }

    protected override void OnPause()
    {
        // Dropping every pending callback stops the Tick chain. The next OnResume starts a fresh
        // one, so only one chain runs at a time.
        _timer?.RemoveCallbacksAndMessages(null);
        base.OnPause();
    }

    void Tick()
    {
        // Each run refreshes and then schedules the next, giving a repeating 5-second refresh
        // until OnPause removes it.
        _timer?.PostDelayed(() => { Refresh(); Tick(); }, 5000);
    }

    void ConfirmClear()
    {
        // The clear action removes items of the current kind only, and only after the positive
        // button is pressed.
        new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("mlClrTitle"))
            .SetMessage(Loc.F("mlClrMsgFmt", KindChipLabel(_kind)))
            .SetPositiveButton(Loc.T("mlClrOk"), (_, _) => { MapList.ClearKind(_kind); Refresh(); Toast.MakeText(this, Loc.T("mlClrDone"), ToastLength.Short)?.Show(); })
            .SetNegativeButton(Loc.T("cancel"), (System.EventHandler<DialogClickEventArgs>?)null)
            .Show();
    }

    static string KindChipLabel(MapKind k) => k switch
    {
        MapKind.Zombie => Loc.T("kZombie"),
        MapKind.Ghost => Loc.T("kGhost"),
        MapKind.Mission => Loc.T("kMission"),
        MapKind.Shield => Loc.T("kShield"),
        MapKind.Resource => Loc.T("kResource"),
        MapKind.Watch => Loc.T("kWatch"),
        MapKind.Relic => Loc.T("kRelic"),
        _ => ""
    };

    void Refresh()
    {
        if (_listBox == null) return;
        _listBox.RemoveAllViews();
        // Match applies the current _subs, so the list and count always reflect both the kind and
        // the sub filters.
        var items = MapList.Snapshot(_kind).Where(Match).ToList();
        // The count is of all matching items, even when more than the 200 shown rows.
        _empty.Text = items.Count == 0 ? Loc.T("mlEmpty") : Loc.F("mlCountFmt", items.Count);
        int cap = 200;
        int shown = 0;
        foreach (var it in items)
        {
            // Post-increment lets rows for counts 0–199 through and breaks on the 201st item, so
            // at most 200 rows are built.
            if (shown++ >= cap) break;
            _listBox.AddView(Row(it));
        }
    }

    View Row(MapItem it)
    {
        // The card takes the remaining width (weight 1) and the delete button sits beside it at
        // full row height.
        var wrap = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        wrap.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(7) };

        var row = new LinearLayout(this) { Orientation = Orientation.Vertical };
        row.Background = Grad(Surface2, Surface, 13, 0, Line);
        row.Elevation = Dp(2);
        row.SetPadding(Dp(14), Dp(12), Dp(14), Dp(12));
        row.LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f);

        row.AddView(BuildHeader(it));
        var sub = SubLine(it);
        if (sub.Length > 0)
        {
            var subv = new TextView(this) { Text = sub, TextSize = 12 };
            subv.SetTextColor(TextSec);
            subv.SetPadding(0, Dp(3), 0, 0);
            row.AddView(subv);
        }

        // 삭제: 숨겨진 삭제 버튼(행 옆) + 좌우 스와이프 제스처
        var del = new TextView(this) { Text = Loc.T("mlDelete"), TextSize = 14, Gravity = GravityFlags.Center };
        del.SetTextColor(Color.White);
        del.Background = Round(Red, 12);
        del.SetPadding(Dp(18), 0, Dp(18), 0);
        // A row opened by swipe before a refresh shows its button again when its "Kind:Key"
        // matches _revealed.
        del.Visibility = _revealed == it.Kind + ":" + it.Key ? ViewStates.Visible : ViewStates.Gone;
        del.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent) { LeftMargin = Dp(8) };
        del.Click += (_, _) => DoDelete(it);

        wrap.AddView(row);
        wrap.AddView(del);

        var gd = new Android.Views.GestureDetector(this, new RowGestures(
            onTap: () => CopyCoord(it),
            onLongPress: () => DoDelete(it),
            onSwipeLeft: () => { del.Visibility = ViewStates.Visible; _revealed = it.Kind + ":" + it.Key; },
            onSwipeRight: () => { del.Visibility = ViewStates.Gone; _revealed = null; }));
        // The detector's result decides whether the touch is consumed. RowGestures.OnDown returns
        // true, so the detector keeps getting the rest of each gesture.
        row.Touch += (_, e) => e.Handled = gd.OnTouchEvent(e.Event!);

        return wrap;
    }

    /// <summary>
    /// Removes the item from the store, confirms with its coordinates, then rebuilds the list so
    /// the row disappears.
    /// </summary>
    void DoDelete(MapItem it)
    {
        MapList.Remove(it);
        Toast.MakeText(this, Loc.F("mlDeletedFmt", it.X, it.Y), ToastLength.Short)?.Show();
        Refresh();
    }

    void CopyCoord(MapItem it)
    {
        try
        {
            // Copies the coordinates as "X:Y" text, e.g. X=512, Y=730 gives "512:730". Any
            // exception drops the copy and its toast without notice.
            var clip = (ClipboardManager)GetSystemService(ClipboardService)!;
            clip.PrimaryClip = ClipData.NewPlainText("coord", $"{it.X}:{it.Y}");
            Toast.MakeText(this, Loc.F("mlCopiedFmt", it.X, it.Y), ToastLength.Short)?.Show();
        }
        catch { }
    }

    View BuildHeader(MapItem it)
    {
        var h = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        h.SetGravity(GravityFlags.CenterVertical);

        // 종류 라벨 (굵게)
        var kind = new TextView(this) { Text = KindWord(it.Kind), TextSize = 15 };
        kind.SetTextColor(TextPri);
        kind.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
        h.AddView(kind);

        // Lv/Mission 표기 (파스텔 보라 뱃지)
        string? lvlText = it.Kind switch
        {
            MapKind.Zombie => Loc.F("lvFmt", it.Level),
            MapKind.Mission => Loc.F("missFmt", it.Level),
            MapKind.Resource => Loc.F("lvFmt", it.Level),
            MapKind.Relic => Loc.F("lvFmt", it.Level),
            _ => null,
        };
        // Only zombie, mission, resource and relic items get the level or stage badge.
        if (lvlText != null)
        {
            var lv = Badge(lvlText, Color.White, Violet);
            // Replaces Badge's solid rounded background with a diagonal violet gradient.
            lv.Background = Grad(Violet, VioletD, 8, 1);
            h.AddView(lv);
        }

        // 유령 정보 뱃지(파란 톤)
        if (it.Kind == MapKind.Ghost && it.Info.Length > 0) h.AddView(Badge(it.Info, Accent2, Color.Argb(40, 78, 141, 255), Color.Argb(90, 78, 141, 255)));

        // 좌표 (주요): 좌표 강조(연파랑)
        var coord = new TextView(this) { Text = $"({it.X}, {it.Y})", TextSize = 15 };
        coord.SetTextColor(Accent2);
        coord.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
        coord.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { LeftMargin = Dp(9) };
        h.AddView(coord);

        // A weight-1 spacer pushes the server badge, shown only when Server is above 0, to the
        // right edge.
        h.AddView(new View(this), new LinearLayout.LayoutParams(0, 1, 1f));

        // 서버 (연회색 뱃지)
        if (it.Server > 0) h.AddView(Badge($"s{it.Server}", TextSec, Color.Argb(255, 30, 40, 62), Line));

        return h;
    }

    static string KindWord(MapKind k) => k switch
    {
        MapKind.Zombie => Loc.T("wZombie"),
        MapKind.Ghost => Loc.T("wGhost"),
        MapKind.Mission => Loc.T("wMission"),
        MapKind.Shield => Loc.T("wShield"),
        MapKind.Resource => Loc.T("wResource"),
        MapKind.Watch => Loc.T("wWatch"),
        MapKind.Relic => Loc.T("wRelic"),
        _ => ""
    };

    /// <summary>
    /// Builds the second line per kind: info text, remaining time, or for shields both joined by "
    /// · ". An empty result makes Row skip the line, as for relic items.
    /// </summary>
    static string SubLine(MapItem it)
    {
        // Computed once up front, though only ghost, mission and shield items use it.
        string remain = Remain(it.EndMs);
        return it.Kind switch
        {
            MapKind.Zombie => it.Info,
            MapKind.Ghost => remain.Length > 0 ? remain : "",
            MapKind.Mission => remain.Length > 0 ? remain : "",
            MapKind.Shield => (it.Info + (remain.Length > 0 ? " · " + remain : "")).Trim(' ', '·'),
            MapKind.Watch => it.Info,
            MapKind.Resource => it.Info,
            _ => ""
        };
    }

    static string Remain(long? endMs)
    {
        // A missing or non-positive end time means the item has no timer, so no text is shown.
        if (endMs == null || endMs <= 0) return "";
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long rem = endMs.Value - now;
        // A past end time shows the "done" text instead of a negative duration.
        if (rem <= 0) return Loc.T("done");
        // Whole minutes, rounded down. Under 1 minute shows "soon", under 60 shows minutes,
        // otherwise hours and minutes, e.g. 125 minutes gives 2 and 5.
        long m = rem / 60000;
        if (m < 60) { return m < 1 ? Loc.T("soon") : Loc.F("remMFmt", m); }
        return Loc.F("remHmFmt", m / 60, m % 60);
    }

    // ==============================================================
    // 행 제스처 (탭=복사, 길게=삭제, 좌우 스와이프=삭제 버튼 표시/숨김)
    // ==============================================================
    sealed class RowGestures : Android.Views.GestureDetector.SimpleOnGestureListener
    {
        readonly Action _tap;
        readonly Action _long;
        readonly Action _left;
        readonly Action _right;
        public RowGestures(Action onTap, Action onLongPress, Action onSwipeLeft, Action onSwipeRight)
        { _tap = onTap; _long = onLongPress; _left = onSwipeLeft; _right = onSwipeRight; }
        /// <summary>
        /// Returning true on the down event is what makes GestureDetector go on to report tap, long
        /// press, scroll and fling for the gesture.
        /// </summary>
        public override bool OnDown(MotionEvent e) => true;
        public override void OnLongPress(MotionEvent e) => _long();
        public override bool OnSingleTapUp(MotionEvent e) { _tap(); return true; }
        /// <summary>
        /// Measures total displacement from the down event (e1), not the per-step dX. The swipe
        /// counts only when horizontal movement beats vertical and exceeds 60 raw pixels. Because
        /// scroll events repeat during a drag, the callback can run many times, and it just sets
        /// the same state again.
        /// </summary>
        public override bool OnScroll(MotionEvent? e1, MotionEvent? e2, float dX, float dY)
        {
            if (e1 == null || e2 == null) return false;
            float dx = e2.GetX() - e1.GetX(), dy = e2.GetY() - e1.GetY();
            if (System.Math.Abs(dx) > System.Math.Abs(dy) && System.Math.Abs(dx) > 60)
            {
                if (dx < 0) _left(); else _right();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the same displacement test as OnScroll, so a quick flick that ends before the
        /// scroll threshold still opens or hides the button.
        /// </summary>
        public override bool OnFling(MotionEvent? e1, MotionEvent? e2, float vx, float vy)
        {
            if (e1 == null || e2 == null) return false;
            float dx = e2.GetX() - e1.GetX(), dy = e2.GetY() - e1.GetY();
            if (System.Math.Abs(dx) > System.Math.Abs(dy) && System.Math.Abs(dx) > 60)
            {
                if (dx < 0) _left(); else _right();
                return true;
            }
            return false;
        }
    }
}
