/*
 * BepInEx entry point. It declares dependencies on Jotunn and the animal leash plugin so both load
 * first, and requires every peer to run this mod at the same minor version. Awake wires up static
 * state, config, translations, the item, Harmony patches and the self-test, in that order. Update
 * forwards every frame to Hooks.Sweep.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using MonsterLeash.Dev;
using MonsterLeash.Gameplay;

namespace MonsterLeash;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(AnimalLeashGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class MonsterLeashPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "zap.monsterleash";
    public const string PluginName = "MonsterLeash";
    public const string PluginVersion = "1.0.0";
    public const string AnimalLeashGuid = "zap.animalleash";

    public static MonsterLeashPlugin Instance { get; private set; }
    public static string PluginDir { get; private set; }
    public static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private Harmony _harmony;

    /// <summary>
    /// If called before Awake sets PluginDir, the empty fallback yields the relative path
    /// Assets/fileName.
    /// </summary>
    public static string AssetPath(string fileName) => System.IO.Path.Combine(
        PluginDir ?? "", "Assets", fileName);

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        PluginDir = System.IO.Path.GetDirectoryName(Info.Location);
        // Config is bound before anything else because Cfg's cached properties dereference the
        // entry fields that Bind assigns.
        Cfg.Bind(Config);
        Lang.Register();
        Item.Init();
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(MonsterLeashPlugin).Assembly);
        SelfTest.TryStart(gameObject);
    }

    private void Update() => Hooks.Sweep();

    /// <summary>
    /// UnpatchAll with this plugin's Harmony id removes only the patches made under it.
    /// </summary>
    private void OnDestroy() => _harmony?.UnpatchAll(PluginGuid);
}
