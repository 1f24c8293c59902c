/*
 * Supplies every user-interface string in six languages from one static table, keyed by a short
 * string id. Each key maps to an array with one entry per language, and the public field Lang
 * chooses the column. Sync copies the saved language choice into Lang and clamps it into range, so
 * callers should run it at startup and again after the setting changes. T then reads the chosen
 * column, or returns the key unchanged when the key is unknown. F does the same lookup and fills
 * placeholders through string.Format. The helpers keep no per-call state, so the only value they
 * share is Lang.
 */
using System;
using System.Collections.Generic;

namespace LastWar.Collector
{
    /// <summary>
    /// Static holder for the language table and the current language index, so any screen, service
    /// or notification can call Loc.T without creating or passing an instance. Nothing is loaded
    /// lazily: the static field initializers build the whole table before the class is first used.
    /// </summary>
    public static class Loc
    {
        // ko en th zh ja ar
        public static readonly string[] LangNames = { "한국어", "English", "ไทย", "中文", "日本語", "العربية" };
        /// <summary>
        /// Parallel to LangNames: index i in either array is the same language, and that i is also
        /// the column read from every array in S. A picker that shows LangNames and stores the
        /// chosen position gives an index that can go straight into Lang. Adding a language means
        /// adding one element here, one in LangNames and one in every entry of S, always at the
        /// same position.
        /// </summary>
        public static readonly string[] LangCodes = { "ko", "en", "th", "zh", "ja", "ar" };
        /// <summary>
        /// Column index into every translation array, meant to stay within 0..5 because each array
        /// in S holds six entries. It starts at 0, the first column, until Sync runs. Sync clamps
        /// it, but the field is public and T reads it without any check, so a direct assignment
        /// outside 0..5 makes T throw IndexOutOfRangeException for every known key. Unknown keys
        /// never touch the array, so they would still return the key.
        /// </summary>
        public static int Lang;

        /// <summary>
        /// Reads the stored language choice and clamps it into the valid column range. For example,
        /// a stored 3 stays 3, a stored 9 becomes 5 and a stored -1 becomes 0, so Lang always stays
        /// a usable index after this call. The upper bound 5 is hard-coded and must change along
        /// with the number of columns. T does not re-read the preference on each call, so text
        /// built after a language change keeps the old language until Sync runs again.
        /// </summary>
        public static void Sync() => Lang = Math.Clamp(Alarms.AlarmPrefs.Lang, 0, 5);

        /// <summary>
        /// Looks up the key and returns the entry at position Lang. With Lang = 1, T("on") returns
        /// "On", while T("noSuchKey") returns "noSuchKey", so a missing translation shows its key
        /// on screen instead of failing. Key matching uses the dictionary's default comparer, which
        /// is ordinal and case-sensitive, so "On" does not match "on". A null key makes
        /// Dictionary.TryGetValue throw ArgumentNullException instead of using the fallback.
        /// </summary>
        public static string T(string key) => S.TryGetValue(key, out var a) ? a[Lang] : key;
        /// <summary>
        /// Fills the placeholders of the translated text with string.Format. With Lang = 1,
        /// F("mlCopiedFmt", 120, 455) turns "Coord copied ({0}, {1})" into "Coord copied (120,
        /// 455)". The arguments are formatted with the current culture. If the text has a
        /// placeholder index higher than the number of arguments, for example F("hFmt", 2),
        /// string.Format throws FormatException. An unknown key becomes the format string, so a key
        /// without braces comes back unchanged.
        /// </summary>
        public static string F(string key, params object[] args) => string.Format(T(key), args);

