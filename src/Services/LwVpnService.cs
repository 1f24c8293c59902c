/*
 * Runs the collector as a foreground VPN service. A start first checks for a stop request, a
 * sticky restart that should not resume and the integrity state; it then builds the tun interface,
 * starts the alert, map and overlay helpers, starts the local SOCKS relay and then the native
 * tun2socks bridge pointed at it. The static Running and Health fields are shared with the rest of
 * the app, and a main-looper timer re-derives Health from frame and traffic counters every 12
 * seconds. Teardown, reached by STOP, revocation or destruction, stops everything in reverse
 * dependency order.
 */
using System;
using System.Net.Sockets;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using LastWar.Collector.Collector;
using LastWar.Collector.Lists;
using LastWar.Collector.Security;
using LastWar.Collector.Socks;
namespace LastWar.Collector.Services
{
    /// <summary>콜렉터 VPN 서비스. 게임 앱 트래픽을 tun → tun2socks → 로컬 SOCKS 릴레이로 돌려 수집한다.</summary>
    [Service(Exported = false,
        Permission = "android.permission.BIND_VPN_SERVICE",
        ForegroundServiceType = ForegroundService.TypeSpecialUse)]
    [IntentFilter(new[] { "android.net.VpnService" })]
    public sealed class LwVpnService : VpnService
    {
        private const string TAG = "LWCollector";
        private const string ChannelId = "lw_collector";
        // Also used by RefreshNotif, so health updates replace the foreground notification instead
        // of adding a new one.
        private const int NotifId = 1;

        private ParcelFileDescriptor? _tun;
        private SocksRelay? _relay;
        // The relay listens on this loopback port and tun2socks is pointed at the same value.
        private const int SocksPort = 10808;
        private NotificationManager? _nm;
        private Handler? _mon;
        private Action? _monTick;       // RemoveCallbacks 대상(람다 인스턴스 유지)
        private const long MonitorMs = 12_000;   // 모니터 주기
        private const long FreshFramesMs = 20_000; // 이 시간 내 프레임 증가 = 정상 수집
        // Frame count at the last time it grew, compared on each tick to detect growth.
        private long _lastFrames;
        private long _lastFramesGrowMs;
        private bool _everHadFrames;
        private bool _tunV6;            // fd00::2/::0 등록 성공 여부
        private bool _diagV6Underlay;    // 망에 글로벌 IPv6가 있어 ::/0 라우팅·fd00::2 시도
        private bool _tunScoped;        // 라우팅·DNS가 게임 앱에만 한정됐는지(미한정=전체 라우팅)
        private CollectHealth? _lastReportedHealth; // 상태 변화(Info 경유) 알림을 중복 없이 1회

        // 라스트워 패키지. 매칭 앱에만 라우팅.
        private static readonly string[] GamePackages = new[] { "com.fun.lastwar.gp", "com.fun.lastwar" };

        private const int MtuPrimary = 1500, MtuFallback = 1280; // 1280=IPv6 최소 MTU(폴백)

        // Volatile because the service, the monitor tick and other threads read them without
        // locks.
        public static volatile bool Running;
        public static volatile CollectHealth Health = CollectHealth.Starting; // UI가 자가진단에 표시

        public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
        {
            Alarms.AlarmPrefs.Init(this);
            Loc.Sync();

            // 사용자가 끄기 버튼으로 중지
            if (intent?.Action == "STOP")
            {
                Teardown();
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            // 시스템 재기동(START_STICKY)으로 intent==null이면: 직전 세션에서 실제 수집 중이었을 때만 이어서 시작
            // (사용자가 껐다/첫 실행은 재기동 안 함)
            if (intent == null && !Alarms.AlarmPrefs.WasCollecting)
            {
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            // 무결성 검증은 수집 시작 전에 수행한다(부팅/시스템 재기동 시에도).
            Integrity.Init(this);
            Health = CollectHealth.Starting;
            // Foreground starts before the blocked check because a service launched with
            // StartForegroundService must call startForeground promptly, even when it is about to
            // stop.
            StartForeground();
            if (Integrity.Blocked)
            {
                Android.Util.Log.Error(TAG, "integrity blocked — collector not started");
                Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, "무결성 차단 — 수집 불가(재설치 필요)");
                Running = false;
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            // A repeated start first releases what the running one holds (tun, relay, bridge), so
            // the new relay can bind its port again.
            Teardown();
            // Null means every MTU and IPv6 combination failed to establish.
            _tun = BuildTun();
            if (_tun == null)
            {
                Android.Util.Log.Error(TAG, "tun establish 실패");
                Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, "tun 생성 실패 — 이 기기에서 VPN 인터페이스를 세울 수 없음(다른 VPN/기기 제한 확인)");
                Running = false;
                StopSelf();
                return StartCommandResult.NotSticky;
            }
            Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, $"tun 준비됨 (MTU={_tunMtu}, IPv6={(_tunV6 ? "켜짐" : "꺼짐")}[망IPv6={(_diagV6Underlay ? "있음" : "없음")}], 라우팅={(_tunScoped ? "게임만" : "전체")})");
            if (!_tunScoped) Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info,
                Alarms.AlarmPrefs.RouteAllApps
                    ? "전체 앱 라우팅(설정) — 복제앱/멀티 계정 라스트워도 수집합니다"
                    : "⚠ 게임 앱을 못 찾아 전체 라우팅으로 동작 중 — 라스트워가 설치돼 있는지 확인하세요");
            DiagnoseDns();

