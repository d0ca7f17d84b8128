// Stand-in for the game's scenes and assets (the game cannot be had here): builds the ship scene (the ship at the
// origin with its floor, spawn points, four player bodies and the round's services), a moon scene per landing (flat
// ground at y 0 reaching 50 km each way, trees on layer 25, a rock, the main entrance, an enemy or two) and, once, the
// assets (the levels, enemy and item prefabs, a turret, the terminal's font, the explosion) that live outside any scene.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class World
{
    private static readonly string[] MoonNames = { "41 Alpha", "22 Birch", "7 Cedar", "85 Dune", "12 Ember" };
    private const int LockedMoon = 3, HiddenMoon = 4;
    private static SelectableLevel[] levels;
    private static AllItemsList items;
    private static GameObject explosion;

    internal static void LoadShip()
    {
        Scene scene = SceneManager.LoadScene("SampleSceneRelay");
        MakeAssets();
        Transform ship = new GameObject("HangarShip").transform;
        GameObject floor = Child("ShipInside", ship, Vector3.zero).gameObject;
        floor.layer = LayerMask.NameToLayer("Room");
        BoxCollider box = floor.AddComponent<BoxCollider>();
        box.size = new Vector3(12f, 0.4f, 8f);
        box.center = new Vector3(0f, -0.2f, 0f);

        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.shipScene = scene;
        round.levels = levels;
        round.currentLevel = levels[0];
        round.allItemsList = items;
        round.elevatorTransform = ship;
        round.playersContainer = new GameObject("PlayersContainer").transform;
        round.playersMask = LayerMask.GetMask("Player");
        round.explosionPrefab = explosion;
        round.playerHitGroundHard = Clip("FallDamage", 0.3f, 90f);
        round.playerHitGroundSoft = Clip("LandOnGround", 0.15f, 140f);
        QuickMenuManager quickMenu = new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();
        round.playerSpawnPositions = new Transform[4];
        round.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            round.playerSpawnPositions[i] = Child("PlayerSpawnPosition (" + i + ")", ship, new Vector3(-3f + 2f * i, 0f, 1.5f));
            round.allPlayerScripts[i] = MakePlayer(i, round.playersContainer, quickMenu);
        }

        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        TimeOfDay time = new GameObject("TimeAndWeather").AddComponent<TimeOfDay>();
        time.effects = new[] { new WeatherEffect { effectObject = Shape("RainParticleContainer", time.transform, PrimitiveType.Quad, Vector3.up * 20f, Vector3.one * 40f) } };
        Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();
        List<SelectableLevel> listed = new List<SelectableLevel>(levels);
        listed.RemoveAt(HiddenMoon);
        terminal.moonsCatalogueList = listed.ToArray();
        round.Connect(NetworkManager.Singleton);
    }

    // Where a slot nobody plays waits: far below the ground.
    internal static Vector3 Away(int slot)
    {
        return new Vector3(slot * 4f, -500f, 0f);
    }

    private static PlayerControllerB MakePlayer(int slot, Transform container, QuickMenuManager quickMenu)
    {
        GameObject body = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
        body.layer = LayerMask.NameToLayer("Player");
        body.transform.SetParent(container, false);
        body.transform.position = Away(slot);
        CharacterController controller = body.AddComponent<CharacterController>();
        controller.radius = 0.4f;
        controller.height = 2.2f;
        controller.center = new Vector3(0f, 1.1f, 0f);
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.thisController = controller;
        player.playerUsername = "Player #" + slot;
        player.playerClientId = (ulong)slot;
        player.isHostPlayerObject = slot == 0;
        player.quickMenuManager = quickMenu;
        player.movementAudio = body.AddComponent<AudioSource>();
        player.cameraContainerTransform = Child("CameraContainer", body.transform, new Vector3(0f, 2f, 0f));
        player.gameplayCamera = Child("MainCamera", player.cameraContainerTransform, Vector3.zero).gameObject.AddComponent<Camera>();
        player.gameplayCamera.enabled = false;
        player.localVisor = Child("PlayerVisor", player.cameraContainerTransform, Vector3.zero);
        Shape("VisorGlass", player.localVisor, PrimitiveType.Quad, new Vector3(0f, 0f, 0.12f), new Vector3(0.3f, 0.2f, 1f));
        player.usernameBillboard = Child("PlayerNameCanvas", body.transform, new Vector3(0f, 2.6f, 0f));
        Transform model = Child("ScavengerModel", body.transform, Vector3.zero);
        player.thisPlayerModel = Child("LOD1", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelLOD1 = Child("LOD2", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelLOD2 = Child("LOD3", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms = Child("ScavengerModelArms", player.cameraContainerTransform, new Vector3(0f, -0.4f, 0.2f))
            .gameObject.AddComponent<SkinnedMeshRenderer>();
        return player;
    }

    // The landed moon: its own scene, made active. The ship stands at the origin on the ground.
    internal static Scene LoadMoon(SelectableLevel level)
    {
        Scene moon = SceneManager.CreateScene(level.PlanetName);
        SceneManager.SetActiveScene(moon);
        BoxCollider ground = new GameObject("Ground").AddComponent<BoxCollider>();
        ground.size = new Vector3(100000f, 2f, 100000f);
        ground.center = new Vector3(0f, -1f, 0f);

        // Tall narrow trees around the ship, placed by the level's own seed; and one wide rock on the same layer.
        int terrain = LayerMask.NameToLayer("Terrain");
        System.Random random = new System.Random(level.levelID + 1);
        Transform trees = new GameObject("Trees").transform;
        for (int i = 0; i < 14; i++)
        {
            Vector3 at = Quaternion.Euler(0f, i * 137.5f + random.Next(0, 40), 0f) * Vector3.forward * (25f + 90f * (float)random.NextDouble());
            Transform tree = Child("tree (" + i + ")", trees, at);
            tree.gameObject.layer = terrain;
            CapsuleCollider trunk = tree.gameObject.AddComponent<CapsuleCollider>();
            trunk.height = 8f + 6f * (float)random.NextDouble();
            trunk.center = new Vector3(0f, trunk.height / 2f, 0f);
        }
        GameObject rock = new GameObject("RockOutcrop");
        rock.layer = terrain;
        rock.transform.position = new Vector3(-60f, 0f, 70f);
        BoxCollider rockBox = rock.AddComponent<BoxCollider>();
        rockBox.size = new Vector3(30f, 4f, 24f);
        rockBox.center = new Vector3(0f, 2f, 0f);

        Transform entrance = new GameObject("EntranceTeleportA").transform;
        entrance.position = new Vector3(70f, 0f, 50f + 10f * level.levelID);
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            round.mainEntrance = entrance;
            round.mapPropsContainer = new GameObject("mapPropsContainer");
        }
        Spawn(level.OutsideEnemies, new Vector3(40f, 0f, 30f));
        Spawn(level.DaytimeEnemies, new Vector3(-35f, 0f, 45f));
        return moon;
    }

    private static void Spawn(List<SpawnableEnemyWithRarity> list, Vector3 at)
    {
        if (list == null || list.Count == 0 || list[0].enemyType == null || list[0].enemyType.enemyPrefab == null)
        {
            return;
        }
        GameObject copy = Object.Instantiate(list[0].enemyType.enemyPrefab, at, Quaternion.identity);
        EnemyAI enemy = copy.GetComponent<EnemyAI>();
        foreach (EnemyAICollisionDetect detect in copy.GetComponentsInChildren<EnemyAICollisionDetect>(true))
        {
            detect.mainScript = enemy;
        }
    }

    // The levels, enemy types and items, made once and kept outside any scene.
    private static void MakeAssets()
    {
        if (levels != null)
        {
            return;
        }
        EnemyType puma = Enemy<PumaAI>("Puma", 6, 1.2f), puffer = Enemy<PufferAI>("Puffer", 3, 0.8f), mech = Enemy<RadMechAI>("RadMech", 20, 4f);
        levels = new SelectableLevel[MoonNames.Length];
        for (int i = 0; i < levels.Length; i++)
        {
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = level.PlanetName = MoonNames[i];
            level.levelID = i;
            level.lockedForDemo = i == LockedMoon;
            GameObject planet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            planet.name = MoonNames[i] + " Planet";
            planet.MarkAsAsset();
            level.planetPrefab = planet;
            level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = i % 2 == 0 ? puma : mech });
            level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = puffer });
            levels[i] = level;
        }

        GameObject walkie = new GameObject("WalkieTalkie");
        WalkieTalkie device = walkie.AddComponent<WalkieTalkie>();
        device.startTransmissionSFX = new[] { Clip("WalkieTalkieOn", 0.12f, 1200f) };
        device.stopTransmissionSFX = new[] { Clip("WalkieTalkieOff", 0.12f, 800f) };
        Shape("WalkieBody", walkie.transform, PrimitiveType.Cube, new Vector3(0f, 0.09f, 0f), new Vector3(0.06f, 0.18f, 0.035f));
        Shape("WalkieAntenna", walkie.transform, PrimitiveType.Cylinder, new Vector3(0.02f, 0.22f, 0f), new Vector3(0.01f, 0.05f, 0.01f));
        walkie.MarkAsAsset();
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Walkie-talkie";
        item.spawnPrefab = walkie;
        items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList.Add(item);

        // The round's explosion: a burst of particles and a bang, playing when it is made.
        explosion = new GameObject("Explosion");
        explosion.AddComponent<ParticleSystem>();
        explosion.AddComponent<AudioSource>().clip = Clip("Blast", 1f, 55f);
        explosion.MarkAsAsset();

        GameObject turret = new GameObject("TurretContainer");
        turret.AddComponent<Turret>().firingSFX = Clip("TurretFire", 0.5f, 180f);
        turret.MarkAsAsset();

        Font font = new Font { name = "3270-Regular", material = new Material(Shader.Find("GUI/Text Shader")) };
        font.material.SetTexture("_MainTex", new Texture2D(256, 256));
    }

    // An enemy prefab: the body to see, and a trigger collider on layer Enemies to hit.
    private static EnemyType Enemy<T>(string name, int health, float size) where T : EnemyAI
    {
        GameObject root = new GameObject(name);
        T enemy = root.AddComponent<T>();
        enemy.enemyHP = health;
        Shape("Body", root.transform, PrimitiveType.Capsule, Vector3.up * size, Vector3.one * size);
        Transform hit = Child("Collision", root.transform, Vector3.zero);
        hit.gameObject.layer = LayerMask.NameToLayer("Enemies");
        BoxCollider box = hit.gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(size, 2f * size, size);
        box.center = Vector3.up * size;
        hit.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        root.MarkAsAsset();
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = name;
        type.enemyPrefab = root;
        return type;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    // Something to see and nothing to collide with.
    private static GameObject Shape(string name, Transform parent, PrimitiveType type, Vector3 localPosition, Vector3 scale)
    {
        GameObject shape = GameObject.CreatePrimitive(type);
        shape.name = name;
        Object.DestroyImmediate(shape.GetComponent<Collider>());
        shape.transform.SetParent(parent, false);
        shape.transform.localPosition = localPosition;
        shape.transform.localScale = scale;
        return shape;
    }

    // A short fading tone.
    private static AudioClip Clip(string name, float seconds, float pitch)
    {
        const int Rate = 44100;
        float[] samples = new float[(int)(seconds * Rate)];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * pitch * i / Rate) * (1f - (float)i / samples.Length);
        }
        AudioClip clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
