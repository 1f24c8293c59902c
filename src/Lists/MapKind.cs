using LastWar.Collector.Alarms;

namespace LastWar.Collector.Lists;

// 맵 오브젝트 = (위치, 카테고리). 지도에서 클릭한 종류만.
public enum MapKind
{
    Zombie,   // 좀비소굴
    Ghost,    // 유령
    Mission,  // 임무
    Shield,   // 보호막 (만료 알림)
    Resource, // 자원지
    Watch,    // 관찰
    Relic     // 유물
}