            var extDir = GetExternalFilesDir(null) ?? FilesDir;
            // Falls back to internal storage when external files storage is unavailable.
            CollectorEngine.DumpDir = extDir?.AbsolutePath;

            Api.Push.ConfigureLive("https://api.stats-board.example", 10);
            Alarms.AlarmSound.Init(this);
            Alarms.Notifier.Init(this);
            // StopShieldWatch in Teardown is its counterpart.
            Alarms.AlarmEngine.StartShieldWatch();   // 백그라운드 방패 감시
            MapList.Init(this);
            if (Alarms.AlarmPrefs.OverlayOn && Android.Provider.Settings.CanDrawOverlays(this))
                OverlayController.Show(this);

            // SOCKS 릴레이를 tun2socks보다 먼저 기동.
            // 각 SOCKS 릴레이 소켓이 VPN을 빠져나가도록 Protect.
            _relay = new SocksRelay(SocksPort,
                (sock) => { try { return Protect((int)sock.Handle.ToInt64()); } catch { return false; } });
            // The relay must be listening before tun2socks starts forwarding to its port.
            _relay.Start();
            Tun2Socks.Start(_tun.Fd, "127.0.0.1", SocksPort, _tunMtu);

            Running = true;
            Android.Util.Log.Info(TAG, "collector VPN up");
            Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, "터널 가동 — 게임 화면(월드맵/랭킹)을 열면 수집 시작");
            StartMonitor();
            // Sticky makes the system restart the service with a null intent, which the
            // WasCollecting check above handles.
            return StartCommandResult.Sticky;
        }

        private int _tunMtu = MtuPrimary;

        // Tries configurations from most to least capable and keeps the first that establishes:
        // with global IPv6 the order is v6/1500, v6/1280, v4/1500, v4/1280; without it only the
        // two v4 ones. The chosen MTU, IPv6 state and scoping are stored for the status message
        // and tun2socks.
        private ParcelFileDescriptor? BuildTun()
        {
            // 설정상 전체 라우팅이 아니면 게임 앱에만 tun을 한정한다.
            bool routeAll = Alarms.AlarmPrefs.RouteAllApps;
            // 망에 글로벌 IPv6가 있으면 fd00::2·::/0을 먼저 시도(실패 시 v4-only로 폴백).
            bool v6Underlay = HasUnderlyingIPv6();
            _diagV6Underlay = v6Underlay;
            foreach (bool useV6 in v6Underlay ? new[] { true, false } : new[] { false })
            foreach (int mtu in new[] { MtuPrimary, MtuFallback })
            {
                try
                {
                    var b = new Builder(this)
                        .SetSession("LastWar Collector")
                        .SetMtu(mtu)
                        .AddAddress("10.0.0.2", 32)
                        .AddDnsServer("1.1.1.1")
                        .AddRoute("0.0.0.0", 0);
                    if (useV6)
                    {
                        const string v6 = "fd00::2";
                        b = b.AddAddress(v6, 128)
                             .AddRoute("::", 0)
                             .AddDnsServer("2606:4700:4700::1111");
                    }
                    int allowedN = 0;
                    if (!routeAll) foreach (var pkg in GamePackages)
                        { try { b.AddAllowedApplication(pkg); allowedN++; } catch { } }
                    bool scoped = allowedN > 0;
                    // Android does not allow allowed and disallowed apps in one builder, so the
                    // app excludes itself only when nothing was scoped and all traffic is routed.
                    if (!scoped)
                    {
                        // 전체 라우팅 시 자기 앱은 tun에서 제외
                        try { b.AddDisallowedApplication(PackageName!); } catch { }
                    }
                    // Establish returns null when the app lacks VPN consent, in which case the
                    // next combination is tried.
                    var fd = b.Establish();
                    if (fd != null)
                    {
                        _tunMtu = mtu;
                        _tunV6 = useV6;
                        _tunScoped = scoped;
                        return fd;
                    }
                    Android.Util.Log.Warn(TAG, $"tun establish null (mtu={mtu} v6={useV6} scoped={scoped})");
                }
                catch (Exception ex) { Android.Util.Log.Error(TAG, $"tun build mtu={mtu} v6={useV6}: " + ex.Message); }
            }
            return null;
        }

        /// <summary>개인 DNS(Private DNS) 설정 진단. 특정 서버 지정(hostname)이면 경고한다.</summary>
        private void DiagnoseDns()
        {
            try
            {
                var res = ContentResolver!;
                // The settings are read as strings and an unset key becomes "", which the switch
                // reports as unsupported.
                string mode = Android.Provider.Settings.Global.GetString(res, "private_dns_mode") ?? "";
                string host = Android.Provider.Settings.Global.GetString(res, "private_dns_specifier") ?? "";
                string desc = mode switch
                {
                    "off" => "끔",
                    "opportunistic" => "자동",
                    "hostname" => "지정(" + host + ")",
                    "" => "미지원(구버전 안드로이드)",
                    _ => mode
                };
                Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, "개인 DNS(Private DNS): " + desc);
                if (mode == "hostname")
                    Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info,
                        "⚠ '개인 DNS'가 특정 서버로 지정돼 있어요 — 수집/인터넷이 안 되면 "
                        + "설정 > 연결 > 개인 DNS 를 '자동' 또는 '끔'으로 바꿔 시도해 보세요");
            }
            catch (Exception ex) { Android.Util.Log.Warn(TAG, "dns diag: " + ex.Message); }
        }

        /// <summary>현재 활성 네트워크에 글로벌 IPv6(링크로컬·루프백 제외)가 있으면 true. 판정 불가면 false(안전한 v4-only).</summary>
        private bool HasUnderlyingIPv6()
        {
            try
            {
                var cm = GetSystemService(ConnectivityService) as ConnectivityManager;
                var net = cm?.ActiveNetwork;
                if (net == null) return false;
                var lp = cm!.GetLinkProperties(net);
                // A global IPv6 address must be non-link-local, non-loopback and non-wildcard; any
                // error counts as no IPv6.
                if (lp?.LinkAddresses == null) return false;
                foreach (var la in lp.LinkAddresses)
                {
                    if (la?.Address is Java.Net.Inet6Address v6
                        && !v6.IsLinkLocalAddress && !v6.IsLoopbackAddress && !v6.IsAnyLocalAddress)
                        return true;
                }
            }
            catch (Exception ex) { Android.Util.Log.Warn(TAG, "v6 detect: " + ex.Message); }
            return false;
        }

        /// <summary>수집 건강 모니터: VPN이 켜져 있어도 프레임이 실제로 쌓이지 않을 수 있다
        /// (예: tun 패킷이 게임 포트에 도달하지 않음). 알림과 로그로 드러낸다.</summary>
        private void StartMonitor()
        {
            // Counters restart from the current totals so frames from before this start are not
            // treated as growth.
            _lastFrames = CollectorEngine.TotalFrames;
            _lastFramesGrowMs = NowMs();
            _everHadFrames = false;
            _mon ??= new Handler(Looper.MainLooper!);
            // The delegate is created once, so RemoveCallbacks and every later PostDelayed use the
            // same instance.
            _monTick ??= MonitorTick;
            // 중복 Post 방지 — 기존 콜백 제거 후 다시 예약
            _mon.RemoveCallbacks(_monTick);
            _mon.PostDelayed(_monTick, MonitorMs);
        }

        private void MonitorTick()
        {
            // After Teardown sets Running to false a pending tick returns without reposting, which
            // ends the chain.
            if (!Running) return;
            long now = NowMs();
            long frames = CollectorEngine.TotalFrames;
            var stats = Tun2Socks.Stats();
            // The fourth value of the native stats is used as the amount of traffic forwarded to
            // SOCKS.
            ulong toSocks = stats.Item4;
            bool tunRunning = Tun2Socks.IsRunning;

            if (frames > _lastFrames) { _lastFrames = frames; _lastFramesGrowMs = now; _everHadFrames = true; }

            // 네이티브(.so)가 가동되지 않으면 수집 불가
            CollectHealth h;
            // Order decides the case: frames that grew 5 s ago give Collecting even if other
            // checks would fail; a dead bridge gives NativeFail; no frames ever with zero SOCKS
            // traffic gives NoTraffic; growth that stopped 25 s ago with the bridge up gives
            // WaitingGame.
            if (_everHadFrames && now - _lastFramesGrowMs < FreshFramesMs) h = CollectHealth.Collecting;
            else if (!tunRunning) h = CollectHealth.NativeFail;
            else if (!_everHadFrames) h = toSocks == 0 ? CollectHealth.NoTraffic : CollectHealth.WaitingGame;
            else h = CollectHealth.WaitingGame; // 한때 수집됨 → 접속 대기/재진입 대기

            Health = h;
            // 상태가 바뀐 경우에만 1회 안내 + Info 이벤트(로그·알림 탭에 남김)
            if (_lastReportedHealth != h)
            {
                _lastReportedHealth = h;
                string msg = h switch
                {
                    CollectHealth.Collecting => $"정상 수집 중 (프레임 {frames})",
                    CollectHealth.WaitingGame => "게임 트래픽 감지 — 게임 화면(월드맵/랭킹)을 열면 수집 시작",
                    CollectHealth.NoTraffic => "tun 트래픽 없음 — 게임 미접속이거나 tun 우회됨",
                    CollectHealth.NativeFail => "네이티브 브리지 미가동(.so) — 이 기기에서 수집 불가",
                    _ => "수집 시작 중",
                };
                Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, msg);
            }
            // The notification text is refreshed on every tick so the frame count stays current.
            RefreshNotif(h, frames);
            _mon?.PostDelayed(_monTick!, MonitorMs);
        }

        public override void OnDestroy() { Teardown(); base.OnDestroy(); }

        /// <summary>사용자가 다른 VPN을 시작하는 등 권한을 강제 회수했을 때.</summary>
        public override void OnRevoke()
        {
            Android.Util.Log.Warn(TAG, "VPN revoked");
            Teardown();
            StopSelf();
            base.OnRevoke();
        }

        // Every step is guarded on its own so one failure cannot skip the rest, and calling it
        // twice (revoke and then destroy) is harmless. tun2socks stops before the relay it
        // forwards to, and the tun descriptor closes last.
        private void Teardown()
        {
            Running = false;
            Health = CollectHealth.Starting;
            try { if (_mon != null && _monTick != null) _mon.RemoveCallbacks(_monTick); } catch { }  // 남은 지연 틱이 stopped 서비스에서 재스케줄하다 깨지지 않도록 정리
            try { OverlayController.Hide(); } catch { }
            try { Alarms.AlarmEngine.StopShieldWatch(); } catch { }
            try { Tun2Socks.Stop(); } catch { }
            try { _relay?.Stop(); } catch { }
            try { _tun?.Close(); } catch { }
            _tun = null;
        }

        private static long NowMs() => Java.Lang.JavaSystem.CurrentTimeMillis();

        private void StartForeground()
        {
            _nm = (NotificationManager)GetSystemService(NotificationService)!;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var ch = new NotificationChannel(ChannelId, Loc.T("svcChannel"), NotificationImportance.Low);
                _nm.CreateNotificationChannel(ch);
            }
            // Replaces the notification passed to startForeground; later text changes go through
            // RefreshNotif under the same id.
            StartForeground(NotifId, BuildNotif(Loc.T("svcText")));
        }

        private Notification BuildNotif(string text)
        {
            var b = (Build.VERSION.SdkInt >= BuildVersionCodes.O ? new Notification.Builder(this, ChannelId) : new Notification.Builder(this))
                .SetContentTitle(Loc.T("svcTitle"))
                .SetContentText(text)
                .SetStyle(new Notification.BigTextStyle().BigText(text)) // 진단 문구 전체 표시
                .SetSmallIcon(17301591)
                .SetOngoing(true);
            return b.Build();
        }

        private void RefreshNotif(CollectHealth h, long frames)
        {
            string text = h switch
            {
                CollectHealth.Collecting => Loc.F("svcHealthOk", frames),
                CollectHealth.WaitingGame => Loc.T("svcHealthWait"),
                CollectHealth.NoTraffic => Loc.T("svcHealthNoTraffic"),
                CollectHealth.NativeFail => Loc.T("svcHealthNative"),
                _ => Loc.T("svcText"),
            };
            // Notify errors are dropped so a notification failure cannot stop the monitor tick.
            try { _nm?.Notify(NotifId, BuildNotif(text)); } catch { }
        }
    }
}
