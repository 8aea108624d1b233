/*
 * Adds an escape struggle to a leashed creature, keeping its state in the networked ZDO so any
 * client can read it while only the owner moves it forward. Patches call RPC_PutOn, then
 * BeforePutOn and AfterPutOn around the leash being put on: the first stores the rank a sender
 * asked for, the second turns it into the Wild flag, and the third resets the struggle timer and
 * counters. Update then runs every quarter second, counting down the struggle time and firing each
 * scheduled struggle through Struggle. When time runs out the creature is marked subdued, and a
 * successful roll in Struggle releases it through BreakFree. Every outcome is sent to all clients
 * through RPC_Pull, which plays effects, pushes the holder back and shows messages.
 */
using System;
using System.Collections.Generic;
using AnimalLeash.Gameplay;
using MonsterLeash.Core;
using UnityEngine;

namespace MonsterLeash.Gameplay
{
    /// <summary>
    /// One leashed monster. The animal's own <see cref="Leash"/> already handles the hold, the drag and the
    /// bond break; what this adds is the chance, the struggle against it, and the calm.
    ///
    /// State lives on the ZDO (wild, rank, subdued, left, done, escapes). The struggle runs on the owner.
    /// </summary>
    public class Wild : MonoBehaviour
    {
        /// <summary>Characters whose AI this mod is holding still. Read by the prefix.</summary>
        public static readonly HashSet<Character> Held = new HashSet<Character>();

        private ZNetView _nview;
        /// <summary>
        /// _nextTick paces Update to one pass per 0.25 s; _lastTick gives the time between passes
        /// and stays 0 until the first pass.
        /// </summary>
        private float _nextTick, _lastTick;
        /// <summary>
        /// Accumulates elapsed time so the remaining struggle time is written to the ZDO about once
        /// a second rather than every tick.
        /// </summary>
        private float _saveLeft;
        /// <summary>
        /// Set once KeepFromDespawning has run here as owner; until then Update retries it whenever
        /// the ZDO's Kept flag is true, so a new owner applies it too.
        /// </summary>
        private bool _keptApplied;
        /// <summary>When this monster was first seen with no leash while it should have one. After a few
        /// seconds without one it is released.</summary>
        private float _noneSince = -1f;
        /// <summary>Ranks handed in just before the animal is leashed, by who did it.</summary>
        private readonly Dictionary<long, (int rank, bool wild)> _asked = new Dictionary<long, (int, bool)>();
        /// <summary>
        /// Local copy of the remaining struggle seconds; -1 means reload it from the ZDO, which
        /// happens after put-on, after breaking free, and while this client is not owner.
        /// </summary>
        private float _left = -1f;

        public Leash Leash { get; private set; }
        public Character Character { get; private set; }
        /// <summary>
        /// Guards all ZDO access; the state properties below return false or zero instead of
        /// reading when it fails.
        /// </summary>
        public bool Valid => _nview != null && _nview.IsValid() && _nview.GetZDO() != null;
        private ZDO Zdo => _nview.GetZDO();

        private void Awake()
        {
            Leash = GetComponent<Leash>();
            Character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            // Without a valid view no RPCs are registered, so RPC_PutOn and RPC_Pull never reach
            // this instance.
            if (!Valid)
            {
                return;
            }

            _nview.Register<int, bool>(Keys.RpcPutOn, RPC_PutOn);
            _nview.Register<long, int>(Keys.RpcPull, RPC_Pull);
        }

        /// <summary>
        /// Keeps the static set from holding a destroyed character.
        /// </summary>
        private void OnDestroy() => Held.Remove(Character);

        // ---- state ----

        public bool IsWild => Valid && Zdo.GetBool(Keys.Wild);
        public int Rank => Valid ? Zdo.GetInt(Keys.Rank) : 0;
        public bool Subdued => Valid && Zdo.GetBool(Keys.Subdued);
        public int Escapes => Valid ? Zdo.GetInt(Keys.Escapes) : 0;
        public float Left => Valid ? Zdo.GetFloat(Keys.Left) : 0f;
        public int Done => Valid ? Zdo.GetInt(Keys.Done) : 0;

        /// <summary>True while the animal is being led by the rope, or tied up and calm.</summary>
        public bool HoldsCalm =>
            Leash != null && Leash.Valid &&
            (Leash.State is LeashState.Walk or LeashState.Hold or LeashState.Run ||
             Leash.State == LeashState.Tied && Leash.Calm);