        /// <summary>
        /// Translation table: each value is a six-element array in LangCodes order, and T indexes
        /// it by Lang with no length check. An entry with fewer than six strings throws
        /// IndexOutOfRangeException only when that language is chosen, so every new key needs all
        /// six columns. Keys ending in Fmt hold composite-format placeholders meant for F, and
        /// their placeholder numbers should match in every language so that one argument list works
        /// for all six. The initializer uses indexer assignment, so a repeated key silently
        /// replaces the earlier entry instead of throwing. Some entries, such as "by", "lvFmt" and
        /// "svcChannel", repeat one string across all columns, which still counts as six entries.
        /// Strings with \n are shown as several lines.
        /// </summary>
        private static readonly Dictionary<string, string[]> S = new()
        {
            ["appTitle"] = new[] { "Last War 수집기", "Last War Collector", "ตัวเก็บข้อมูล Last War", "Last War 收集器", "Last War コレクター", "جامع Last War" },
            ["by"] = new[] { "by collector-hub.example", "by collector-hub.example", "by collector-hub.example", "by collector-hub.example", "by collector-hub.example", "by collector-hub.example" },
            ["footer"] = new[] { "Last War 수집기 · by collector-hub.example", "Last War Collector · by collector-hub.example", "ตัวเก็บข้อมูล Last War · by collector-hub.example", "Last War 收集器 · by collector-hub.example", "Last War コレクター · by collector-hub.example", "جامع Last War · by collector-hub.example" },
            ["statusLabel"] = new[] { "수집기 상태", "Collector status", "สถานะตัวเก็บ", "收集器状态", "コレクター状態", "حالة الجامع" },
            ["stopped"] = new[] { "정지됨", "Stopped", "หยุดอยู่", "已停止", "停止中", "متوقف" },
            ["collecting"] = new[] { "수집 중 · 읽기 전용 · 자동 전송", "Collecting · read-only · auto-upload", "กำลังเก็บ · อ่านอย่างเดียว · ส่งอัตโนมัติ", "收集中 · 只读 · 自动上传", "収集中 · 読み取り専用 · 自動アップロード", "جارٍ الجمع · للقراءة فقط · رفع تلقائي" },
            ["stWaitGame"] = new[] { "수집 중 · 게임을 열어 월드맵을 움직여 주세요", "Collecting · open the game and move the world map", "กำลังเก็บ · เปิดเกมแล้วเลื่อนแผนที่โลก", "收集中 · 请打开游戏并移动世界地图", "収集中 · ゲームを開いてワールドマップを動かしてください", "جارٍ الجمع · افتح اللعبة وحرّك خريطة العالم" },
            ["stNoTraffic"] = new[] { "수집 중 · 게임 접속 확인 중", "Collecting · checking game connection", "กำลังเก็บ · กำลังตรวจสอบการเชื่อมต่อเกม", "收集中 · 正在检查游戏连接", "収集中 · ゲーム接続を確認中", "جارٍ الجمع · جارٍ التحقق من اتصال اللعبة" },
            ["btnStart"] = new[] { "▶   수집 시작", "▶   Start", "▶   เริ่มเก็บ", "▶   开始收集", "▶   収集開始", "▶   بدء الجمع" },
            ["btnStop"] = new[] { "■   수집 정지", "■   Stop", "■   หยุดเก็บ", "■   停止收集", "■   収集停止", "■   إيقاف الجمع" },
            ["evStart"] = new[] { "수집 시작", "Collector started", "เริ่มเก็บ", "收集已开始", "収集を開始しました", "بدأ الجمع" },
            ["evStop"] = new[] { "수집 정지", "Collector stopped", "หยุดเก็บ", "收集已停止", "収集を停止しました", "توقف الجمع" },
            ["vpnDenied"] = new[] { "VPN 연결을 허용해야 수집됩니다 — '수집 시작'을 다시 눌러 허용해 주세요", "Collection needs VPN permission — tap 'Start' again and allow it", "ต้องอนุญาต VPN จึงจะเก็บข้อมูลได้ — แตะ 'เริ่มเก็บ' อีกครั้งแล้วอนุญาต", "需要允许 VPN 才能收集 — 请再次点击'开始收集'并允许", "収集にはVPNの許可が必要です — もう一度「収集開始」をタップして許可してください", "يتطلب الجمع إذن VPN — اضغط 'بدء الجمع' مرة أخرى واسمح به" },
            ["vpnNotUp"] = new[] { "VPN이 연결되지 않아 수집이 시작되지 않았습니다 — 다시 시도해 주세요", "VPN didn't connect, collection not started — please try again", "VPN ไม่เชื่อมต่อ จึงยังไม่เริ่มเก็บ — กรุณาลองอีกครั้ง", "VPN 未连接，收集未开始 — 请重试", "VPNが接続されず、収集を開始できませんでした — もう一度お試しください", "لم يتصل VPN، لم يبدأ الجمع — يرجى المحاولة مرة أخرى" },
            ["secTransfer"] = new[] { "데이터 전송", "Data transfer", "การส่งข้อมูล", "数据传输", "データ転送", "نقل البيانات" },
            ["secMapTools"] = new[] { "지도 도구", "Map tools", "เครื่องมือแผนที่", "地图工具", "マップツール", "أدوات الخريطة" },
            ["secAlarm"] = new[] { "알림", "Alerts", "การแจ้งเตือน", "提醒", "通知", "التنبيهات" },
            ["secApp"] = new[] { "앱", "App", "แอป", "应用", "アプリ", "التطبيق" },
            ["secLog"] = new[] { "실시간 로그", "Live log", "บันทึกเรียลไทม์", "实时日志", "リアルタイムログ", "السجل المباشر" },
            ["navAuth"] = new[] { "기기 인증", "Device auth", "ยืนยันอุปกรณ์", "设备认证", "デバイス認証", "مصادقة الجهاز" },
            ["navMapList"] = new[] { "위치 목록", "Location list", "รายการตำแหน่ง", "位置列表", "位置リスト", "قائمة المواقع" },
            ["navMapListSub"] = new[] { "좀비킹 · 유령 · 임무 · 실드 · 유물", "Zombie · Ghost · Mission · Shield · Relic", "ซอมบี้ · ผี · ภารกิจ · โล่ · วัตถุโบราณ", "僵尸王 · 幽灵 · 任务 · 护盾 · 遗物", "ゾンビキング · ゴースト · ミッション · シールド · レリック", "زومبي · شبح · مهمة · درع · أثر" },
            ["navOverlay"] = new[] { "게임 위 도우미", "In-game overlay", "ตัวช่วยบนเกม", "游戏悬浮助手", "ゲーム上オーバーレイ", "تراكب داخل اللعبة" },
            ["navAutoMove"] = new[] { "좌표 자동이동", "Auto-move to coords", "เลื่อนไปพิกัดอัตโนมัติ", "坐标自动移动", "座標へ自動移動", "الانتقال التلقائي للإحداثيات" },
            ["navCalib"] = new[] { "좌표위치 지정", "Calibrate coords", "ตั้งค่าพิกัด", "坐标校准", "座標のキャリブレーション", "معايرة الإحداثيات" },
            ["navCalibSub"] = new[] { "자동이동 보정", "For auto-move", "สำหรับเลื่อนอัตโนมัติ", "用于自动移动", "自動移動用", "لأجل الانتقال التلقائي" },
            ["navAlarm"] = new[] { "알림 설정", "Alert settings", "ตั้งค่าการแจ้งเตือน", "提醒设置", "通知設定", "إعدادات التنبيه" },
            ["navAlarmSub"] = new[] { "소리 · 진동 · 볼륨 · 종류별", "Sound · vibrate · volume · by type", "เสียง · สั่น · ระดับเสียง · ตามชนิด", "声音 · 振动 · 音量 · 按类型", "音 · バイブ · 音量 · 種類別", "الصوت · الاهتزاز · مستوى الصوت · حسب النوع" },
            ["navLang"] = new[] { "언어", "Language", "ภาษา", "语言", "言語", "اللغة" },
            ["authTapSub"] = new[] { "탭하여 기기 인증 · 전송 활성화", "Tap to authenticate · enable upload", "แตะเพื่อยืนยัน · เปิดการส่ง", "点击进行设备认证 · 启用上传", "タップしてデバイス認証 · アップロードを有効化", "اضغط للمصادقة · تفعيل الرفع" },
            ["authPending"] = new[] { "미인증", "Not auth", "ยังไม่ยืนยัน", "未认证", "未認証", "غير مصادق" },
            ["authNeedToast"] = new[] { "먼저 '기기 인증'을 완료하세요 — 인증 후 수집이 가능합니다", "Authenticate the device first — collection needs authentication", "กรุณายืนยันอุปกรณ์ก่อน — ต้องยืนยันจึงจะเก็บข้อมูลได้", "请先完成'设备认证' — 认证后才能收集", "先に「デバイス認証」を完了してください — 認証後に収集できます", "أكمل 'مصادقة الجهاز' أولاً — يتطلب الجمع المصادقة" },
            ["authOnSub"] = new[] { "자동 전송 활성화됨", "Auto-upload enabled", "เปิดการส่งอัตโนมัติแล้ว", "自动上传已启用", "自動アップロード有効", "تم تفعيل الرفع التلقائي" },
            ["authLeftFmt"] = new[] { "남은 {0}", "{0} left", "เหลือ {0}", "剩余 {0}", "残り {0}", "متبقٍ {0}" },
            ["hFmt"] = new[] { "{0}시간 {1}분", "{0}h {1}m", "{0}ชม {1}น", "{0}小时 {1}分", "{0}時間 {1}分", "{0}س {1}د" },
            ["mFmt"] = new[] { "{0}분", "{0}m", "{0}น", "{0}分", "{0}分", "{0}د" },
            ["authStart"] = new[] { "인증 시작…", "Starting auth…", "กำลังเริ่มยืนยัน…", "开始认证…", "認証を開始…", "جارٍ بدء المصادقة…" },
            ["authCodeFmt"] = new[] { "인증코드: {0} · 브라우저 승인", "Code: {0} · approve in browser", "รหัส: {0} · อนุมัติในเบราว์เซอร์", "验证码: {0} · 在浏览器中确认", "認証コード: {0} · ブラウザで承認", "الرمز: {0} · وافق في المتصفح" },
            ["authFailFmt"] = new[] { "인증 실패/시간초과 (코드 {0})", "Auth failed/timeout (code {0})", "ยืนยันล้มเหลว/หมดเวลา (รหัส {0})", "认证失败/超时 (代码 {0})", "認証失敗/タイムアウト (コード {0})", "فشل المصادقة/انتهاء الوقت (رمز {0})" },
            ["authErrFmt"] = new[] { "인증 오류: {0}", "Auth error: {0}", "ข้อผิดพลาดการยืนยัน: {0}", "认证错误: {0}", "認証エラー: {0}", "خطأ في المصادقة: {0}" },
            ["on"] = new[] { "켜짐", "On", "เปิด", "开", "オン", "تشغيل" },
            ["off"] = new[] { "꺼짐", "Off", "ปิด", "关", "オフ", "إيقاف" },
            ["ovOnSub"] = new[] { "오버레이 표시 중 · 좌표 이동", "Overlay shown · tap to move", "แสดงโอเวอร์เลย์ · แตะเพื่อเลื่อน", "悬浮显示中 · 点击移动", "オーバーレイ表示中 · タップで移動", "التراكب معروض · اضغط للانتقال" },
            ["ovOffSub"] = new[] { "게임 위에 임박 항목 표시", "Show upcoming items over game", "แสดงรายการใกล้ครบเวลาบนเกม", "在游戏上显示即将到期项目", "ゲーム上に間近の項目を表示", "إظهار العناصر الوشيكة فوق اللعبة" },
            ["amOnSub"] = new[] { "목록 탭 → 게임 자동 이동", "Tap list → game auto-moves", "แตะรายการ → เกมเลื่อนเอง", "点击列表 → 游戏自动移动", "リストをタップ → ゲームが自動移動", "اضغط القائمة → تنتقل اللعبة تلقائياً" },
            ["amOffSub"] = new[] { "탭하여 켜기 (접근성 필요)", "Tap to enable (accessibility)", "แตะเพื่อเปิด (ต้องใช้การช่วยเหลือ)", "点击启用 (需要无障碍)", "タップで有効化 (ユーザー補助が必要)", "اضغط للتفعيل (يتطلب إمكانية الوصول)" },
            ["ovPermToast"] = new[] { "'다른 앱 위에 표시' 권한을 허용하고 돌아오면 자동으로 켜집니다", "Allow 'Display over other apps' and return — it turns on automatically", "อนุญาต 'แสดงทับแอปอื่น' แล้วกลับมา จะเปิดให้เอง", "允许'显示在其他应用上层'并返回 — 会自动开启", "「他のアプリの上に表示」を許可して戻ると自動的にオンになります", "اسمح بـ 'العرض فوق التطبيقات الأخرى' ثم عُد — سيُفعّل تلقائياً" },
            ["ovOnToast"] = new[] { "게임 위 도우미 켜짐", "In-game overlay on", "เปิดตัวช่วยบนเกมแล้ว", "游戏悬浮助手已开启", "ゲーム上オーバーレイ オン", "تم تشغيل التراكب داخل اللعبة" },
            ["ovOffToast"] = new[] { "게임 위 도우미 꺼짐", "In-game overlay off", "ปิดตัวช่วยบนเกมแล้ว", "游戏悬浮助手已关闭", "ゲーム上オーバーレイ オフ", "تم إيقاف التراكب داخل اللعبة" },
            ["amOffToast"] = new[] { "좌표 자동이동 꺼짐 (탭 → 좌표 복사)", "Auto-move off (tap → copy coord)", "ปิดเลื่อนอัตโนมัติ (แตะ → คัดลอกพิกัด)", "坐标自动移动已关闭 (点击 → 复制坐标)", "座標自動移動 オフ (タップ → 座標コピー)", "إيقاف الانتقال التلقائي (اضغط → نسخ الإحداثيات)" },
            ["amNeedAcc"] = new[] { "설정 > 접근성에서 'Last War 좌표이동'을 켜주세요", "Enable 'Last War coord move' in Settings > Accessibility", "เปิด 'Last War coord move' ใน ตั้งค่า > การช่วยเหลือ", "请在 设置 > 无障碍 中开启 'Last War coord move'", "設定 > ユーザー補助 で 'Last War coord move' をオンにしてください", "فعّل 'Last War coord move' في الإعدادات > إمكانية الوصول" },
            ["accTitle"] = new[] { "접근성 권한이 필요해요", "Accessibility permission needed", "ต้องเปิดการช่วยเหลือพิเศษ", "需要无障碍权限", "ユーザー補助の許可が必要です", "مطلوب إذن إمكانية الوصول" },
            ["accRestrictedMsg"] = new[] { "APK로 직접 설치한 앱이라 안드로이드가 접근성 사용을 막아 둡니다('제한된 설정'). 다음 순서로 풀어주세요:\n\n1) [앱 정보 열기] → 우측 상단 ⋮ 메뉴 → '제한된 설정 허용' (잠금 인증)\n2) [접근성 열기] → 'Last War 좌표이동'을 켜기\n\n※ 새 버전으로 재설치하면 이 과정을 다시 해야 할 수 있어요.", "Because the app was installed from an APK, Android blocks accessibility ('Restricted setting'). To allow it:\n\n1) [Open app info] → top-right ⋮ menu → 'Allow restricted settings' (confirm lock)\n2) [Open Accessibility] → turn on 'Last War 좌표이동'\n\nNote: after reinstalling a new version you may need to do this again.", "เนื่องจากติดตั้งจากไฟล์ APK แอนดรอยด์จึงบล็อกการช่วยเหลือพิเศษ ('การตั้งค่าที่จำกัด') วิธีอนุญาต:\n\n1) [เปิดข้อมูลแอป] → เมนู ⋮ มุมขวาบน → 'อนุญาตการตั้งค่าที่จำกัด' (ยืนยันล็อก)\n2) [เปิดการช่วยเหลือพิเศษ] → เปิด 'Last War 좌표이동'\n\nหมายเหตุ: หลังติดตั้งเวอร์ชันใหม่อาจต้องทำซ้ำ", "由于该应用是通过 APK 直接安装的，Android 会阻止使用无障碍功能（'受限设置'）。请按以下步骤解除：\n\n1) [打开应用信息] → 右上角 ⋮ 菜单 → '允许受限设置'（确认锁屏）\n2) [打开无障碍] → 开启 'Last War 좌표이동'\n\n※ 重新安装新版本后可能需要再次进行此操作。", "APKから直接インストールしたアプリのため、Androidがユーザー補助の使用をブロックします（「制限された設定」）。次の手順で解除してください:\n\n1) [アプリ情報を開く] → 右上の ⋮ メニュー → 「制限された設定を許可」（ロック認証）\n2) [ユーザー補助を開く] → 'Last War 좌표이동' をオンにする\n\n※ 新しいバージョンで再インストールすると、この操作を再度行う必要がある場合があります。", "نظراً لتثبيت التطبيق مباشرةً من ملف APK، يمنع Android استخدام إمكانية الوصول ('إعداد مقيّد'). للسماح به:\n\n1) [افتح معلومات التطبيق] → قائمة ⋮ أعلى اليمين → 'السماح بالإعدادات المقيّدة' (تأكيد القفل)\n2) [افتح إمكانية الوصول] → فعّل 'Last War 좌표이동'\n\nملاحظة: بعد إعادة التثبيت بإصدار جديد قد تحتاج إلى تكرار هذه الخطوات." },
            ["accPlainMsg"] = new[] { "설정 > 접근성에서 'Last War 좌표이동'을 켜 주세요.", "Enable 'Last War 좌표이동' under Settings > Accessibility.", "เปิด 'Last War 좌표이동' ใน ตั้งค่า > การช่วยเหลือพิเศษ", "请在 设置 > 无障碍 中开启 'Last War 좌표이동'。", "設定 > ユーザー補助 で 'Last War 좌표이동' をオンにしてください。", "فعّل 'Last War 좌표이동' في الإعدادات > إمكانية الوصول." },
            ["accOpenAppInfo"] = new[] { "앱 정보 열기", "Open app info", "เปิดข้อมูลแอป", "打开应用信息", "アプリ情報を開く", "فتح معلومات التطبيق" },
            ["accOpenAcc"] = new[] { "접근성 열기", "Open Accessibility", "เปิดการช่วยเหลือพิเศษ", "打开无障碍", "ユーザー補助を開く", "فتح إمكانية الوصول" },
            ["amNeedCalib"] = new[] { "'좌표위치 지정'으로 먼저 보정하세요", "Calibrate first via 'Calibrate coords'", "ตั้งค่าพิกัดก่อนด้วย 'ตั้งค่าพิกัด'", "请先通过'坐标校准'进行校准", "先に「座標のキャリブレーション」で調整してください", "عايِر أولاً عبر 'معايرة الإحداثيات'" },
            ["amOnToast"] = new[] { "좌표 자동이동 켜짐 (목록 탭 → 게임 이동)", "Auto-move on (tap list → game moves)", "เปิดเลื่อนอัตโนมัติ (แตะรายการ → เกมเลื่อน)", "坐标自动移动已开启 (点击列表 → 游戏移动)", "座標自動移動 オン (リストをタップ → ゲーム移動)", "تشغيل الانتقال التلقائي (اضغط القائمة → تنتقل اللعبة)" },
            ["calibNeedOv"] = new[] { "먼저 '다른 앱 위에 표시' 권한을 켜주세요", "Enable 'Display over other apps' first", "เปิด 'แสดงทับแอปอื่น' ก่อน", "请先开启'显示在其他应用上层'权限", "先に「他のアプリの上に表示」を許可してください", "فعّل 'العرض فوق التطبيقات الأخرى' أولاً" },
            ["calibStart"] = new[] { "라스트워로 전환해 ✛를 각 위치에 맞추고 [저장]하세요 (상자 밖은 게임 조작 가능)", "Switch to Last War, align ✛ to each spot and [Save] (outside the box you can still control the game)", "สลับไป Last War จัด ✛ ให้ตรงแต่ละจุดแล้ว [บันทึก] (นอกกรอบยังควบคุมเกมได้)", "切换到 Last War，将 ✛ 对准每个位置并 [保存]（方框外仍可操作游戏）", "Last War に切り替えて ✛ を各位置に合わせ [保存] してください（枠の外ではゲーム操作が可能）", "انتقل إلى Last War، حاذِ ✛ مع كل موضع ثم [حفظ] (خارج المربع يمكنك التحكم في اللعبة)" },
            ["ovPermTitle"] = new[] { "권한 필요", "Permission needed", "ต้องการสิทธิ์", "需要权限", "許可が必要です", "مطلوب إذن" },
            ["ovPermMsg"] = new[] { "'다른 앱 위에 표시' 권한이 필요합니다. 설정으로 이동할까요?", "'Display over other apps' is required. Open settings?", "ต้องการสิทธิ์ 'แสดงทับแอปอื่น' เปิดการตั้งค่าไหม?", "需要'显示在其他应用上层'权限。前往设置吗？", "「他のアプリの上に表示」の許可が必要です。設定を開きますか？", "مطلوب إذن 'العرض فوق التطبيقات الأخرى'. هل تفتح الإعدادات؟" },
            ["goSettings"] = new[] { "설정 열기", "Open settings", "เปิดการตั้งค่า", "打开设置", "設定を開く", "فتح الإعدادات" },
            ["support"] = new[] { "❤   후원하러 가기", "❤   Support us", "❤   สนับสนุนเรา", "❤   支持我们", "❤   応援する", "❤   ادعمنا" },
            ["bannerCode"] = new[] { "추천코드 XY12Z · 신규가입 8% 할인 · 재구매 1% 할인", "Code XY12Z · 8% off first top-up · 1% off repeat", "โค้ด XY12Z · เติมครั้งแรกลด 8% · เติมซ้ำลด 1%", "推荐码 XY12Z · 首充 8% 折扣 · 复充 1% 折扣", "紹介コード XY12Z · 初回チャージ 8% 割引 · 再チャージ 1% 割引", "الرمز XY12Z · خصم 8% على أول شحن · 1% على الشحن المتكرر" },
            ["logIdle"] = new[] { "수집을 시작하면 알람·전송·상태가 표시됩니다.", "Start collecting to see alerts, uploads and status.", "เริ่มเก็บเพื่อดูการแจ้งเตือน การส่ง และสถานะ", "开始收集后将显示提醒、传输和状态。", "収集を開始すると通知・転送・状態が表示されます。", "ابدأ الجمع لعرض التنبيهات والرفع والحالة." },
            ["logEmpty"] = new[] { "아직 이벤트 없음 — 게임 실행 후 잠시 기다려 주세요.", "No events yet — open the game and wait a moment.", "ยังไม่มีเหตุการณ์ — เปิดเกมแล้วรอสักครู่", "暂无事件 — 请打开游戏后稍等片刻。", "まだイベントがありません — ゲームを開いて少しお待ちください。", "لا أحداث بعد — افتح اللعبة وانتظر لحظة." },
            ["langTitle"] = new[] { "언어 선택", "Select language", "เลือกภาษา", "选择语言", "言語を選択", "اختر اللغة" },
            ["updTitle"] = new[] { "업데이트", "Update", "อัปเดต", "更新", "アップデート", "تحديث" },
            ["updAvailableFmt"] = new[] { "새 버전 {0} 이(가) 나왔습니다. 지금 업데이트할까요?", "Version {0} is available. Update now?", "มีเวอร์ชัน {0} แล้ว อัปเดตเลยไหม?", "新版本 {0} 已推出。现在更新吗？", "新しいバージョン {0} が公開されました。今すぐ更新しますか？", "الإصدار {0} متاح. هل تريد التحديث الآن؟" },
            ["updNow"] = new[] { "지금 업데이트", "Update now", "อัปเดตเลย", "立即更新", "今すぐ更新", "حدّث الآن" },
            ["updLater"] = new[] { "나중에", "Later", "ภายหลัง", "稍后", "後で", "لاحقاً" },
            ["updDownloadingFmt"] = new[] { "새 버전 내려받는 중… {0}%", "Downloading update… {0}%", "กำลังดาวน์โหลด… {0}%", "正在下载更新… {0}%", "アップデートをダウンロード中… {0}%", "جارٍ تنزيل التحديث… {0}%" },
            ["updInstalling"] = new[] { "설치 화면을 엽니다…", "Opening installer…", "กำลังเปิดตัวติดตั้ง…", "正在打开安装程序…", "インストーラーを開いています…", "جارٍ فتح المُثبّت…" },
            ["updFail"] = new[] { "업데이트 실패 — 잠시 후 다시 시도하세요.", "Update failed — try again later.", "อัปเดตล้มเหลว — ลองใหม่ภายหลัง", "更新失败 — 请稍后重试。", "アップデート失敗 — 後でもう一度お試しください。", "فشل التحديث — حاول مرة أخرى لاحقاً." },
            ["updNeedPerm"] = new[] { "'알 수 없는 앱 설치'를 허용한 뒤 다시 눌러주세요.", "Allow 'Install unknown apps', then tap again.", "อนุญาต 'ติดตั้งแอปที่ไม่รู้จัก' แล้วแตะอีกครั้ง", "请允许'安装未知应用'后再次点击。", "「不明なアプリのインストール」を許可してから、もう一度タップしてください。", "اسمح بـ 'تثبيت التطبيقات غير المعروفة' ثم اضغط مرة أخرى." },
            ["mlTitle"] = new[] { "위치 목록", "Location list", "รายการตำแหน่ง", "位置列表", "位置リスト", "قائمة المواقع" },
            ["mlClear"] = new[] { "🗑 전체 지우기", "🗑 Clear all", "🗑 ล้างทั้งหมด", "🗑 全部清除", "🗑 すべて消去", "🗑 مسح الكل" },
            ["mlHint"] = new[] { "탭=좌표복사 · 길게누르기 또는 옆으로 밀기=삭제", "Tap = copy coord · long-press or swipe = delete", "แตะ = คัดลอกพิกัด · กดค้างหรือปัด = ลบ", "点击=复制坐标 · 长按或滑动=删除", "タップ=座標コピー · 長押しまたはスワイプ=削除", "اضغط = نسخ الإحداثيات · ضغط مطوّل أو سحب = حذف" },
            ["mlEmpty"] = new[] { "수집된 항목 없음 — 게임에서 해당 지역 지도를 열면 채워집니다.", "No items — open that area's map in the game to fill this.", "ไม่มีรายการ — เปิดแผนที่บริเวณนั้นในเกมเพื่อเก็บข้อมูล", "无收集项目 — 在游戏中打开该区域地图即可填充。", "収集された項目がありません — ゲームでその地域のマップを開くと表示されます。", "لا عناصر — افتح خريطة تلك المنطقة في اللعبة لتعبئتها." },
            ["mlCountFmt"] = new[] { "{0}건 · 최신순", "{0} items · newest first", "{0} รายการ · ล่าสุดก่อน", "{0} 项 · 最新在前", "{0} 件 · 新しい順", "{0} عنصر · الأحدث أولاً" },
            ["mlAll"] = new[] { "전체", "All", "ทั้งหมด", "全部", "すべて", "الكل" },
            ["mlDelete"] = new[] { "삭제", "Delete", "ลบ", "删除", "削除", "حذف" },
            ["mlDeletedFmt"] = new[] { "삭제됨 ({0}, {1})", "Deleted ({0}, {1})", "ลบแล้ว ({0}, {1})", "已删除 ({0}, {1})", "削除しました ({0}, {1})", "تم الحذف ({0}, {1})" },
            ["mlCopiedFmt"] = new[] { "좌표 복사됨 ({0}, {1})", "Coord copied ({0}, {1})", "คัดลอกพิกัดแล้ว ({0}, {1})", "坐标已复制 ({0}, {1})", "座標をコピーしました ({0}, {1})", "تم نسخ الإحداثيات ({0}, {1})" },
            ["mlClrTitle"] = new[] { "전체 지우기", "Clear all", "ล้างทั้งหมด", "全部清除", "すべて消去", "مسح الكل" },
            ["mlClrMsgFmt"] = new[] { "현재 '{0}' 목록을 모두 지울까요?", "Clear all items in '{0}'?", "ล้างรายการ '{0}' ทั้งหมดไหม?", "清除 '{0}' 列表中的所有项目吗？", "'{0}' リストの項目をすべて消去しますか？", "مسح كل العناصر في '{0}'؟" },
            ["mlClrOk"] = new[] { "지우기", "Clear", "ล้าง", "清除", "消去", "مسح" },
            ["mlClrDone"] = new[] { "지웠습니다", "Cleared", "ล้างแล้ว", "已清除", "消去しました", "تم المسح" },
            ["cancel"] = new[] { "취소", "Cancel", "ยกเลิก", "取消", "キャンセル", "إلغاء" },
            ["mine"] = new[] { "우리 연맹만", "My alliance only", "เฉพาะพันธมิตรฉัน", "仅本联盟", "自同盟のみ", "تحالفي فقط" },
            ["lvFmt"] = new[] { "Lv{0}", "Lv{0}", "Lv{0}", "Lv{0}", "Lv{0}", "Lv{0}" },
            ["missFmt"] = new[] { "{0}렙", "Lv{0}", "ระดับ {0}", "{0}级", "Lv{0}", "المستوى {0}" },
            ["kZombie"] = new[] { "좀비킹", "Zombie", "ซอมบี้คิง", "僵尸王", "ゾンビ", "زومبي" },
            ["kGhost"] = new[] { "유령", "Ghost", "ผี", "幽灵", "ゴースト", "شبح" },
            ["kMission"] = new[] { "임무", "Mission", "ภารกิจ", "任务", "ミッション", "مهمة" },
            ["kShield"] = new[] { "실드", "Shield", "โล่", "护盾", "シールド", "درع" },
            ["kResource"] = new[] { "채집지", "Resource", "จุดเก็บทรัพยากร", "采集点", "資源地", "مورد" },
            ["kWatch"] = new[] { "관심기지", "Watched", "ฐานที่ติดตาม", "关注基地", "注目拠点", "مُراقب" },
            ["kRelic"] = new[] { "유물", "Relic", "วัตถุโบราณ", "遗物", "レリック", "أثر" },
            ["wZombie"] = new[] { "좀비킹", "Zombie King", "ซอมบี้คิง", "僵尸王", "ゾンビキング", "ملك الزومبي" },
            ["wGhost"] = new[] { "유령임무", "Ghost mission", "ภารกิจผี", "幽灵任务", "ゴーストミッション", "مهمة الشبح" },
            ["wMission"] = new[] { "반짝이는임무", "Shining mission", "ภารกิจแวววาว", "闪光任务", "きらめきミッション", "مهمة متلألئة" },
            ["wShield"] = new[] { "실드 기지", "Shielded base", "ฐานมีโล่", "护盾基地", "シールド拠点", "قاعدة محمية بدرع" },
            ["wResource"] = new[] { "채집지", "Resource node", "จุดเก็บทรัพยากร", "采集点", "資源地", "نقطة موارد" },
            ["wWatch"] = new[] { "관심기지", "Watched base", "ฐานที่ติดตาม", "关注基地", "注目拠点", "قاعدة مُراقبة" },
            ["wRelic"] = new[] { "유물", "Relic", "วัตถุโบราณ", "遗物", "レリック", "أثر" },
            ["ghDrone"] = new[] { "드론", "Drone", "โดรน", "无人机", "ドローン", "طائرة مسيّرة" },
            ["ghMedal"] = new[] { "스킬훈장", "Skill medal", "เหรียญสกิล", "技能勋章", "スキル勲章", "وسام المهارة" },
            ["ghRes"] = new[] { "자원", "Resource", "ทรัพยากร", "资源", "資源", "موارد" },
            ["done"] = new[] { "완료", "Done", "เสร็จ", "完成", "完了", "تم" },
            ["soon"] = new[] { "곧 만료", "Expiring soon", "ใกล้หมดเวลา", "即将到期", "まもなく期限切れ", "ينتهي قريباً" },
            ["remHmFmt"] = new[] { "{0}시간 {1}분 남음", "{0}h {1}m left", "เหลือ {0}ชม {1}น", "剩余 {0}小时 {1}分", "残り {0}時間 {1}分", "متبقٍ {0}س {1}د" },
            ["remMFmt"] = new[] { "{0}분 남음", "{0}m left", "เหลือ {0}น", "剩余 {0}分", "残り {0}分", "متبقٍ {0}د" },
            ["asTitle"] = new[] { "알람 설정", "Alert settings", "ตั้งค่าการแจ้งเตือน", "提醒设置", "通知設定", "إعدادات التنبيه" },
            ["asVolFmt"] = new[] { "볼륨: {0}%", "Volume: {0}%", "ระดับเสียง: {0}%", "音量: {0}%", "音量: {0}%", "مستوى الصوت: {0}%" },
            ["asAlarm"] = new[] { "알람", "Alert", "แจ้งเตือน", "提醒", "通知", "تنبيه" },
            ["asVib"] = new[] { "진동", "Vibrate", "สั่น", "振动", "バイブ", "اهتزاز" },
            ["asPick"] = new[] { "소리 선택", "Pick sound", "เลือกเสียง", "选择声音", "音を選択", "اختر الصوت" },
            ["asTest"] = new[] { "테스트", "Test", "ทดสอบ", "测试", "テスト", "اختبار" },
            ["asPickTtlFmt"] = new[] { "{0} 알림음", "{0} sound", "เสียง {0}", "{0} 提示音", "{0} の音", "صوت {0}" },
            ["asPickFail"] = new[] { "소리 선택기를 열 수 없습니다", "Can't open sound picker", "เปิดตัวเลือกเสียงไม่ได้", "无法打开声音选择器", "音の選択画面を開けません", "تعذّر فتح أداة اختيار الصوت" },
            ["asSaved"] = new[] { "알림음 저장됨", "Sound saved", "บันทึกเสียงแล้ว", "提示音已保存", "音を保存しました", "تم حفظ الصوت" },
            ["asDefault"] = new[] { "기본음", "Default sound", "เสียงเริ่มต้น", "默认声音", "デフォルト音", "الصوت الافتراضي" },
            ["alTreasure"] = new[] { "보물", "Treasure", "สมบัติ", "宝物", "宝", "كنز" },
            ["alGift"] = new[] { "행운의 선물", "Lucky gift", "ของขวัญนำโชค", "幸运礼物", "ラッキーギフト", "هدية الحظ" },
            ["alShield"] = new[] { "실드 만료", "Shield expiring", "โล่ใกล้หมด", "护盾到期", "シールド期限切れ", "انتهاء الدرع" },
            ["asAlarmsSec"] = new[] { "알람 종류", "Alert types", "ชนิดการแจ้งเตือน", "提醒类型", "通知の種類", "أنواع التنبيه" },
            ["secOverlay"] = new[] { "게임 위 도우미", "In-game overlay", "ตัวช่วยบนเกม", "游戏悬浮助手", "ゲーム上オーバーレイ", "تراكب داخل اللعبة" },
            ["ovOpacity"] = new[] { "투명도", "Opacity", "ความทึบ", "不透明度", "不透明度", "الشفافية" },
            ["ovSize"] = new[] { "좌우 폭", "Width", "ความกว้าง", "宽度", "幅", "العرض" },
            ["ovHeight"] = new[] { "상하 높이", "Height", "ความสูง", "高度", "高さ", "الارتفاع" },
            ["ovLock"] = new[] { "잠금 (터치 통과)", "Lock (tap-through)", "ล็อก (แตะทะลุ)", "锁定 (触摸穿透)", "ロック (タップ透過)", "قفل (تمرير اللمس)" },
            ["secRouting"] = new[] { "수집 라우팅", "Collection routing", "การกำหนดเส้นทางเก็บข้อมูล", "收集路由", "収集ルーティング", "توجيه الجمع" },
            ["rtTitle"] = new[] { "게임 다중 실행 · 보안폴더", "Multiple game instances · Secure Folder", "เล่นหลายไอดี · Secure Folder", "游戏多开 · 安全文件夹", "ゲーム多重起動 · セキュアフォルダ", "تشغيل نسخ متعددة للعبة · Secure Folder" },
            ["rtDesc"] = new[] { "기본은 라스트워 앱만 VPN을 통과시켜 나머지 앱·인터넷은 건드리지 않습니다. 복제앱·멀티 계정으로 라스트워를 2개 이상 돌린다면 아래를 켜세요.", "By default only the Last War app goes through the VPN, leaving other apps and your internet untouched. Turn this on if you run 2+ Last War instances via app cloning / multiple accounts.", "ค่าเริ่มต้นให้เฉพาะแอป Last War ผ่าน VPN ไม่ยุ่งกับแอปอื่นและอินเทอร์เน็ต เปิดตัวเลือกนี้หากคุณเล่น Last War ตั้งแต่ 2 ไอดีขึ้นไปด้วยแอปโคลน/หลายบัญชี", "默认仅 Last War 应用通过 VPN，不影响其他应用和网络。若你通过应用分身/多账号运行 2 个以上 Last War，请开启此项。", "デフォルトでは Last War アプリのみが VPN を通り、他のアプリやインターネットには影響しません。アプリのクローン/複数アカウントで Last War を2つ以上起動している場合はこれをオンにしてください。", "افتراضياً يمرّ تطبيق Last War فقط عبر VPN دون المساس بالتطبيقات الأخرى أو الإنترنت. فعّل هذا إذا كنت تشغّل نسختين أو أكثر من Last War عبر استنساخ التطبيق / حسابات متعددة." },
            ["rtAll"] = new[] { "모든 앱 라우팅 (복제·멀티 실행 수집)", "Route all apps (collect cloned/multi instances)", "กำหนดเส้นทางทุกแอป (เก็บข้อมูลโคลน/หลายไอดี)", "路由所有应用 (收集分身/多开实例)", "すべてのアプリをルーティング (クローン/多重起動を収集)", "توجيه كل التطبيقات (جمع النسخ المستنسخة/المتعددة)" },
            ["rtNote"] = new[] { "· 변경 후 수집을 껐다 켜야 적용됩니다.\n· 삼성 보안폴더 안의 게임은 이 설정으로도 안 잡혀요 — 보안폴더 안에도 수집기를 설치해 실행해야 합니다(별도 프로필).", "· Toggle takes effect after you stop and start collection.\n· Games inside Samsung Secure Folder are NOT captured even with this on — install & run the collector inside Secure Folder too (separate profile).", "· มีผลหลังจากหยุดแล้วเริ่มเก็บข้อมูลใหม่\n· เกมใน Samsung Secure Folder จะไม่ถูกเก็บแม้เปิดตัวเลือกนี้ — ต้องติดตั้งและเปิดตัวเก็บข้อมูลใน Secure Folder ด้วย (โปรไฟล์แยก)", "· 更改后需停止再开始收集才会生效。\n· 即使开启此项，三星安全文件夹内的游戏也不会被捕获 — 需在安全文件夹内也安装并运行收集器（独立配置文件）。", "· 変更後、収集を停止してから再開すると反映されます。\n· この設定をオンにしても Samsung セキュアフォルダ内のゲームは捕捉されません — セキュアフォルダ内にも収集器をインストールして実行してください（別プロフィール）。", "· يسري التغيير بعد إيقاف الجمع ثم بدئه من جديد.\n· الألعاب داخل Samsung Secure Folder لا يتم التقاطها حتى مع تفعيل هذا — ثبّت وشغّل الجامع داخل Secure Folder أيضاً (ملف تعريف منفصل)." },
            ["svcChannel"] = new[] { "Last War Collector", "Last War Collector", "Last War Collector", "Last War Collector", "Last War Collector", "Last War Collector" },
            ["svcTitle"] = new[] { "Last War 수집기", "Last War Collector", "ตัวเก็บข้อมูล Last War", "Last War 收集器", "Last War コレクター", "جامع Last War" },
            ["svcText"] = new[] { "게임 데이터 수집 중 (읽기 전용)", "Collecting game data (read-only)", "กำลังเก็บข้อมูลเกม (อ่านอย่างเดียว)", "正在收集游戏数据（只读）", "ゲームデータ収集中（読み取り専用）", "جارٍ جمع بيانات اللعبة (للقراءة فقط)" },
            ["svcHealthOk"] = new[] { "수집 중 · 프레임 {0} (읽기 전용)", "Collecting · {0} frames (read-only)", "กำลังเก็บ · {0} เฟรม (อ่านอย่างเดียว)", "收集中 · {0} 帧（只读）", "収集中 · {0} フレーム（読み取り専用）", "جارٍ الجمع · {0} إطار (للقراءة فقط)" },
            ["svcHealthWait"] = new[] { "게임 신호 대기 중 — 게임을 켜고 월드맵을 움직여 주세요", "Waiting for game data — open the game and move the world map", "รอสัญญาณเกม — เปิดเกมแล้วเลื่อนแผนที่โลก", "等待游戏信号 — 请打开游戏并移动世界地图", "ゲーム信号を待機中 — ゲームを開いてワールドマップを動かしてください", "بانتظار إشارة اللعبة — افتح اللعبة وحرّك خريطة العالم" },
            ["svcHealthNoTraffic"] = new[] { "트래픽 없음 — 게임 접속을 확인하세요 (자동 재연결 시도 중)", "No traffic — check the game connection (auto-reconnecting)", "ไม่มีทราฟฟิก — ตรวจสอบการเชื่อมต่อเกม (กำลังเชื่อมต่อใหม่)", "无流量 — 请检查游戏连接（正在自动重连）", "トラフィックなし — ゲーム接続を確認してください（自動再接続中）", "لا حركة بيانات — تحقق من اتصال اللعبة (جارٍ إعادة الاتصال تلقائياً)" },
            ["svcHealthNative"] = new[] { "수집 엔진 로드 실패 — 앱을 재설치해 주세요", "Collector engine failed to load — please reinstall the app", "โหลดเอนจินล้มเหลว — กรุณาติดตั้งแอปใหม่", "收集引擎加载失败 — 请重新安装应用", "収集エンジンの読み込みに失敗 — アプリを再インストールしてください", "فشل تحميل محرك الجمع — يرجى إعادة تثبيت التطبيق" },
            ["evReconnect"] = new[] { "수집이 멈춰 재연결을 시도합니다", "Collection stalled — reconnecting", "การเก็บหยุด — กำลังเชื่อมต่อใหม่", "收集已停滞 — 正在重连", "収集が停止 — 再接続します", "توقف الجمع — جارٍ إعادة الاتصال" },
            ["evResume"] = new[] { "수집이 꺼져 있어 자동으로 다시 시작합니다", "Collector was off — auto-restarting", "ตัวเก็บปิดอยู่ — เริ่มใหม่อัตโนมัติ", "收集已关闭 — 正在自动重启", "収集がオフでした — 自動的に再起動します", "كان الجمع متوقفاً — إعادة التشغيل تلقائياً" },
            ["tamperToast"] = new[] { "앱 무결성 확인 실패 — 수집이 비활성화되었습니다. 공식 APK를 설치하세요.", "App integrity check failed — collecting disabled. Install the official APK.", "ตรวจสอบความสมบูรณ์ล้มเหลว — ปิดการเก็บข้อมูล ติดตั้ง APK ทางการ", "应用完整性校验失败 — 收集已禁用。请安装官方 APK。", "アプリの整合性チェックに失敗 — 収集を無効化しました。公式 APK をインストールしてください。", "فشل فحص سلامة التطبيق — تم تعطيل الجمع. ثبّت APK الرسمي." },
            ["myChar"] = new[] { "내 캐릭터", "My character", "ตัวละครของฉัน", "我的角色", "自分のキャラ", "شخصيتي" },
            ["gateLocked"] = new[] { "수집을 시작하면 사용할 수 있어요", "Start collecting to use this", "เริ่มเก็บข้อมูลก่อนจึงใช้ได้", "开始收集后即可使用", "収集を開始すると使えます", "ابدأ الجمع لاستخدام هذا" },
            ["navBattery"] = new[] { "배터리 최적화 제외", "Battery unrestricted", "ยกเว้นประหยัดแบต", "电池优化豁免", "電池最適化の除外", "استثناء تحسين البطارية" },
            ["batOnSub"] = new[] { "제한 안 함 · 백그라운드 유지됨", "Unrestricted · keeps running", "ไม่จำกัด · ทำงานต่อเนื่อง", "不受限制 · 后台保持运行", "制限なし · バックグラウンド維持", "غير مقيّد · يستمر في الخلفية" },
            ["batOffSub"] = new[] { "탭하여 제한 해제 (상시 수집 안정)", "Tap to allow (keeps collector alive)", "แตะเพื่ออนุญาต (เก็บข้อมูลต่อเนื่อง)", "点击解除限制 (保持收集稳定)", "タップで制限解除 (収集を安定維持)", "اضغط للسماح (يُبقي الجامع نشطاً)" },
            ["bootResumeText"] = new[] { "탭하여 수집을 다시 시작하세요", "Tap to resume collecting", "แตะเพื่อเก็บข้อมูลต่อ", "点击以恢复收集", "タップして収集を再開", "اضغط لاستئناف الجمع" },
        };
    }
}
