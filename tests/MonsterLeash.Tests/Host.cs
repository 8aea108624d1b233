/*
 * Loads both plug-ins and starts one local world in the static constructor, the first time any
 * test class is touched, and keeps the player in `Me`. The instance constructor then clears what
 * earlier tests left behind before each test. The helpers act as that one player: spawning
 * creatures in front of it, filling its pack, using items on a hovered creature and reading the
 * HUD. Every test shares this static state, which is why the assembly attribute turns off parallel
 * runs.
 */
using System.IO;
using System.Linq;
using AnimalLeash;
using MonsterLeash.Dev;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterLeash.Tests;

/// <summary>Both plug-ins loaded as the host loads them and one local world, once per test run;
/// each test starts from an empty world, an empty pack and the default settings.</summary>
public abstract class HostTest
{
    protected static readonly MonsterLeashPlugin Plugin;
    protected static readonly Player Me;

    static HostTest()
    {
        // Removes the BepInEx folder left in the working directory by an earlier run, so the
        // plug-ins start without its files.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        new GameObject("AnimalLeash").AddComponent<AnimalLeashPlugin>();
        Plugin = new GameObject("MonsterLeash").AddComponent<MonsterLeashPlugin>();
        Me = GameHost.StartWorld();
    }

    protected HostTest()
    {
        // Removes every networked object except players, such as creatures and drops from the last
        // test, while the shared player survives.
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.GetComponent<Player>() == null) ZNetScene.instance.Destroy(view.gameObject);
        Me.GetInventory().GetAllItems().Clear();
        // Clears pending requests, so that `Leash.Waiting.Single()` in a later test sees only that
        // test's own request.
        AnimalLeash.Gameplay.Leash.Waiting.Clear();
        SelfTest.ForcePull = null;
        // Restores every setting a test changed through `Set`.
        foreach (var e in Plugin.Config.Entries) e.BoxedValue = e.DefaultValue;
        // Message assertions expect English, and ItemTests switches the language to German.
        Localization.instance.SetLanguage("English");
        InventoryGui.instance.Hide();
        // One second passes so the resets take effect; the messages they raise are then dropped,
        // so `LastMessage` only reflects the test itself.
        Frames.Run(1f);
        MessageHud.instance.m_shown.Clear();
    }

    protected static Character Spawn(string prefab, float right = 0f)
    {
        // Places the creature 4 units ahead of the player; tests pass `right` as 3 or -3 to keep a
        // second or third creature apart.
        var at = Me.transform.position + Vector3.forward * 4f + Vector3.right * right;
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
    }

    protected static ItemDrop.ItemData Give(string item, int rank = 1) => Me.GetInventory().AddItem(item, 1, rank, 0, 0L, "");

    /// <summary>
    /// Counts only leashes of exactly this quality; after upgrading a rank 3 leash, `Leashes(4)` is
    /// 1 and `Leashes(3)` is 0.
    /// </summary>
    protected static int Leashes(int rank) => Me.GetInventory().GetAllItems().Count(i => Gameplay.Item.Is(i) && i.m_quality == rank);

    /// <summary>Looks at the creature and uses the item from the hotbar, then a moment passes.</summary>
    protected static void Use(Character c, ItemDrop.ItemData item)
    {
        // Setting the hover target makes `UseItem` act on this creature.
        Me.m_hovering = c.gameObject;
        Me.UseItem(null, item, false);
        Frames.Run(0.5f);
    }

    protected static string LastMessage => MessageHud.instance.m_shown.LastOrDefault();

    /// <summary>
    /// Returns the first drop within 3 units of the creature, or null if there is none.
    /// </summary>
    protected static ItemDrop DropNear(Character c) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .FirstOrDefault(d => Vector3.Distance(d.transform.position, c.transform.position) < 3f);

    /// <summary>
    /// Goes through the serialized text, as a line in the settings file would.
    /// </summary>
    protected static void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);
}
