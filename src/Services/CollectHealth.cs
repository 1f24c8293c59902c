using Android.Util;
using LastWar.Collector.Sfs;

namespace LastWar.Collector.Services;

public enum CollectHealth
{
    Starting,     // 기동 직후, 판정 전
    Collecting,   // 정상 수집 중
    WaitingGame,  // 게임 로그인 대기 (정상)
    NoTraffic,    // 게임 로그인됐는데 패킷 안 옴
    NativeFail    // 패킷 옴 — 네이티브 TDR 실패 (핵심 장애)
}
