// Stand-in for the game's items and crafting: item data and drops, the inventory, ObjectDB, recipes
// and their requirements, crafting stations and the crafting panel, texts by language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Trophy, Misc }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item's SharedData, as the game's items do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>The game's plain tooltip: the description, then quality, weight and durability.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool useIconPalette)
        {
            var loc = Localization.instance;
            string text = loc.Localize(item.m_shared.m_description);
            if (item.m_shared.m_maxQuality > 1) text += "\n" + loc.Localize("$item_quality") + ": " + qualityLevel;
            text += "\n" + loc.Localize("$item_weight") + ": " + (item.m_shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack)).ToString("0.0", CultureInfo.InvariantCulture);
            if (item.m_shared.m_useDurability) text += "\n" + loc.Localize("$item_durability") + ": " + item.GetMaxDurability();
            return text;
        }
    }

    /// <summary>An item put on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _width, _height;
    /// <summary>
    /// The name and background are ignored and items keep no grid position: only the number of
    /// stacks is capped, at width times height (8 × 4 gives 32 for a Humanoid), whereas the game
    /// places each item in its own slot of the grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { _width = w; _height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private ItemDrop.ItemData StackFor(ItemDrop.ItemData item) => _items.FirstOrDefault(i =>
        i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item) => StackFor(item) != null || _items.Count < _width * _height;

    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = StackFor(item);
        if (stack != null) { stack.m_stack += item.m_stack; return true; }
        if (_items.Count >= _width * _height) return false;
        _items.Add(item);
        return true;
    }

    /// <summary>Items from a prefab, in stacks as large as the item allows.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount) => AddItem(prefab.name, amount, 1, 0, 0L, "");

    /// <summary>
    /// Variant, crafter ID and crafter name are ignored, so a made item records no crafter, unlike
    /// the game, which stores them on the item. A stack of 25 with a maximum stack size of 10 is
    /// added as 10, 10 and 5, and the last of these is returned; if the inventory fills partway,
    /// null is returned and the stacks already added stay.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
            item.m_durability = item.GetMaxDurability();
            stack -= item.m_stack;
            if (!AddItem(item)) return null;
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => _items.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) _items.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

/// <summary>The game's items and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        Jotunn.Managers.ItemManager.Instance.Register(this);
    }

    public GameObject GetItemPrefab(string name) => m_items.LastOrDefault(i => i != null && i.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;

    /// <summary>Each quality above the first asks one station level more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The first quality costs the amount; each later one the amount per level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour, Interactable
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;

    /// <summary>One level for the station and one for each of its extensions standing near it.</summary>
    public int GetLevel() => 1 + UnityEngine.Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None)
        .Count(e => e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
                    && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);

    /// <summary>
    /// The panel opens without the roof and fire checks named by m_craftRequireRoof and
    /// m_craftRequireFire, which the game makes before a station can be used.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!(user is Player p)) return false;
        p.SetCraftingStation(this);
        InventoryGui.instance.Show(p);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public class RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public bool CanCraft { get; }
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, bool canCraft) { Recipe = recipe; ItemData = data; CanCraft = canCraft; }
}

/// <summary>The crafting panel: what the player's station can make (craft tab) or upgrade (upgrade tab).</summary>
public class InventoryGui
{
    public static InventoryGui instance { get; } = new InventoryGui();
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private Player _player;
    private bool _upgradeTab;

    public bool IsVisible() => _player != null;
    public void Show(Player player) { _player = player; UpdateCraftingPanel(); }
    public void Hide() { _player = null; m_availableRecipes.Clear(); m_craftRecipe = null; m_craftUpgradeItem = null; }
    public void OnTabCraftPressed() { _upgradeTab = false; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { _upgradeTab = true; UpdateCraftingPanel(); }

    private bool MadeHere(Recipe recipe, int quality)
    {
        var required = recipe.GetRequiredStation(quality);
        var here = _player.GetCurrentCraftingStation();
        return required == null ? here == null : here != null && here.m_name == required.m_name;
    }

    private void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        if (_player == null) return;
        _player.UpdateKnownRecipesList();
        foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null
                     && _player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)))
        {
            if (!_upgradeTab)
            {
                if (MadeHere(recipe, 1)) AddRecipeToList(_player, recipe, null, _player.HaveRequirements(recipe, false, 1));
                continue;
            }
            foreach (var item in _player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name
                         && i.m_quality < i.m_shared.m_maxQuality).ToList())
                if (MadeHere(recipe, item.m_quality + 1))
                    AddRecipeToList(_player, recipe, item, _player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) =>
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));

    public void SetRecipe(int index, bool center)
    {
        m_craftRecipe = m_availableRecipes[index].Recipe;
        m_craftUpgradeItem = m_availableRecipes[index].ItemData;
    }

    /// <summary>Makes the chosen recipe, or upgrades the chosen item one quality, taking what that
    /// quality's requirements ask.</summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        var inv = player.GetInventory();
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality
            || (m_craftUpgradeItem != null && !inv.ContainsItem(m_craftUpgradeItem))) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (m_craftUpgradeItem != null) inv.RemoveItem(m_craftUpgradeItem);
        var made = inv.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        if (made == null)
        {
            if (m_craftUpgradeItem != null) inv.AddItem(m_craftUpgradeItem);
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + m_craftRecipe.m_item.m_itemData.m_shared.m_name);
        UpdateCraftingPanel();
        m_craftUpgradeItem = null;
    }
}

/// <summary>The game's texts: $tokens replaced for the chosen language, English where it has none,
/// an unknown one shown as [token].</summary>
public class Localization
{
    private static readonly Dictionary<string, Dictionary<string, string>> s_words = new Dictionary<string, Dictionary<string, string>>();
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private string _language = "English";

    public static void AddWords(string language, Dictionary<string, string> words)
    {
        if (!s_words.TryGetValue(language, out var all)) s_words[language] = all = new Dictionary<string, string>();
        foreach (var kv in words) all[kv.Key] = kv.Value;
    }

    public void SetLanguage(string language) => _language = language;

    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([\w]+)", m =>
        Word(_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? "[" + m.Groups[1].Value + "]");

    private static string Word(string language, string token) =>
        s_words.TryGetValue(language, out var words) && words.TryGetValue(token, out var w) ? w : null;
}

public static class Utils
{
    /// <summary>A prefab's name without what an instance adds, such as "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
    /// <summary>Nothing here is saved, so where saves go changes nothing.</summary>
    public static void SetSaveDataPath(string path) { }
    public static Camera GetMainCamera() => Camera.main;
}