        /// <summary>The chance the animal breaks free before the struggles are spent, from where it stands now.</summary>
        public double ChanceLeft()
        {
            if (!IsWild || Subdued)
            {
                return 0;
            }

            RankNeed need = Ranks.For(Character);
            double p = Odds.Escape(Cfg.Tuning, Rank - need.Rank, need.Boss, Character.GetHealthPercentage(), Escapes);
            // n is at least 1 and left never goes negative, so once Done reaches n the result is
            // 0.
            int n = Math.Max(1, Cfg.Struggles.Value), left = Math.Max(0, n - Done);
            double one = Odds.PerStruggle(p, n);
            // Chance of at least one success over the remaining struggles: with a per-struggle
            // chance of 0.1 and 3 left, 1 - 0.9^3 = 0.271.
            return 1 - Math.Pow(1 - one, left);
        }

        // ---- called by the patches ----

        /// <summary>Before Leash.PutOn runs. Remembers the rank until <see cref="BeforePutOn"/>.</summary>
        internal void RPC_PutOn(long sender, int rank, bool wild)
        {
            // Non-owners drop the ask; a later BeforePutOn on them finds nothing and yields rank
            // 0, not wild.
            if (!_nview.IsOwner())
            {
                return;
            }

            // Negative ranks are stored as 0; a second ask from the same sender overwrites the
            // first.
            _asked[sender] = (Math.Max(0, rank), wild);
        }

        /// <summary>Decide now, while Leash.PutOn is still in flight.</summary>
        internal bool BeforePutOn(long sender)
        {
            // Only decides for an animal not yet on a leash; otherwise Wild and Rank are left
            // untouched.
            if (Leash == null || Leash.State != LeashState.None)
            {
                return false;
            }

            // When the sender asked nothing, ask stays at its default: rank 0, not wild.
            _asked.TryGetValue(sender, out var ask);
            // Removed whether used or not, so an old ask cannot apply to a later leashing.
            _asked.Remove(sender);

            // Rank is stored even when the animal does not turn wild.
            Zdo.Set(Keys.Rank, ask.rank);
            // Wild only when asked, not tamed, and Hooks.Refusal returns null for this rank.
            bool on = ask.wild && !Character.IsTamed() && Hooks.Refusal(Character, ask.rank) == null;
            Zdo.Set(Keys.Wild, on);
            return on;
        }

        /// <summary>After Leash.PutOn ran.</summary>
        internal void AfterPutOn()
        {
            // PutOn left no leash on, so the flag set in BeforePutOn is undone.
            if (Leash == null || Leash.State == LeashState.None)
            {
                Zdo.Set(Keys.Wild, false);
                return;
            }

            Zdo.Set(Keys.Subdued, false);
            // Full struggle time straight from config; Update clamps the same setting to at least
            // 1 s.
            Zdo.Set(Keys.Left, Cfg.StruggleSeconds.Value);
            Zdo.Set(Keys.Done, 0);
            Zdo.Set(Keys.Kept, true);
            _noneSince = -1;
            // Forces Update to reload the fresh Left value from the ZDO.
            _left = -1;
            KeepFromDespawning();
        }

        /// <summary>Copies this monster's state to another ZDO.</summary>
        internal void CopyTo(ZDO z)
        {
            foreach (int k in new[] { Keys.Rank, Keys.Done, Keys.Escapes })
            {
                z.Set(k, Zdo.GetInt(k));
            }

            foreach (int k in new[] { Keys.Wild, Keys.Subdued, Keys.Kept })
            {
                z.Set(k, Zdo.GetBool(k));
            }

            // Left is the only float; together these cover every key this class writes except
            // LastPull.
            z.Set(Keys.Left, Zdo.GetFloat(Keys.Left));
        }

        /// <summary>Keeps the AI from despawning a leashed monster by day or as an event creature.</summary>
        private void KeepFromDespawning()
        {
            // Skipped on non-owners, leaving _keptApplied false so Update tries again if ownership
            // moves here.
            if (!Cfg.KeepLeashed.Value || !_nview.IsOwner())
            {
                return;
            }

            if (GetComponent<BaseAI>() is MonsterAI m)
            {
                if (m.DespawnInDay())
                {
                    m.SetDespawnInDay(false);
                }

                if (m.IsEventCreature())
                {
                    m.SetEventCreature(false);
                }
            }

            // Set even when there is no MonsterAI, so the check is not repeated every tick.
            _keptApplied = true;
        }

        // ---- the struggle ----

