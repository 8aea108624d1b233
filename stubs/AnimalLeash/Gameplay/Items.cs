// Replacement of the animal leash plug-in: its leash items, one per kind, and their tooltip line.
using System;
using System.Runtime.CompilerServices;
using AnimalLeash.Visual;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AnimalLeash.Gameplay
{
    public static class Items
    {
        public const string BasePrefab = "LeatherScraps";
        public static string PrefabOf(LeashKind kind) => "AL_" + kind;

        /// <summary>Whether an item is a leash, and of which kind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool KindOf(ItemDrop.ItemData item, ref LeashKind kind)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (!prefab.StartsWith("AL_") || !Enum.TryParse(prefab.Substring(3), out LeashKind found)) return false;
            kind = found;
            return true;
        }

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (LeashKind kind in Enum.GetValues(typeof(LeashKind)))
            {
                var custom = new CustomItem(PrefabOf(kind), BasePrefab);
                if (custom.ItemPrefab == null) continue;
                Reskin(custom.ItemPrefab, Models.LeashItem(kind));
                var sh = custom.ItemDrop.m_itemData.m_shared;
                sh.m_name = "$al_item_" + kind.ToString().ToLowerInvariant();
                sh.m_description = "$al_item_desc";
                sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                sh.m_maxStackSize = 1;
                if (!GUIManager.IsHeadless()) sh.m_icons = new[] { RenderIcon(custom.ItemPrefab, Quaternion.Euler(38f, 150f, 0f)) };
                ItemManager.Instance.AddItem(custom);
            }
        }

        /// <summary>The item's icon. With no renderer in this stand-in, a blank one.</summary>
        public static Sprite RenderIcon(GameObject model, Quaternion rotation) =>
            Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));

        /// <summary>The item's look is replaced by the model's parts.</summary>
        public static void Reskin(GameObject item, GameObject model)
        {
            foreach (Transform old in item.transform) UnityEngine.Object.Destroy(old.gameObject);
            foreach (Transform part in model.transform) part.SetParent(item.transform, false);
            UnityEngine.Object.Destroy(model);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                      new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        public static class Tooltip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                var kind = LeashKind.Red;
                if (KindOf(item, ref kind))
                    __result += "\n\n" + Texts.T("al_tt_use", Kinds.TieLength(kind).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
