// Stand-in for the game's level data and round services (the game cannot be had here): moons (SelectableLevel)
// with their enemy lists, item lists, the clock (TimeOfDay), the map services (RoundManager) and the HUD.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public bool planetHasTime = true, lockedForDemo;
    public GameObject planetPrefab;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
}

public class WeatherEffect
{
    public GameObject effectObject;
}

// The clock runs while the ship is landed on a moon with time: one unit a second, a day is DayLength.
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    internal const float DayLength = 700f;
    public float globalTime;
    public int daysUntilDeadline = 3;
    public float timeUntilDeadline = 3 * DayLength;
    public WeatherEffect[] effects;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipHasLanded && !round.shipIsLeaving && round.currentLevel != null && round.currentLevel.planetHasTime)
        {
            globalTime = Mathf.Min(globalTime + Time.deltaTime, DayLength);
            timeUntilDeadline = Mathf.Max(0f, timeUntilDeadline - Time.deltaTime);
        }
    }

    // Leaving a moon ends the day.
    internal void EndDay()
    {
        daysUntilDeadline = Mathf.Max(0, daysUntilDeadline - 1);
        timeUntilDeadline = daysUntilDeadline * DayLength;
        globalTime = 0f;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public GameObject breakTreePrefab, mapPropsContainer;
    public AudioClip breakTreeAudio1, breakTreeAudio2;
    // The landed moon's main entrance; null in orbit.
    internal Transform mainEntrance;

    private void Awake()
    {
        Instance = this;
    }

    // Zero when there is no moon (and so no entrance).
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        RoundManager round = Instance;
        return round != null && round.mainEntrance != null ? round.mainEntrance.position : Vector3.zero;
    }
}

public enum ScreenShakeType
{
    Small,
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    internal bool hudHidden;
    internal int shakes;

    private void Awake()
    {
        Instance = this;
    }

    public void HideHUD(bool hide)
    {
        hudHidden = hide;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        shakes++;
    }
}
