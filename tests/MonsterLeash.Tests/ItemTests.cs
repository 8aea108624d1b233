/*
 * Checks the monster leash as it ends up in ObjectDB and the inventory UI. It covers the written
 * settings file and the 17 qualities with a sound spike mesh. It checks one recipe per station,
 * whose per-rank station, level and cost must match the `RankRecipes` defaults, and real crafting
 * and upgrading at placed stations. It also covers rebuilding the recipes when a setting changes
 * or the server syncs, fallbacks for unknown names, and the tooltip text in two languages.
 */
using System.IO;
using System.Linq;
using AnimalLeash.Core;
using BepInEx;
using Jotunn.Managers;
using MonsterLeash.Core;
using UnityEngine;
using Xunit;

namespace MonsterLeash.Tests;

/// <summary>The item, its recipes, crafting and the tooltip, as the game holds them.</summary>
public class ItemTests : HostTest
{
    /// <summary>
    /// Three recipes are expected: workbench, forge and black forge.
    /// </summary>
    private static Recipe[] LeashRecipes() =>
        ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_item.name == Gameplay.Item.Prefab).ToArray();

    /// <summary>
    /// The workbench recipe is the one that crafts rank 1, so it serves as the reference recipe.
    /// </summary>
    private static Recipe First => LeashRecipes().First(r => r.m_craftingStation.name == "piece_workbench");

    /// <summary>
    /// Turns a recipe's cost at one rank into sorted "name:amount" pairs and skips items with
    /// amount 0. The order of `m_resources` therefore doesn't matter, and a Rank4 cost of "Iron:7"
    /// reads back as "Iron:7".
    /// </summary>
    private static string CostAt(Recipe recipe, int rank) => string.Join(", ", recipe.m_resources
        .Where(q => q.GetAmount(rank) > 0).Select(q => q.m_resItem.name + ":" + q.GetAmount(rank)).OrderBy(s => s));

    /// <summary>
    /// Brings a cost text into the same sorted shape as `CostAt`, so the two can be compared.
    /// </summary>
    private static string Sorted(string cost) => string.Join(", ", RecipeText.Parse(cost).Select(kv => kv.Key + ":" + kv.Value).OrderBy(s => s));

    [Fact]
    public void LoadingWritesTheSettingsAndRegistersTheSpikedLeashOf17Ranks()
    {
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "zap.monsterleash.cfg"));
        foreach (var section in new[] { "[1 - Breaking free]", "[2 - Creatures]", "[3 - Recipes]", "[4 - Client]" })
            Assert.Contains(section, cfg);
        // The rank 17 default is written as station:level.
        Assert.Contains("Rank17Station = blackforge:3", cfg);

        var prefab = ObjectDB.instance.GetItemPrefab(Gameplay.Item.Prefab);
        Assert.Equal(17, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
        var spikes = prefab.transform.Find("spikes").GetComponent<MeshFilter>().sharedMesh;
        // The generated mesh must have vertices and triangles, and every triangle index must fall
        // inside the vertex array.
        Assert.True(spikes.vertices.Length > 0 && spikes.triangles.Length > 0 && spikes.triangles.Max() < spikes.vertices.Length);
    }

    [Fact]
    public void EachRankHasItsStationLevelAndMaterialsInOneRecipePerStation()
    {
        // Names are sorted alphabetically before the comparison.
        Assert.Equal(new[] { "blackforge", "forge", "piece_workbench" }, LeashRecipes().Select(r => r.m_craftingStation.name).OrderBy(n => n));
        Assert.Equal(2, First.GetRequiredStationLevel(1));
        // Every recipe must give the same station, level and cost for a given rank, so the rank
        // decides these, not the recipe being asked.
        foreach (var recipe in LeashRecipes())
            for (int rank = 2; rank <= 17; rank++)
            {
                // The `RankRecipes` arrays start at zero, so rank r is at index r-1.
                var want = RecipeText.Station(RankRecipes.Station[rank - 1]);
                Assert.Equal(want.Key, recipe.GetRequiredStation(rank).name);
                Assert.Equal(want.Value, recipe.GetRequiredStationLevel(rank));
                Assert.Equal(Sorted(RankRecipes.Cost[rank - 1]), CostAt(recipe, rank));
            }
        // Rank 1 is only checked on the workbench recipe, from the loop's starting rank 2.
        Assert.Equal(Sorted(RankRecipes.Cost[0]), CostAt(First, 1));
    }

    private static RecipeDataPair[] Listed(CraftingStation station, bool upgrade)
    {
        // Interacting opens the station's crafting screen; the chosen tab then fills
        // `m_availableRecipes`, which is filtered down to the leash.
        Me.Interact(station.gameObject, false, false);
        if (upgrade) InventoryGui.instance.OnTabUpgradePressed(); else InventoryGui.instance.OnTabCraftPressed();
        return InventoryGui.instance.m_availableRecipes.Where(p => p.Recipe.m_item.name == Gameplay.Item.Prefab).ToArray();
    }

    private static void GiveCost(int rank)
    {
        // Adds each material of that rank's default cost at quality 1.
        foreach (var kv in RecipeText.Parse(RankRecipes.Cost[rank - 1])) Me.GetInventory().AddItem(kv.Key, kv.Value, 1, 0, 0L, "");
    }

    private static void CraftTheOnlyEntry(CraftingStation station, bool upgrade)
    {
        // Fails unless the station lists exactly one leash entry.
        var pair = Assert.Single(Listed(station, upgrade));
        InventoryGui.instance.SetRecipe(InventoryGui.instance.m_availableRecipes.IndexOf(pair), true);
        InventoryGui.instance.DoCrafting(Me);
    }

    [Fact]
    public void CraftingAndUpgradingTakeExactlyTheRanksCostAtItsStation()
    {
        var bench = GameHost.PlaceStation("piece_workbench", new Vector3(3f, 0f, 0f));
        var forge = GameHost.PlaceStation("forge", new Vector3(-3f, 0f, 0f));
        var black = GameHost.PlaceStation("blackforge", new Vector3(0f, 0f, -3f));
        GiveCost(1);
        // Rank 1 is crafted only at the workbench, so the forge lists nothing even with the
        // materials in the pack.
        Assert.Empty(Listed(forge, false));
        CraftTheOnlyEntry(bench, false);
        Assert.Equal(1, Leashes(1));
        // A single item left means the materials were all used up.
        Assert.Single(Me.GetInventory().GetAllItems());

        Me.GetInventory().GetAllItems().Clear();
        // A rank 3 leash together with the rank 4 cost can be upgraded only at the forge.
        Give(Gameplay.Item.Prefab, 3);
        GiveCost(4);
        Assert.Empty(Listed(bench, true));
        Assert.Empty(Listed(black, true));
        CraftTheOnlyEntry(forge, true);
        Assert.Equal(1, Leashes(4));
        Assert.Single(Me.GetInventory().GetAllItems());
    }

    [Fact]
    public void ARecipeSettingOrAServerSyncRebuildsTheRecipes()
    {
        Set("3 - Recipes", "Rank4", "Iron:7");
        Assert.Equal("Iron:7", CostAt(First, 4));

        var before = LeashRecipes();
        // The server's values raise Struggles to 3, and no recipe object from before remains after
        // the rebuild.
        SynchronizationManager.Instance.ReceiveAdminValues(Plugin.Config, new[] { ("1 - Breaking free", "Struggles", "3") });
        Assert.Equal(3, Cfg.Tuning.Struggles);
        Assert.Empty(LeashRecipes().Intersect(before));
    }

    [Fact]
    public void AnUnknownStationOrItemFallsBackToTheDefaults()
    {
        // An unknown station falls back to the rank's default, which for rank 5 is forge at level
        // 2 as asserted below.
        Set("3 - Recipes", "Rank5Station", "nosuchstation:6");
        // Unknown items are dropped and known ones kept: "NoSuchItem:3, Iron:2" becomes "Iron:2".
        Set("3 - Recipes", "Rank6", "NoSuchItem:3, Iron:2");
        // With no known item left, rank 7 falls back to its default cost at index 6.
        Set("3 - Recipes", "Rank7", "NoSuchItem:3");
        // A level of 0 reads back as level 1.
        Set("3 - Recipes", "Rank8Station", "forge:0");
        Assert.Equal("forge", First.GetRequiredStation(5).name);
        Assert.Equal(2, First.GetRequiredStationLevel(5));
        Assert.Equal("Iron:2", CostAt(First, 6));
        Assert.Equal(Sorted(RankRecipes.Cost[6]), CostAt(First, 7));
        Assert.Equal(1, First.GetRequiredStationLevel(8));
    }

    /// <summary>
    /// Builds a fresh leash item of the rank and asks the game for its tooltip at that quality.
    /// </summary>
    private static string Tooltip(int rank) => ItemDrop.ItemData.GetTooltip(Gameplay.Item.Make(rank), rank, false, 0f, -1, false);

    [Fact]
    public void TheTooltipNamesTheRanksCreaturesReachAndNextRankInTheGamesLanguage()
    {
        string tip = Tooltip(4);
        Assert.Contains("Rank 4 of 17", tip);
        Assert.Contains("Tied fast it reaches 5 m.", tip);
        Assert.Contains("This rank holds: Greydwarf brute, Troll, Bear", tip);
        Assert.Contains("Rank 5: The Elder", tip);
        Assert.Contains("fights a fresh leash for 5 min", tip);
        Assert.DoesNotContain("tame animal", tip);
        // Rank 2 names Eikthyr together with the health condition for bosses.
        Assert.Contains("Bosses: Eikthyr – only below 25 % health", Tooltip(2));
        Assert.Contains("Rank 17 of 17 – Gleipnir", Tooltip(17));

        // In German the text changes but the creature names stay as they are.
        Localization.instance.SetLanguage("German");
        Assert.Contains("Rang 4 von 17", Tooltip(4));
        Assert.Contains("Dieser Rang hält: Greydwarf brute, Troll, Bear", Tooltip(4));
    }
}
