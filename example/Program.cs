// The start: does the game's part and no more. Loads the animal leash and then the monster leash as
// BepInEx does, starts a local world from the stand-in's data with the local player, then reads the
// player's actions from standard input, one a line, and lets the game's time run between them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AnimalLeash;
using AnimalLeash.Gameplay;
using MonsterLeash;
using MonsterLeash.Dev;
using UnityEngine;

/// <summary>
/// Two static fields carry state from one command line to the next: Named keeps each creature's
/// name stable, and Panel ties the numbers printed by the last station listing to crafting rows.
/// </summary>
static class Program
{
    /// <summary>
    /// Keys are the prefab name, a '#' and a counter, such as Boar#1 and Boar#2. Entries are never
    /// removed, so a name stays taken after its creature is gone.
    /// </summary>
    static readonly Dictionary<string, Character> Named = new Dictionary<string, Character>();
    /// <summary>
    /// Station fills this list in the order it prints its rows, so the row printed as n is Panel[n
    /// - 1]. Each entry holds the tab (craft or upgrade) and the row's index in that tab's
    /// available recipes at the time of listing.
    /// </summary>
    static readonly List<(bool upgrade, int index)> Panel = new List<(bool, int)>();
    static Player player;

    static void Main()
    {
        // Adding the component runs the BaseUnityPlugin constructor, which makes the log and the
        // settings file, and then Unity calls Awake, which registers the texts, the items and the
        // Harmony patches.
        new GameObject("AnimalLeash").AddComponent<AnimalLeashPlugin>();
        // The plug-in is kept so that the set command can reach its Config entries.
        var plugin = new GameObject("MonsterLeash").AddComponent<MonsterLeashPlugin>();
        player = GameHost.StartWorld();
        Console.WriteLine("World started. Commands: " + Usage);
        string line;
        // The loop ends when standard input runs out, because ReadLine then gives null, or when
        // the game quits.
        while (!Application.isQuitting && (line = Console.ReadLine()) != null)
        {
            // A blank line is neither echoed nor followed by a run of game time.
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line);
            // Only parse and index errors are caught. A missing argument (for example "spawn" with
            // no prefab) or a word where a number belongs prints the usage, and any other
            // exception ends the program.
            try { Run(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries), plugin); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
            {
                Console.WriteLine("? " + Usage);
            }
            // Every command that is not blank, even one that failed, is followed by the same call
            // that "wait 0.5" makes.
            Frames.Run(0.5f);
        }
        // The self test runs on until it closes the game.
        while (!Application.isQuitting && UnityEngine.Object.FindObjectsByType<SelfTest>(FindObjectsSortMode.None).Length > 0)
            Frames.Next();
    }

    const string Usage = "spawn <prefab> | give <item> [amount] [rank] | inv | use <creature> <item> [rank] | interact <creature> | "
        + "hover <creature> | tooltip <item> [rank] | station <prefab> | craft <n> | health <creature> <percent> | kill <creature> | "
        + "wait <seconds> | set <section> <key> <value> | language <name> | look";

    static void Run(string[] a, MonsterLeashPlugin plugin)
    {
        // Argument i is read as an integer in the invariant culture, and otherwise is used when
        // the line is too short. For "give Wood 5", Int(2, 1) gives 5 and Int(3, 1) gives 1.
        int Int(int i, int otherwise) => a.Length > i ? int.Parse(a[i], CultureInfo.InvariantCulture) : otherwise;
        // a[0] always exists here, because the line is not blank and empty entries are removed
        // when it is split.
        switch (a[0])
        {
            case "spawn":
                var prefab = ZNetScene.instance.GetPrefab(a[1]);
                if (prefab == null || prefab.GetComponent<Character>() == null) { Console.WriteLine("No creature " + a[1]); return; }
                // The creature is placed 4 m ahead and (Named.Count % 3 - 1) * 2 m to the side.
                // With 0, 1, 2 or 3 creatures named, that gives -2, 0, +2 and -2 m, so creatures
                // spawned one after another do not stack. The count does not include the creature
                // being spawned.
                var at = player.transform.position + player.transform.forward * 4f + player.transform.right * (Named.Count % 3 - 1) * 2f;
                // LookRotation(-forward) turns the creature to face the player.
                UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
                // Calling Names here gives the new creature its number at once, so the name
                // printed is the one that later commands use.
                Console.WriteLine("Spawned " + Names().Last().Key);
                return;
            case "give":
                // The last three arguments are passed as 0, 0L and "". A null result is reported
                // as an unknown item or a full inventory.
                var given = player.GetInventory().AddItem(a[1], Int(2, 1), Int(3, 1), 0, 0L, "");
                Console.WriteLine(given != null ? "Given " + Int(2, 1) + " " + Describe(given) : "No item " + a[1] + ", or no room");
                return;
            case "inv":
                foreach (var item in player.GetInventory().GetAllItems()) Console.WriteLine("  " + Describe(item));
                return;
            case "use":
                var c = Creature(a[1]);
                // The item is matched by its drop prefab name, for example "use Wolf#1 AL_Chain".
                // A fourth argument narrows the match to that rank; without one, any rank matches.
                var use = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == a[2]
                                                                                  && (a.Length < 4 || i.m_quality == Int(3, 1)));
                // When the creature is missing, Creature has already printed why, so only an empty
                // line follows. When the item is missing, its message is printed whether or not
                // the creature was found.
                if (c == null || use == null) { Console.WriteLine(use == null ? "No " + a[2] + " in the inventory" : ""); return; }
                // The UseOnHovered patch reads the player's m_hovering, so setting it makes
                // UseItem act on this creature without the player aiming at it.
                player.m_hovering = c.gameObject;
                player.UseItem(null, use, false);
                return;
            case "interact":
                // If this player holds the creature's leash, the TakeOffOnUse patch takes it off
                // and skips the game's own Interact.
                if (Creature(a[1]) is Character ci) player.Interact(ci.gameObject, false, false);
                return;
            case "hover":
                if (Creature(a[1]) is Character ch)
                    Console.WriteLine(Localization.instance.Localize(ch.GetHoverText() is { Length: > 0 } text ? text : ch.GetHoverName()));
                return;
            case "tooltip":
                var tip = ObjectDB.instance.GetItemPrefab(a[1]);
                if (tip == null) { Console.WriteLine("No item " + a[1]); return; }
                // The prefab's item data is cloned, so setting the rank and the drop prefab does
                // not change the prefab. m_dropPrefab must be set because Items.KindOf recognises
                // a leash only by its drop prefab's name.
                var data = tip.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = tip;
                data.m_quality = Int(2, 1);
                Console.WriteLine(Localization.instance.Localize(data.m_shared.m_name) + "\n"
                                  + ItemDrop.ItemData.GetTooltip(data, data.m_quality, false, 0f, -1, false));
                return;
            case "station":
                Station(a[1]);
                return;
            case "craft":
                // n is the 1-based number printed by Station. A number that is out of range throws
                // ArgumentOutOfRangeException, which Main reports with the usage.
                var (upgrade, index) = Panel[Int(1, 1) - 1];
                var gui = InventoryGui.instance;
                // m_availableRecipes holds the rows of the tab on show, and the listing leaves the
                // upgrade tab open, so the right tab must be chosen again before the row is
                // selected by its index.
                if (upgrade) gui.OnTabUpgradePressed(); else gui.OnTabCraftPressed();
                gui.SetRecipe(index, true);
                gui.DoCrafting(player);
                // Passing null lists the panel that is still open again, without a new
                // interaction, so the numbers shown reflect what crafting changed.
                Station(null);
                return;
            case "health":
                // The percent is taken of the creature's maximum health: "health Boar#1 50" on a
                // boar with 20 maximum health sets its health to 10.
                if (Creature(a[1]) is Character hc) hc.SetHealth(hc.GetMaxHealth() * float.Parse(a[2], CultureInfo.InvariantCulture) / 100f);
                return;
            case "kill":
                if (Creature(a[1]) is Character kc) kc.SetHealth(0f);
                return;
            case "wait":
                Frames.Run(float.Parse(a[1], CultureInfo.InvariantCulture));
                return;
            case "set":
                Set(a, plugin);
                return;
            case "language":
                Localization.instance.SetLanguage(a[1]);
                return;
            case "look":
                Look();
                return;
        }
        Console.WriteLine("? " + Usage);
    }

    /// <summary>Every creature gets a name of its prefab and a number when it is first seen.</summary>
    static Dictionary<string, Character> Names()
    {
        // ToList takes a snapshot first, because the Where filter reads Named while the loop body
        // adds to it. Players are never named.
        foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !Named.ContainsValue(c)).ToList())
        {
            string prefab = Utils.GetPrefabName(c.gameObject);
            int n = 1;
            while (Named.ContainsKey(prefab + "#" + n)) n++;
            Named[prefab + "#" + n] = c;
        }
        return Named;
    }

    static Character Creature(string name)
    {
        // Under Unity's equality a destroyed object compares equal to null, so a creature that has
        // left the world is reported as not about, although its name stays taken.
        if (Names().TryGetValue(name, out var c) && c != null) return c;
        Console.WriteLine("No creature " + name + " about");
        return null;
    }

    /// <summary>
    /// Describe gives, for example, "Chain leash [AL_Chain]". The stack size is shown only above 1,
    /// and the rank only for items whose maximum quality is above 1. A null drop prefab leaves the
    /// brackets empty.
    /// </summary>
    static string Describe(ItemDrop.ItemData item) =>
        Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "")
        + (item.m_shared.m_maxQuality > 1 ? " (rank " + item.m_quality + ")" : "") + " [" + item.m_dropPrefab?.name + "]";

    /// <summary>Stands at the station (a finished one with all its extensions is built where none
    /// stands yet) and lists what it can make, then what it can upgrade.</summary>
    static void Station(string prefab)
    {
        var gui = InventoryGui.instance;
        if (prefab != null)
        {
            // A station of this prefab that already stands in the world is used before any new one
            // is built.
            var station = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                .FirstOrDefault(s => Utils.GetPrefabName(s.gameObject) == prefab);
            // This fails only when no such station stands and the prefab is not a crafting
            // station.
            if (station == null && ZNetScene.instance.GetPrefab(prefab)?.GetComponent<CraftingStation>() == null)
            {
                Console.WriteLine("No station " + prefab);
                return;
            }
            station ??= GameHost.PlaceStation(prefab, player.transform.position + player.transform.forward * 2f);
            // Interacting opens the crafting panel as it would in play, and gui.IsVisible then
            // tells whether it opened.
            player.Interact(station.gameObject, false, false);
            Console.WriteLine(Localization.instance.Localize(station.m_name) + ", level " + station.GetLevel());
        }
        // Nothing is listed when the panel is closed, including after a craft that closed it.
        if (!gui.IsVisible()) return;
        Panel.Clear();
        // Craft rows come first and upgrade rows follow, numbered as one run: with 3 craft rows
        // and 2 upgrade rows, the upgrades are 4 and 5.
        foreach (bool upgrade in new[] { false, true })
        {
            if (upgrade) gui.OnTabUpgradePressed(); else gui.OnTabCraftPressed();
            for (int i = 0; i < gui.m_availableRecipes.Count; i++)
            {
                var pair = gui.m_availableRecipes[i];
                Panel.Add((upgrade, i));
                string what = Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name);
                // An upgrade row carries the item the player owns, so its target rank is one above
                // that item's rank: a rank 2 item is listed "to rank 3". A row without an item
                // targets rank 1.
                int quality = pair.ItemData != null ? pair.ItemData.m_quality + 1 : 1;
                // Resources that cost nothing at the target rank are left out of the cost.
                string cost = string.Join(", ", pair.Recipe.m_resources.Where(r => r.GetAmount(quality) > 0)
                    .Select(r => Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name) + " " + r.GetAmount(quality)));
                Console.WriteLine($"  {Panel.Count}. {(upgrade ? "upgrade" : "craft")} {what} to rank {quality}: {cost}{(pair.CanCraft ? "" : " (missing)")}");
            }
        }
    }

    /// <summary>As the configuration manager sets a value: the section may be given by its number.</summary>
    static void Set(string[] a, MonsterLeashPlugin plugin)
    {
        // The word at index k is tried as the key, the words from 1 to k - 1 form the section, and
        // the words after k form the value. Each k is tried from 2 upward. "set 1 Range 12"
        // matches key Range in a section named "1 - General" through the StartsWith test.
        for (int k = 2; k < a.Length; k++)
        {
            string section = string.Join(" ", a.Skip(1).Take(k - 1));
            var entry = plugin.Config.Entries.FirstOrDefault(e => e.Definition.Key == a[k]
                && (e.Definition.Section == section || e.Definition.Section.StartsWith(section + " ")));
            if (entry == null) continue;
            // With no words after the key, the value is the empty string.
            entry.SetSerializedValue(string.Join(" ", a.Skip(k + 1)));
            // The value is read back, so this line shows any clamping and shows the old value when
            // parsing failed.
            Console.WriteLine($"[{entry.Definition.Section}] {entry.Definition.Key} = {entry.GetSerializedValue()}");
            return;
        }
        Console.WriteLine("No such setting");
    }

    static void Look()
    {
        // Entries whose creature has been destroyed are skipped.
        foreach (var kv in Names().Where(kv => kv.Value != null))
        {
            var c = kv.Value;
            var leash = Leash.Of(c.gameObject);
            var target = c.GetComponent<MonsterAI>()?.m_targetCreature;
            Console.WriteLine($"  {kv.Key} ({Localization.instance.Localize(c.m_name)}): health {c.GetHealth():0}/{c.GetMaxHealth():0}"
                + (leash != null ? ", leash " + leash.State : "") + (c.IsTamed() ? ", tame" : "")
                + (target != null ? ", targets " + Localization.instance.Localize(target.GetHoverName()) : "")
                + $", {Vector3.Distance(c.transform.position, player.transform.position):0.0} m away");
        }
        // Item drops lying in the world are listed after the creatures, each with its distance
        // from the player.
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            Console.WriteLine($"  on the ground: {Describe(drop.m_itemData)}, {Vector3.Distance(drop.transform.position, player.transform.position):0.0} m away");
    }
}
