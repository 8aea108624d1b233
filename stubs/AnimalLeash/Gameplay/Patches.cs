// Replacement of the animal leash plug-in: which creatures get a leash, and its patches on the game.
using System.Runtime.CompilerServices;
using AnimalLeash.Visual;
using HarmonyLib;
using UnityEngine;

namespace AnimalLeash.Gameplay
{
    public static class Patches
    {
        /// <summary>A creature with an AI and network view, not a player.</summary>
        public static bool Eligible(GameObject go) =>
            go != null && go.GetComponent<Character>() is Character c && !c.IsPlayer()
            && go.GetComponent<BaseAI>() != null && go.GetComponent<ZNetView>() != null;

        public static Leash TryAttach(GameObject go) => !Eligible(go) ? null : Leash.Of(go) ?? Attach(go);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Leash Attach(GameObject go)
        {
            var leash = go.AddComponent<Leash>();
            go.AddComponent<LeashRope>();
            return leash;
        }

        /// <summary>The local player uses a leash item on a creature. A tame one without a leash yet
        /// gets one first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool UseOn(Character c, ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            var leash = Leash.Of(c.gameObject);
            if (leash == null && c.IsTamed()) leash = TryAttach(c.gameObject);
            if (leash != null) return leash.UseLeash(p, item);
            p.Message(MessageHud.MessageType.Center, Texts.T("al_msg_tame", Localization.instance.Localize(c.GetHoverName())));
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), "Awake")]
        private static class LeashOnTameable
        {
            private static void Postfix(BaseAI __instance)
            {
                if (__instance.GetComponent<Tameable>() != null) TryAttach(__instance.gameObject);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class UseOnHovered
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                var kind = LeashKind.Red;
                var c = __instance is Player p && p.m_hovering != null ? p.m_hovering.GetComponentInParent<Character>() : null;
                if (c == null || !Items.KindOf(item, ref kind)) return true;
                UseOn(c, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        private static class TakeOffOnUse
        {
            private static bool Prefix(Player __instance, GameObject go)
            {
                var leash = Leash.Of(go);
                if (leash == null || !leash.LedBy(__instance.GetPlayerID())) return true;
                leash.Send(LeashOp.TakeOff, leash.Kind);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static class LeashHover
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                string line = Leash.Of(__instance.gameObject)?.Hover();
                if (!string.IsNullOrEmpty(line)) __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DropWhenDead
        {
            private static void Prefix(Character __instance) => Leash.Of(__instance.gameObject)?.DropOnDeath();
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Destroy))]
        private static class HandOverWhenReplaced
        {
            private static void Prefix(ZNetView __instance) => Leash.Of(__instance.gameObject)?.HandOver();
        }
    }
}