        private void Update()
        {
            if (!Valid || Leash == null)
            {
                return;
            }

            float now = Time.time;
            if (now < _nextTick)
            {
                return;
            }

            // Elapsed time is capped at 1 s so a long stall cannot drain the timer at once; the
            // very first pass counts as 0.25 s.
            float dt = _lastTick > 0 ? Mathf.Min(1f, now - _lastTick) : 0.25f;
            _lastTick = now;
            _nextTick = now + 0.25f;

            // A leashed animal held calm is kept still by the AI prefix.
            bool held = IsWild;
            // Runs on every client before the owner check, so each keeps its own Held set in step
            // with the ZDO flags.
            if (held && Cfg.Peaceful.Value && HoldsCalm)
            {
                Held.Add(Character);
            }
            else
            {
                Held.Remove(Character);
            }

            if (!_nview.IsOwner())
            {
                // A non-owner forgets its local timer so it reloads from the ZDO if it becomes
                // owner.
                _left = -1;
                return;
            }

            if (!_keptApplied && Zdo.GetBool(Keys.Kept))
            {
                KeepFromDespawning();
            }

            if (!held)
            {
                return;
            }

            LeashState state = Leash.State;
            if (state == LeashState.None)
            {
                // A missing leash gets a grace period: the first sighting only records the time,
                // and Wild and Subdued are cleared once it has lasted over 3 s.
                if (_noneSince < 0)
                {
                    _noneSince = now;
                    return;
                }

                if (now - _noneSince > 3f)
                {
                    Zdo.Set(Keys.Wild, false);
                    Zdo.Set(Keys.Subdued, false);
                    _noneSince = -1;
                }

                return;
            }

            // The leash is back, so the grace period starts over next time.
            _noneSince = -1;

            // A subdued or dead animal no longer struggles; its timer stays as last saved.
            if (Zdo.GetBool(Keys.Subdued) || state == LeashState.Dead || Character.IsDead())
            {
                return;
            }

            float time = Mathf.Max(1f, Cfg.StruggleSeconds.Value);
            if (_left < 0)
            {
                // Reads the saved value, falling back to the full time if none was written.
                _left = Zdo.GetFloat(Keys.Left, time);
            }

            _left -= dt;

            int n = Math.Max(1, Cfg.Struggles.Value);
            int done = Zdo.GetInt(Keys.Done);
            // spent is seconds since the struggle began, e.g. time 30 and _left 18 gives 12;
            // Odds.StruggleAt gives the moment for struggle number done, jittered per monster
            // through Seed, and at most one struggle fires per tick.
            double spent = time - _left;
            if (done < n && spent >= Odds.StruggleAt(time, n, done, Odds.Jitter(Seed, done)))
            {
                // Done and Left are saved before rolling so the count holds even if BreakFree
                // runs.
                Zdo.Set(Keys.Done, done + 1);
                Zdo.Set(Keys.Left, _left);
                // A break-free ends the tick; a failed pull falls through, so the timer can still
                // run out on the same tick.
                if (Struggle(n))
                {
                    return;
                }
            }

            // Time ran out with the animal still held: it is marked subdued and every client is
            // told.
            if (_left <= 0)
            {
                Zdo.Set(Keys.Left, 0f);
                Zdo.Set(Keys.Subdued, true);
                Broadcast(PullOutcome.Subdued);
                return;
            }

            _saveLeft += dt;
            if (_saveLeft >= 1f)
            {
                _saveLeft = 0;
                Zdo.Set(Keys.Left, _left);
            }
        }

        /// <summary>Stable for as long as the ZDO exists and differs per monster.</summary>
        private long Seed => Zdo.m_uid.UserID ^ ((long)Zdo.m_uid.ID << 20);

        /// <summary>
        /// Rolls one struggle with the same odds ChanceLeft uses, so both agree for the current
        /// rank, health and escapes.
        /// </summary>
        private bool Struggle(int n)
        {
            RankNeed need = Ranks.For(Character);
            double p = Odds.Escape(Cfg.Tuning, Rank - need.Rank, need.Boss, Character.GetHealthPercentage(), Escapes);
            double one = Odds.PerStruggle(p, n);
            bool free = UnityEngine.Random.value < one;
            // A self-test hook may override the roll.
            if (Dev.SelfTest.ForcePull != null)
            {
                free = Dev.SelfTest.ForcePull(this, free);
            }

            // Stamps the network time of the latest pull, in ticks.
            Zdo.Set(Keys.LastPull, ZNet.instance.GetTime().Ticks);
            MonsterLeashPlugin.Log.LogDebug(
                $"{name} pulls at rank {Rank} (needs {need.Rank}{(need.Boss ? " boss" : "")}), health {Character.GetHealthPercentage():0.00}, escapes {Escapes}: p {one:0.000} of {p:0.000} -> {(free ? "free" : "held")}");
            if (free)
            {
                BreakFree();
                return true;
            }

            Broadcast(PullOutcome.Pulled);
            // Points from the holder, or the fallback point, to the animal, flattened to the
            // ground; a near-zero vector falls back to backward.
            Vector3 dir = transform.position - HolderPosition(out _);
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = -transform.forward;
            }

            Character.Stagger(dir.normalized);
            return false;
        }

