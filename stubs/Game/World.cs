// Stand-in for the game starting a world: builds the game's prefabs from world.json, then ZNetScene,
// ZNet, ObjectDB and Game in the game's order, and a local player. Below it, the world's parts that
// only the add-on's in-game self test touches, each with the plainest body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public static class GameHost
{
    private class Data
    {
        public Dictionary<string, string> words { get; set; }
        public List<StationData> stations { get; set; }
        public Dictionary<string, string> items { get; set; }
        public List<CreatureData> creatures { get; set; }
    }
    private class StationData { public string prefab { get; set; } public string name { get; set; } public int extensions { get; set; } }
    private class CreatureData
    {
        public string prefab { get; set; }
        public string name { get; set; }
        public float health { get; set; }
        public string faction { get; set; }
        public string lands { get; set; }
        public bool boss { get; set; }
        public bool tame { get; set; }
        public string grows { get; set; }
        public bool flying { get; set; }
        public bool timed { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    private static GameObject s_container;
    private static readonly Dictionary<string, int> s_extensions = new Dictionary<string, int>();

    /// <summary>Starts a local world, in the game's order: the prefabs, Jotunn's vanilla-prefabs
    /// event, the network scene, ObjectDB.Awake, then Game.Start on the first frame, which spawns the
    /// local player.</summary>
    public static Player StartWorld(string playerName = "Tamer")
    {
        Data data;
        using (var s = typeof(GameHost).Assembly.GetManifestResourceStream("world.json"))
            data = JsonSerializer.Deserialize<Data>(s);
        var english = new Dictionary<string, string>(data.words);
        s_container = new GameObject("_Prefabs");
        s_container.SetActive(false);
        var prefabs = new List<GameObject>();
        var items = new List<GameObject>();

        foreach (var kv in data.items)
        {
            var go = Prefab(kv.Key);
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + kv.Key.ToLowerInvariant();
            shared.m_description = shared.m_name + "_description";
            shared.m_itemType = kv.Key.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ? 20 : 50;
            drop.m_itemData.m_dropPrefab = go;
            english[shared.m_name.Substring(1)] = kv.Value;
            english[shared.m_description.Substring(1)] = kv.Value + ", from the lands of Valheim.";
            items.Add(go);
        }
        foreach (var st in data.stations)
        {
            var go = Prefab(st.prefab);
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<CraftingStation>();
            station.m_name = "$piece_" + st.prefab.Replace("piece_", "");
            english[station.m_name.Substring(1)] = st.name;
            prefabs.Add(go);
            s_extensions[st.prefab] = st.extensions;
            for (int i = 1; i <= st.extensions; i++)
            {
                var ext = Prefab(st.prefab + "_ext" + i);
                ext.AddComponent<ZNetView>();
                ext.AddComponent<StationExtension>().m_craftingStation = station;
                prefabs.Add(ext);
            }
        }
        var spawners = new List<SpawnSystem.SpawnData>();
        var growing = new List<(Growup, string)>();
        foreach (var c in data.creatures)
        {
            var go = Prefab(c.prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = c.health;
            go.AddComponent<CapsuleCollider>().radius = c.radius;
            var ch = go.AddComponent<Character>();
            ch.m_name = "$enemy_" + c.prefab.ToLowerInvariant();
            ch.m_health = c.health;
            ch.m_faction = Enum.Parse<Character.Faction>(c.faction);
            ch.m_boss = c.boss;
            ch.m_flying = c.flying;
            english[ch.m_name.Substring(1)] = c.name;
            go.AddComponent<MonsterAI>();
            if (c.tame) go.AddComponent<Tameable>();
            if (c.grows != null) growing.Add((go.AddComponent<Growup>(), c.grows));
            if (c.timed) go.AddComponent<CharacterTimedDestruction>();
            if (c.lands != null)
                spawners.Add(new SpawnSystem.SpawnData { m_prefab = go, m_biome = c.lands.Split(',').Select(Enum.Parse<Heightmap.Biome>).Aggregate((a, b) => a | b) });
            prefabs.Add(go);
        }
        foreach (var (growup, adult) in growing) growup.m_grownPrefab = prefabs.First(p => p.name == adult);

        var player = Prefab("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().mass = 80f;
        player.AddComponent<CapsuleCollider>();
        var eye = new GameObject("Eye");
        eye.transform.SetParent(player.transform);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var p = player.AddComponent<Player>();
        p.m_name = "$player";
        p.m_faction = Character.Faction.Players;
        p.m_eye = eye.transform;
        prefabs.Add(player);
        Localization.AddWords("English", english);

        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        ZoneSystem.instance = new ZoneSystem();
        WorldGenerator.instance = new WorldGenerator();
        EnvMan.instance = new EnvMan();
        ClutterSystem.instance = new ClutterSystem();
        Jotunn.Managers.PrefabManager.Instance.VanillaPrefabsAvailable(s_container, items.Concat(prefabs));

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(items.Concat(prefabs));
        main.AddComponent<ZNet>();
        main.AddComponent<SpawnSystemList>().m_spawners = spawners;
        ZRoutedRpc.instance = new ZRoutedRpc();
        main.SetActive(true);

        var odb = new GameObject("ObjectDB");
        odb.SetActive(false);
        odb.AddComponent<ObjectDB>().m_items.AddRange(items);
        odb.SetActive(true);

        Game.SetProfile(playerName, FileHelpers.FileSource.Local);
        new GameObject("Game").AddComponent<Game>().m_playerPrefab = player;
        Frames.Next();
        return Player.m_localPlayer;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_container.transform);
        return go;
    }

    /// <summary>A crafting station with all its extensions around it, as a finished base has it.</summary>
    public static CraftingStation PlaceStation(string prefab, Vector3 at)
    {
        var station = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        for (int i = 1; i <= s_extensions[prefab]; i++)
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab + "_ext" + i),
                at + Quaternion.Euler(0f, i * 40f, 0f) * Vector3.forward * 2f, Quaternion.identity);
        return station.GetComponent<CraftingStation>();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static PlayerProfile s_profile = new PlayerProfile("Tamer", FileHelpers.FileSource.Local);
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => SpawnPlayer(Vector3.zero);

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profile = new PlayerProfile(filename, fileSource);

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var p = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        p.SetPlayerID(s_profile.GetPlayerID(), s_profile.GetName());
        Player.m_localPlayer = p;
        return p;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public class PlayerProfile
{
    private string _name;
    public bool m_firstSpawn = true;
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { _name = filename; }
    public void SetName(string name) => _name = name;
    public string GetName() => _name;
    public long GetPlayerID() => Math.Abs((long)_name.GetStableHashCode()) + 1L;
    /// <summary>
    /// Writes nothing and always reports success, where the game's profile writes the player's file
    /// to its file source.
    /// </summary>
    public bool Save() => true;
}

// The parts below are used only by the add-on's in-game self test (its world scenes); the world here
// is flat, dry meadow at height 0, with no camera, weather or clutter.
public class World
{
    public string m_name, m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }
    /// <summary>
    /// Writes nothing, where the game saves the world's metadata file here.
    /// </summary>
    public void SaveWorldFWLData(DateTime backupTimestamp) { }
}

public class ServerJoinDataDedicated
{
    public string m_address;
    public ServerJoinDataDedicated(string address) { m_address = address; }
}

public class ServerJoinData
{
    public ServerJoinDataDedicated m_server;
    public ServerJoinData(ServerJoinDataDedicated server) { m_server = server; }
}

/// <summary>The start screen. The world is already running, so entering it changes nothing.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    private void Awake() => instance = this;
    public void TransitionToMainScene() { }
    public void SetServerToJoin(ServerJoinData data) { }
    public void JoinServer() { }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = -10f;
    /// <summary>
    /// Every point has ground at height 0 here, where the game's ZoneSystem reads the terrain
    /// height under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 0f;
    /// <summary>
    /// Every point counts as loaded here, where the game answers true only for zones it has loaded
    /// around the point.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// Every point is Meadows here, where the game's generator works the biome out from the world
    /// seed and the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
    /// <summary>
    /// Every height is 0 here, where the game's generator computes terrain height from the seed and
    /// the position.
    /// </summary>
    public float GetHeight(float wx, float wy) => 0f;
}

public class EnvMan
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_debugEnv = "";
}

public class ClutterSystem
{
    public enum Quality { VeryLow, Low, Med, High }
    public static ClutterSystem instance;
    public Quality m_quality = Quality.High;
    /// <summary>
    /// Clears nothing, as this world has no clutter, where the game's ClearAll removes the clutter
    /// it has built.
    /// </summary>
    public void ClearAll() { }
}

public class GameCamera : MonoBehaviour { public static GameCamera instance; }
public class Hud : MonoBehaviour { public static Hud instance; public bool m_userHidden; }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }

public class SpawnArea : MonoBehaviour
{
    [Serializable] public class SpawnData { public GameObject m_prefab; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable] public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}
