/*
 * Lets untamed monsters be leashed by the Animal Leash mod when the player uses one of this mod's
 * ranked leash items, using Harmony patches on that mod's types and on the game. Transpilers swap
 * Animal Leash's IsTamed checks for TameEnough and its leash refunds for GiveBack. The UseLeash
 * prefix records the item's rank, whether the use is wild, and which beast to allow; the Send
 * patch forwards that rank to the owner and ties it to the new pending request in PendingRanks.
 * Other patches attach leashes from ZDO state, drop ranked items on death, keep held monsters
 * friendly, and add struggle or hint lines to hover text.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using AnimalLeash.Gameplay;
using HarmonyLib;
using MonsterLeash.Core;
using UnityEngine;

namespace MonsterLeash.Gameplay
{
    /// <summary>
    /// Everything that touches Animal Leash (zap.animalleash).
    /// </summary>
    public static class Hooks
    {
        // the one beast whose taming that check may be asked to forget for a
        // moment, set only while a leash is being put on it.
        private static Character _allowing;
        /// <summary>
        /// Stands in for Character.IsTamed inside the Animal Leash methods rewritten by WildPasses.
        /// A beast counts as tamed if it really is, if it is the one currently being leashed by
        /// WildRules, or if its ZDO carries the Wild flag.
        /// </summary>
        public static bool TameEnough(Character c)
        {
            if (c == null) return false;
            if (c.IsTamed()) return true;
            if (c == _allowing) return true;
            var nv = c.m_nview;
            // Each link of the ZNetView chain is checked, so a despawned or invalid view yields
            // false instead of throwing.
            return nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().GetBool(Keys.Wild, false);
        }

        /// <summary>
        /// Why a monster will not be put on a leash.
        /// Null is that it will.
        /// </summary>
        public static string Refusal(Character c, int rank)
        {
            // Checks run in a fixed order and the first failing one decides the key: never, then
            // too low a rank, then a boss that is too healthy.
            if (c == null || c.IsDead()) return "ml_msg_never";
            RankNeed need = Ranks.For(c);
            if (need.Never || !AnimalLeash.Gameplay.Patches.Eligible(c.gameObject)) return "ml_msg_never";
            if (rank < need.Rank) return "ml_msg_rank";
            // The small epsilon lets a boss sitting exactly at the limit through despite float
            // rounding; with a limit of 0.25, health 0.25 passes but 0.2502 is refused.
            if (need.Boss && c.GetHealthPercentage() > Cfg.BossMaxHealth.Value + 0.0001f)
                return "ml_msg_weaken";
            return null;
        }

        /// <summary>
        /// Turns the refusal key into a player-facing message, or null when the leash may go on.
        /// Every message gets the same three arguments: name, needed rank, and boss limit as a
        /// whole percent, so 0.25 becomes 25.
        /// </summary>
        public static string RefusalText(Character c, int rank)
        {
            string key = Refusal(c, rank);
            if (key == null) return null;
            string name = c != null ? Lang.L(c.GetHoverName()) : "?";
            RankNeed need = Ranks.For(c);
            return Lang.T(key, name, need.Rank,
                Mathf.RoundToInt(Cfg.BossMaxHealth.Value * 100f));
        }

        // --- putting a leash on a beast while we watch ---------------

        public const string RpcAttach = "ML_Attach";

        /// <summary>
        /// Runs on the peer that owns the monster's ZDO, sent by GiveWildOneALeash from a non-owner
        /// so the owner attaches a leash component as well. Players, beasts that already have a
        /// leash, and never-leashable kinds are skipped.
        /// </summary>
        internal static void RPC_Attach(long sender, ZDOID id)
        {
            if (ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.IsPlayer()
                || c.GetComponent<AnimalLeash.Gameplay.Leash>() != null
                || Ranks.For(c).Never) return;
            // Attach failures are logged instead of thrown, so one bad beast cannot break the RPC
            // handler.
            try { AnimalLeash.Gameplay.Patches.TryAttach(go); }
            catch (Exception e)
            {
                MonsterLeashPlugin.Log.LogWarning("Leash on " + c.name + ": " + e.Message);
            }
        }

        // --- a leash given back says which leash it is ----------------

        public static void GiveBack(Player p, AnimalLeash.Gameplay.Leash.Pending q)
        {
            if (q != null && PendingRanks.TryGetValue(q, out int rank))
            {
                // The entry is removed before giving, so one pending is refunded only once from
                // the table.
                PendingRanks.Remove(q);
                Item.Give(p, rank);
                return;
            }
            if (q != null && _sending != null && _sending.Rank > 0
                && _sending.Animal == q.Animal && _sending.Op == q.Op)
            {
                Item.Give(p, _sending.Rank);
                return;
            }
            LeashKind kind = q != null ? q.Kind : default(LeashKind);
            AnimalLeash.Gameplay.Leash.GiveLeash(p, kind);
        }

        // --- clean up pendings that are no longer waiting ---
        //
        // Throttled to once every two seconds.
        public static void Sweep()
        {
            if (Time.time < _nextSweep || ZNetScene.instance == null) return;
            _nextSweep = Time.time + 2f;
            if (PendingRanks.Count > 0)
                foreach (AnimalLeash.Gameplay.Leash.Pending q
                            in new List<AnimalLeash.Gameplay.Leash.Pending>(PendingRanks.Keys))
                    if (!AnimalLeash.Gameplay.Leash.Waiting.Contains(q))
                        PendingRanks.Remove(q);
            // Catches beasts whose ZDO says a leash is on, via a nonzero Animal Leash State, but
            // which have no Leash component locally, and attaches one.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                if (c.GetComponent<AnimalLeash.Gameplay.Leash>() != null) continue;
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null) continue;
                if (nv.GetZDO().GetInt(AnimalLeash.Gameplay.Keys.State, 0) == 0) continue;
                try { AnimalLeash.Gameplay.Patches.TryAttach(c.gameObject); }
                catch (Exception e)
                {
                    MonsterLeashPlugin.Log.LogWarning("Leash on " + c.name + ": " + e.Message);
                }
            }
        }

        // --- the beast changes the hover text -------------------------

        private static string StruggleLine(Wild w)
        {
            // A subdued beast shows its rank rather than a timer.
            if (w.Subdued)
                return Lang.T("ml_hover_subdued", w.Rank);
            float left = Mathf.Max(0f, w.Left);
            // Formats the seconds left as minutes and two-digit seconds: 125.7 gives 2:05.
            // Negative time is clamped to 0:00 first.
            string t = string.Format("{0}:{1:00}", (int)(left / 60f), (int)(left % 60f));
            return Lang.T("ml_hover_struggle", t, DangerWord(Odds.Rate(w.ChanceLeft())));
        }

        /// <summary>
        /// Builds the hover line for an unleashed beast, seen by a local player who carries one of
        /// this mod's leashes. It mirrors Refusal's order of checks, and when the leash could go on
        /// it shows the escape danger for the carried rank.
        /// </summary>
        private static string Hint(Character c, Wild w)
        {
            Player p = Player.m_localPlayer;
            if (!Cfg.HoverHints.Value || p == null) return null;
            // Item.BestCarried is refreshed at most every half second, because hover text is
            // rebuilt often.
            if (Time.time >= _bestUntil)
            {
                _best = Item.BestCarried(p);
                _bestUntil = Time.time + 0.5f;
            }
            int rank = _best;
            // Rank 0 means no leash of this mod is carried, so no hint is shown.
            if (rank == 0) return null;
            RankNeed need = Ranks.For(c);
            if (need.Never || !AnimalLeash.Gameplay.Patches.Eligible(c.gameObject))
                return Lang.T("ml_hover_never");
            if (rank < need.Rank) return Lang.T("ml_hover_rank", need.Rank);
            StringBuilder s = new StringBuilder();
            if (need.Boss && c.GetHealthPercentage() > Cfg.BossMaxHealth.Value + 0.0001f)
            {
                s.Append(Lang.T("ml_hover_weaken",
                    Mathf.RoundToInt(Cfg.BossMaxHealth.Value * 100f),
                    Mathf.RoundToInt(c.GetHealthPercentage() * 100f)));
            }
            else
            {
                // Escapes come from the Wild component when there is one, otherwise from the ZDO,
                // and are 0 when neither exists.
                int esc = w != null ? w.Escapes
                       : c.m_nview != null && c.m_nview.GetZDO() != null
                            ? c.m_nview.GetZDO().GetInt(Keys.Escapes, 0) : 0;
                // The odds use how far the carried rank is above the needed one, boss status,
                // current health and past escapes.
                double until = Odds.Escape(Cfg.Tuning, rank - need.Rank, need.Boss,
                                          c.GetHealthPercentage(), esc);
                s.Append(Lang.T("ml_hover_usehint", rank, DangerWord(Odds.Rate(until))));
            }
            // The escaped count is read from the ZDO alone, even when a Wild component supplied
            // esc above.
            int escapes = c.m_nview != null && c.m_nview.GetZDO() != null
                ? c.m_nview.GetZDO().GetInt(Keys.Escapes, 0) : 0;
            if (escapes > 0) s.Append('\n').Append(Lang.T("ml_hover_escaped", escapes));
            return s.ToString();
        }

        /// <summary>
        /// The danger level's integer value picks the key, so each Danger value needs a matching
        /// ml_danger_ string.
        /// </summary>
        public static string DangerWord(Danger d) { return Lang.T("ml_danger_" + (int)d); }

        // --- which leash a beast gets back ----------------------------

        // the rank of our leash behind each pending Animal Leash keeps waiting.
        private static readonly Dictionary<AnimalLeash.Gameplay.Leash.Pending, int> PendingRanks
            = new Dictionary<AnimalLeash.Gameplay.Leash.Pending, int>();

        // --- every pass Animal Leash makes on a beast we can hold -------------
        //
        // Each IsTamed check in these methods is answered by TameEnough instead.
        [HarmonyPatch]
        private static class WildPasses
        {
            /// <summary>
            /// The escaped-Postfix hover patch is looked up by name and yielded only if it exists,
            /// so an Animal Leash build without it is still patched.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(AnimalLeash.Gameplay.Leash), "UseLeash");
                yield return AccessTools.PropertyGetter(typeof(AnimalLeash.Gameplay.Leash), "CanWear");
                yield return AccessTools.Method(typeof(AnimalLeash.Gameplay.Leash), "Hover");
                yield return AccessTools.Method(typeof(AnimalLeash.Gameplay.Patches), "UseOn");
                System.Reflection.MethodInfo hw = AccessTools.Method("AnimalLeash.Gameplay.Patches+HoverWithoutTameable:Postfix");
                if (hw != null) yield return hw;
            }

            /// <summary>
            /// Replaces each call to Character.IsTamed() with a static call to TameEnough. The
            /// Character already on the stack becomes its argument, so the stack stays balanced.
            /// Labels and exception blocks move to the new instruction so that branches into the
            /// old call still land on it.
            /// </summary>
            private static IEnumerable<CodeInstruction>
                Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                System.Reflection.MethodInfo isTamed = AccessTools.Method(typeof(Character), "IsTamed", Type.EmptyTypes);
                System.Reflection.MethodInfo ours = AccessTools.Method(typeof(Hooks), "TameEnough");
                int seen = 0;
                foreach (CodeInstruction ins in code)
                {
                    if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                        && ins.operand is System.Reflection.MethodInfo m && m == isTamed)
                    {
                        seen++;
                        yield return new CodeInstruction(OpCodes.Call, ours)
                            { labels = ins.labels, blocks = ins.blocks };
                        continue;
                    }
                    yield return ins;
                }
                // Zero replacements means the target no longer checks taming this way, so it is
                // logged instead of failing silently.
                if (seen == 0)
                    MonsterLeashPlugin.Log.LogWarning(
                        "No tame check found in " + original.DeclaringType?.Name + "." + original.Name
                        + " (Animal Leash changed?).");
            }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Patches), "UseOn")]
        private static class GiveWildOneALeash
        {
            /// <summary>
            /// Before Animal Leash handles the use, a leash component is attached to an untamed,
            /// unleashed beast when the item is this mod's, so the patched UseLeash has a component
            /// to run on.
            /// </summary>
            private static void Prefix(Character c, ItemDrop.ItemData item)
            {
                if (c == null || c.IsTamed() || !Item.Is(item)) return;
                if (c.GetComponent<AnimalLeash.Gameplay.Leash>() != null) return;
                if (Ranks.For(c).Never) return;
                try
                {
                    AnimalLeash.Gameplay.Patches.TryAttach(c.gameObject);
                    // the owner of the zdo attaches its own leash too.
                    var ownerNv = c.m_nview;
                    // A non-owner also asks the ZDO owner through RpcAttach to attach its own
                    // copy.
                    if (ownerNv != null && ownerNv.IsValid() && !ownerNv.IsOwner()
                        && ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(
                            ownerNv.GetZDO().GetOwner(), RpcAttach, ownerNv.GetZDO().m_uid);
                }
                catch (Exception e)
                {
                    MonsterLeashPlugin.Log.LogWarning(
                        "Leash on " + c.name + ": " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterAttach
        {
            /// <summary>
            /// Registration waits until Game.Start, when ZRoutedRpc.instance may exist; the
            /// null-conditional skips it otherwise.
            /// </summary>
            private static void Postfix()
            {
                try { ZRoutedRpc.instance?.Register<ZDOID>(RpcAttach, Hooks.RPC_Attach); }
                catch (Exception e) { MonsterLeashPlugin.Log.LogWarning("RPC: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Leash), "UseLeash")]
        private static class WildRules
        {
            /// <summary>
            /// High priority puts this check before other UseLeash prefixes. The three statics are
            /// reset first, so a run that returns early cannot leave stale values from an earlier
            /// use.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(AnimalLeash.Gameplay.Leash __instance, Player p, ItemDrop.ItemData item, ref bool __result)
            {
                _usingRank = Item.RankOf(item);
                _usingWild = false;
                _allowing = null;
                Character c = __instance.Character;
                // Tamed beasts, and leashes that are already valid and worn, go through Animal
                // Leash's normal path untouched.
                if (p == null || c == null || c.IsTamed()) return true;
                if (__instance.Valid && __instance.Wearing) return true;
                // Not one of ours.
                if (!Item.Is(item))
                {
                    p.Message(MessageHud.MessageType.Center,
                        Lang.T("ml_msg_needmonster", __instance.Name));
                    // Setting __result to true and returning false skips the original and reports
                    // the use as handled after showing the message.
                    __result = true;
                    return false;
                }
                string why = RefusalText(c, _usingRank);
                if (why != null)
                {
                    p.Message(MessageHud.MessageType.Center, why);
                    __result = true;
                    return false;
                }
                // Only a fully accepted wild use sets these; TellOwner reads _usingWild and
                // _usingRank while the original UseLeash runs.
                _usingWild = true;
                _allowing = c;
                return true;
            }

            /// <summary>
            /// The finalizer runs even when UseLeash throws, so the beast allowed by TameEnough and
            /// the recorded rank last only for that one call.
            /// </summary>
            private static void Finalizer()
            {
                _allowing = null;
                _usingRank = 0;
                _usingWild = false;
            }
        }

        /// <summary>
        /// Set by the WildRules prefix and read by TellOwner during the same UseLeash call, then
        /// cleared by the finalizer.
        /// </summary>
        private static int _usingRank;
        private static bool _usingWild;

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Leash), "RPC_Request")]
        private static class RankPerRequest
        {
            /// <summary>
            /// Only on the owner, and only for put-on requests, is the beast's Wild given a say
            /// before Animal Leash handles the request. When BeforePutOn accepts, the Wild is
            /// passed through __state so the postfix can call AfterPutOn on the same object.
            /// </summary>
            private static void Prefix(AnimalLeash.Gameplay.Leash __instance, long sender, ZPackage pkg, out Wild __state)
            {
                __state = null;
                if (!__instance.IsOwner || pkg == null) return;
                // Reads the first int without consuming it and puts the read position back, so the
                // original RPC_Request still parses the package from where it started. Only
                // requests whose first int is the put-on go on.
                int at = pkg.GetPos(); int op = pkg.ReadInt(); pkg.SetPos(at);
                if (op != (int)LeashOp.PutOn) return;
                Wild w = __instance.GetComponent<Wild>();
                if (w != null && w.BeforePutOn(sender)) __state = w;
            }
            private static void Postfix(Wild __state) { if (__state != null) __state.AfterPutOn(); }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Leash), "HandOver")]
        private static class HandOverRank
        {
            /// <summary>
            /// When a worn leash on a wild or ranked beast is handed over, its Wild state is copied
            /// to the new leash. That new leash is the first owned, valid, unworn one created this
            /// same frame within 0.6 units of this one.
            /// </summary>
            private static void Prefix(AnimalLeash.Gameplay.Leash __instance)
            {
                if (!__instance.IsOwner || !__instance.Wearing) return;
                Wild w = __instance.GetComponent<Wild>();
                // A beast with rank 0 that is not wild has nothing to carry over.
                if (w == null || (w.Rank <= 0 && !w.IsWild)) return;
                foreach (AnimalLeash.Gameplay.Leash peer in AnimalLeash.Gameplay.Leash.All)
                {
                    if (peer == null || peer == __instance || !peer.Valid || !peer.IsOwner || peer.Wearing) continue;
                    if (peer._bornFrame != Time.frameCount) continue;
                    if (Vector3.Distance(peer.transform.position, __instance.transform.position) > 0.6f) continue;
                    w.CopyTo(peer.Zdo);
                    break;
                }
            }
        }

        [HarmonyPatch]
        private static class GiveBackWithRank
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // the two places Animal Leash hands out the "give it back" item
                yield return AccessTools.Method(typeof(AnimalLeash.Gameplay.Leash), "RPC_Answer");
                yield return AccessTools.Method(typeof(AnimalLeash.Gameplay.Leash), "TickWaiting");
            }

            /// <summary>
            /// Each site loads Pending.Kind and then calls GiveLeash. The ldfld becomes a nop, so
            /// the Pending stays on the stack, and the call becomes GiveBack(Player, Pending).
            /// Labels and blocks are kept on both replaced instructions.
            /// </summary>
            private static IEnumerable<CodeInstruction>
                Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                System.Reflection.FieldInfo kindFld = AccessTools.Field(typeof(AnimalLeash.Gameplay.Leash.Pending), "Kind");
                System.Reflection.MethodInfo giveLeash = AccessTools.Method(typeof(AnimalLeash.Gameplay.Leash), "GiveLeash");
                System.Reflection.MethodInfo giveBack = AccessTools.Method(typeof(Hooks), "GiveBack");

                List<CodeInstruction> list = new List<CodeInstruction>(code);
                int sites = 0;
                for (int i = 0; i < list.Count - 1; i++)
                {
                    if (list[i].opcode != OpCodes.Ldfld || !Equals(list[i].operand, kindFld)) continue;
                    if (!list[i + 1].Calls(giveLeash)) continue;
                    list[i + 1] = new CodeInstruction(OpCodes.Call, giveBack)
                        { labels = list[i + 1].labels, blocks = list[i + 1].blocks };
                    list[i] = new CodeInstruction(OpCodes.Nop) { labels = list[i].labels, blocks = list[i].blocks };
                    sites++;
                }
                if (sites == 0)
                    MonsterLeashPlugin.Log.LogWarning(
                        "No leash refund found in " + original.Name + " (Animal Leash changed?).");
                return list;
            }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Leash), "DropOnDeath")]
        private static class DropWithRank
        {
            /// <summary>
            /// A worn leash with a rank above 0 drops this mod's item of that rank instead of
            /// Animal Leash's drop. Beforehand it clears State, Rank and Wild on the ZDO so the
            /// beast no longer counts as leashed. Rank 0 falls through to the original.
            /// </summary>
            private static bool Prefix(AnimalLeash.Gameplay.Leash __instance)
            {
                if (!__instance.IsOwner || !__instance.Wearing) return true;
                int rank = __instance.Zdo.GetInt(Keys.Rank, 0);
                if (rank <= 0) return true;
                __instance.Zdo.Set(AnimalLeash.Gameplay.Keys.State, 0);
                __instance.Zdo.Set(Keys.Rank, 0);
                __instance.Zdo.Set(Keys.Wild, false);
                Item.Drop(rank, __instance.transform.position);
                return false;
            }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Items), "KindOf")]
        private static class MonsterLeashIsALeash
        {
            /// <summary>
            /// Runs only when Animal Leash did not recognise the item; this mod's item then counts
            /// as a leash whose kind is the look chosen for its rank.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData item, ref LeashKind kind, ref bool __result)
            {
                if (__result || !Item.Is(item)) return;
                kind = (LeashKind)RankRecipes.LookOf(Item.RankOf(item));
                __result = true;
            }
        }

        // our leash keeps its own tooltip.
        [HarmonyPatch]
        private static class OwnTooltip
        {
            /// <summary>
            /// The target is found by type and method name; its prefix returns false for this mod's
            /// items, which skips Animal Leash's tooltip postfix for them.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method("AnimalLeash.Gameplay.Items+Tooltip:Postfix");
            }

            private static bool Prefix(ItemDrop.ItemData item) { return !Item.Is(item); }
        }

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Patches), "Attach")]
        private static class WildBesideLeash
        {
            /// <summary>
            /// Every beast that Animal Leash attaches a leash to also gets one Wild component,
            /// added only if missing.
            /// </summary>
            private static void Postfix(GameObject go)
            {
                if (go != null && go.GetComponent<Wild>() == null) go.AddComponent<Wild>();
            }
        }

        // --- a leash on a wild beast, from the state on the zdo alone ---

        [HarmonyPatch(typeof(BaseAI), "Awake")]
        private static class LeashOnWildWearer
        {
            /// <summary>
            /// Runs after Animal Leash's own patch so a leash it already added is seen. The beast
            /// gets a leash when its ZDO shows a leash State, the Wild flag or the Kept flag.
            /// </summary>
            [HarmonyAfter(MonsterLeashPlugin.AnimalLeashGuid)]
            private static void Postfix(BaseAI __instance)
            {
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    if (zdo == null || __instance.GetComponent<AnimalLeash.Gameplay.Leash>() != null) return;
                    if (zdo.GetInt(AnimalLeash.Gameplay.Keys.State, 0) != 0 || zdo.GetBool(Keys.Wild, false) || zdo.GetBool(Keys.Kept, false))
                        AnimalLeash.Gameplay.Patches.TryAttach(__instance.gameObject);
                }
                catch (Exception e)
                {
                    MonsterLeashPlugin.Log.LogWarning("Leash on " + __instance.name + ": " + e.Message);
                }
            }
        }

        // --- between a held monster and everything else ---------------

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        private static class HeldIsNoFoe
        {
            // Only a true result is changed; when either side is held and the other is a player,
            // tamed, of the Players faction, or also held, the two are not enemies.
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!__result || Wild.Held.Count == 0 || a == null || b == null) return;
                if ((Wild.Held.Contains(a) && OnOurSide(b)) || (Wild.Held.Contains(b) && OnOurSide(a)))
                    __result = false;
            }
            private static bool OnOurSide(Character c)
            {
                return c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.Players
                    || Wild.Held.Contains(c);
            }
        }

        [HarmonyPatch(typeof(Character), "TakeOff")]
        private static class NoTakeOffOnTheLeash
        {
            /// <summary>
            /// Prevents a held wild beast from taking off. The original runs only when the beast
            /// has a rider, and runs normally when the beast is not wild or not held.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                Wild w = __instance.GetComponent<Wild>();
                if (w == null || !w.IsWild || w.Leash == null || !w.Leash.Holds) return true;
                return __instance.HaveRider();
            }
        }

        // --- above the hover text Animal Leash draws ------------------

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class WildHover
        {
            /// <summary>
            /// Ordered after Animal Leash and at low priority so the line goes below its hover
            /// text. A worn wild leash shows the struggle line, and anything else shows the use
            /// hint.
            /// </summary>
            [HarmonyAfter(MonsterLeashPlugin.AnimalLeashGuid)]
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, ref string __result)
            {
                try
                {
                    if (__instance.IsTamed() || __instance.IsPlayer()) return;
                    Wild w = __instance.GetComponent<Wild>();
                    string line = w != null && w.IsWild && w.Leash != null && w.Leash.Wearing
                        ? StruggleLine(w) : Hint(__instance, w);
                    if (string.IsNullOrEmpty(line)) return;
                    // If nothing else set hover text, the beast's name is used so the added line
                    // is not shown alone.
                    if (string.IsNullOrEmpty(__result)) __result = Lang.L(__instance.GetHoverName());
                    __result = __result + "\n" + line;
                }
                catch (Exception e)
                {
                    MonsterLeashPlugin.Log.LogWarning("Hover: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Time.time before which Sweep does nothing.
        /// </summary>
        private static float _nextSweep;

        // the best leash rank the local player carries, cached for half a second.
        private static int _best;
        private static float _bestUntil;

        /// <summary>
        /// The animal, op and rank of the Send call in progress, so GiveBack can refund the right
        /// rank if a pending is refunded during the send itself.
        /// </summary>
        private sealed class Sending
        {
            public ZDOID Animal;
            public AnimalLeash.Gameplay.LeashOp Op;
            public int Rank;
        }

        private static Sending _sending;

        [HarmonyPatch(typeof(AnimalLeash.Gameplay.Leash), "Send")]
        private static class TellOwner
        {
            /// <summary>
            /// __state holds the Waiting count before Send, so the postfix can tell whether Send
            /// added a pending request. The rank is the item's for a put-on and the ZDO's for any
            /// other op.
            /// </summary>
            private static void Prefix(AnimalLeash.Gameplay.Leash __instance, AnimalLeash.Gameplay.LeashOp op, out int __state)
            {
                __state = AnimalLeash.Gameplay.Leash.Waiting.Count;
                _sending = null;
                if (!__instance.Valid) return;
                int rank = op == AnimalLeash.Gameplay.LeashOp.PutOn ? _usingRank : __instance.Zdo.GetInt(Keys.Rank, 0);
                _sending = new Sending { Animal = __instance.Zdo.m_uid, Op = op, Rank = rank };
                if (op != AnimalLeash.Gameplay.LeashOp.PutOn) return;
                try
                {
                    // Tells the owner the rank and wild flag before Animal Leash's own request is
                    // sent.
                    __instance.NView.InvokeRPC(Keys.RpcPutOn, rank, _usingWild);
                }
                catch (Exception e)
                {
                    MonsterLeashPlugin.Log.LogWarning(
                        "Monster leash rank: " + e.Message);
                }
            }

            private static void Postfix(AnimalLeash.Gameplay.Leash __instance, int __state)
            {
                // _sending is cleared first, so a later GiveBack cannot match this send.
                Sending s = _sending; _sending = null;
                if (s == null || s.Rank <= 0 || AnimalLeash.Gameplay.Leash.Waiting.Count <= __state)        // declined, or not one of ours
                    return;
                // A grown Waiting list means Send appended one pending, and it is the last entry,
                // so the rank is tied to it for GiveBack.
                PendingRanks[AnimalLeash.Gameplay.Leash.Waiting[AnimalLeash.Gameplay.Leash.Waiting.Count - 1]] = s.Rank;
            }
        }
    }
}