        public void BreakFree()
        {
            if (!_nview.IsOwner())
            {
                return;
            }

            // Holder and rank are read before the state below is cleared, and the holder id is
            // passed to Broadcast explicitly instead of being read again from the leash.
            HolderPosition(out Player holder);
            long who = Leash.HolderId;
            int rank = Rank;
            Broadcast(PullOutcome.BrokeFree, who);

            Leash.SetState(LeashState.None);
            Held.Remove(Character);
            _left = -1;
            Zdo.Set(Keys.Wild, false);
            Zdo.Set(Keys.Subdued, false);
            Zdo.Set(Keys.Rank, 0);
            // Each escape is counted and feeds later odds through Escapes.
            Zdo.Set(Keys.Escapes, Zdo.GetInt(Keys.Escapes) + 1);

            if (rank > 0)
            {
                // Drops an item for the rank that was used, only when there was one.
                Item.Drop(rank, transform.position);
            }

            if (holder == null)
            {
                // With no rope holder found, the closest player within 40 units becomes the
                // target.
                holder = Player.GetClosestPlayer(transform.position, 40f);
            }

            if (GetComponent<BaseAI>() is { } ai)
            {
                ai.ResetPatrolPoint();
                if (holder != null)
                {
                    ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    if (ai is MonsterAI m)
                    {
                        m.m_targetCreature = holder;
                    }

                    ai.Alert();
                }
            }

            MonsterLeashPlugin.Log.LogInfo($"{name} broke free (escapes now {Escapes}).");
        }

        /// <summary>Where the one holding the rope is, or the anchor when nobody is found.</summary>
        private Vector3 HolderPosition(out Player holder)
        {
            // Fallback order: the holder's position, then the saved anchor while tied or held,
            // then a point one unit behind the animal.
            holder = Leash.FindPlayer(Leash.HolderId);
            if (holder != null)
            {
                return holder.transform.position;
            }

            if (Leash.State == LeashState.Tied || Leash.State == LeashState.Hold)
            {
                return Zdo.GetVec3(AnimalLeash.Gameplay.Keys.Anchor, transform.position);
            }

            return transform.position - transform.forward;
        }

        private void Broadcast(PullOutcome o, long holder = 0)
        {
            // 0 means use whoever holds the leash now.
            if (holder == 0)
            {
                holder = Leash.HolderId;
            }

            // Sent to everybody, this owner included, so RPC_Pull runs on each client.
            _nview.InvokeRPC(ZNetView.Everybody, Keys.RpcPull, holder, (int)o);
        }

        private void RPC_Pull(long sender, long holderId, int outcome)
        {
            if (!Valid)
            {
                return;
            }

            try
            {
                var o = (PullOutcome)outcome;
                // Everyone sees it pull; only the holder feels it.
                if (o != PullOutcome.Subdued && GetComponent<BaseAI>() is { m_alertedEffects: { } fx })
                {
                    fx.Create(transform.position, transform.rotation, transform, 1f);
                }

                Player me = Player.m_localPlayer;
                // No local player, as on a dedicated server, so nothing more to show.
                if (me == null)
                {
                    return;
                }

                bool mine = holderId != 0 && me.GetPlayerID() == holderId;
                // Players other than the holder only react within 30 units.
                if (!mine && Vector3.Distance(me.transform.position, transform.position) > 30f)
                {
                    return;
                }

                string name = Leash != null ? Leash.Name : Lang.L(Character.m_name);
                if (o == PullOutcome.Pulled && mine)
                {
                    Vector3 d = transform.position - me.transform.position;
                    d.y = 0;
                    float mass = Character.m_body != null ? Character.m_body.mass : 50f;
                    // Push force grows with the animal's mass, clamped to 10..1000: mass 200 gives
                    // 25 + 30 = 55, and no body counts as 50, giving 32.5.
                    me.ApplyPushback(d.normalized, 25f + Mathf.Clamp(mass, 10f, 1000f) * 0.15f);
                    if (Ranks.For(Character).Boss)
                    {
                        me.Stagger(-d.normalized);
                    }
                }

                // With struggle messages off, pull messages are hidden; break-free and subdued
                // still show.
                if (!Cfg.StruggleMessages.Value && o == PullOutcome.Pulled)
                {
                    return;
                }

                string key = o switch
                {
                    PullOutcome.BrokeFree => "ml_msg_free",
                    PullOutcome.Pulled => "ml_msg_pull",
                    _ => "ml_msg_subdued"
                };
                // Pull messages go only to the holder.
                if (o == PullOutcome.Pulled && !mine)
                {
                    return;
                }

                // Centre for a break-free or for the holder, top-left for a subdued outcome seen
                // by a bystander.
                me.Message(o == PullOutcome.BrokeFree || mine ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                    Lang.T(key, name));
            }
            catch (Exception e)
            {
                // Any error while showing the outcome is logged as a warning and not rethrown.
                MonsterLeashPlugin.Log.LogWarning($"Pull: {e.Message}");
            }
        }
    }
}
