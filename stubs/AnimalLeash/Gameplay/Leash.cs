// Replacement of the animal leash plug-in: one creature's leash. The owner of the creature decides:
// a player's request goes to it, and its answer comes back; while led, the creature follows its holder.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AnimalLeash.Gameplay
{
    public enum LeashState { None = 0, Free = None, Led = 1, Walk = Led, Hold = 2, Run = 3, Tied = 4, Dead = 5 }
    public enum LeashOp { PutOn = 1, TakeOff = 2 }
    public enum LeashKind { Red = 0, Chain = 1, Bronze = 2, GleipnirLook = 3 }

    public static class Keys
    {
        public static readonly int State = "al_state".GetStableHashCode();
        public static readonly int Holder = "al_holder".GetStableHashCode();
        public static readonly int Anchor = "al_anchor".GetStableHashCode();
        public static readonly int Kind = "al_kind".GetStableHashCode();
        public static readonly int Calm = "al_calm".GetStableHashCode();
    }

    public static class Kinds
    {
        private static readonly float[] Reach = { 3f, 4f, 5f, 8f };
        /// <summary>How far a leash of this kind reaches, tied fast or in hand.</summary>
        public static float TieLength(LeashKind kind) => Reach[(int)kind];
    }

    public class Leash : MonoBehaviour
    {
        /// <summary>A request sent to a creature's owner, waiting for its answer.</summary>
        public sealed class Pending
        {
            public ZDOID Animal;
            public LeashOp Op;
            public LeashKind Kind;
            public int Id;
            public float Since;
        }

        public const string RpcRequest = "AL_Request";
        public const string RpcAnswer = "AL_Answer";
        /// <summary>How long a request waits for its answer before the leash comes back.</summary>
        public const float AnswerSeconds = 5f;
        public static readonly List<Leash> All = new List<Leash>();
        public static readonly List<Pending> Waiting = new List<Pending>();
        private static int s_requests;
        public int _bornFrame;

        public Character Character { get; private set; }
        public ZNetView NView { get; private set; }
        public Tameable Tame => GetComponent<Tameable>();
        public bool Valid => NView != null && NView.IsValid();
        public ZDO Zdo => NView.GetZDO();
        public bool IsOwner => Valid && NView.IsOwner();
        public LeashState State => Valid ? (LeashState)Zdo.GetInt(Keys.State) : LeashState.None;
        public long HolderId => Valid ? Zdo.GetLong(Keys.Holder) : 0L;
        public LeashKind Kind => Valid ? (LeashKind)Zdo.GetInt(Keys.Kind) : LeashKind.Red;
        public bool Wearing => State != LeashState.None && State != LeashState.Dead;
        public bool Holds => State == LeashState.Led || State == LeashState.Hold || State == LeashState.Run;
        public bool Calm => Valid && Zdo.GetBool(Keys.Calm);
        public string Name => Localization.instance.Localize(Character.GetHoverName());
        public float RopeLength => Kinds.TieLength(Kind) + BodyRadiusOf(Character);

        /// <summary>Only a living, tame creature takes a leash.</summary>
        public bool CanWear
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Character != null && !Character.IsDead() && Character.IsTamed();
        }

        private void Awake()
        {
            Character = GetComponent<Character>();
            NView = GetComponent<ZNetView>();
            _bornFrame = Time.frameCount;
            All.Add(this);
            if (!Valid) return;
            NView.Register<ZPackage>(RpcRequest, RPC_Request);
            NView.Register<int, int, bool>(RpcAnswer, RPC_Answer);
        }

        private void OnDestroy() => All.Remove(this);

        public static Leash Of(GameObject go) => go != null ? go.GetComponent<Leash>() : null;
        public static Player FindPlayer(long playerId) =>
            playerId == 0L ? null : Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerId);
        public static float BodyRadiusOf(Character c)
        {
            var body = c != null ? c.GetComponent<CapsuleCollider>() : null;
            return body != null ? body.radius : 0.5f;
        }

        public bool LedBy(long playerId) => Holds && HolderId == playerId;

        public void SetState(LeashState state)
        {
            Zdo.Set(Keys.State, (int)state);
            if (!Holds) Zdo.Set(Keys.Holder, 0L);
        }

        /// <summary>The player uses a leash item on this creature: it leaves the pack, and the owner is asked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseLeash(Player p, ItemDrop.ItemData item)
        {
            var kind = LeashKind.Red;
            if (!Valid || p == null || !Items.KindOf(item, ref kind)) return false;
            if (Wearing)
            {
                p.Message(MessageHud.MessageType.Center, Texts.T("al_msg_worn", Name));
                return true;
            }
            if (!Character.IsTamed())
            {
                p.Message(MessageHud.MessageType.Center, Texts.T("al_msg_tame", Name));
                return true;
            }
            p.GetInventory().RemoveItem(item, 1);
            Send(LeashOp.PutOn, kind);
            return true;
        }

        /// <summary>Asks the owner. The package holds: the operation, the player's id and name, where
        /// the player stands, the post to tie to (none: led), the kind, the way the player faces, the
        /// request's number, and whether it is tied.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(LeashOp op, LeashKind kind)
        {
            var p = Player.m_localPlayer;
            var pending = new Pending { Animal = Zdo.m_uid, Op = op, Kind = kind, Id = ++s_requests, Since = Time.time };
            Waiting.Add(pending);
            var pkg = new ZPackage();
            pkg.Write((int)op); pkg.Write(p.GetPlayerID()); pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position); pkg.Write(ZDOID.None); pkg.Write((int)kind);
            pkg.Write(p.transform.forward); pkg.Write(pending.Id); pkg.Write(false);
            NView.InvokeRPC(RpcRequest, pkg);
        }

        /// <summary>On the owner: a leash goes on a free creature that can wear it, and comes off for
        /// its holder; the asker is answered either way.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Request(long sender, ZPackage pkg)
        {
            if (!IsOwner) return;
            var op = (LeashOp)pkg.ReadInt();
            long player = pkg.ReadLong();
            pkg.ReadString(); pkg.ReadVector3(); pkg.ReadZDOID();
            var kind = (LeashKind)pkg.ReadInt();
            pkg.ReadVector3();
            int id = pkg.ReadInt();
            pkg.ReadBool();
            bool ok = false;
            if (op == LeashOp.PutOn && State == LeashState.None && CanWear)
            {
                Zdo.Set(Keys.Holder, player);
                Zdo.Set(Keys.Kind, (int)kind);
                SetState(LeashState.Led);
                ok = true;
            }
            else if (op == LeashOp.TakeOff && LedBy(player))
            {
                SetState(LeashState.None);
                ok = true;
            }
            NView.InvokeRPC(sender, RpcAnswer, id, (int)op, ok);
        }

        /// <summary>On the asker: the leash comes back when putting it on was refused, or taking it off was done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Answer(long sender, int id, int op, bool ok)
        {
            var pending = Waiting.FirstOrDefault(q => q.Id == id && (int)q.Op == op && q.Animal == Zdo.m_uid);
            if (pending == null) return;
            Waiting.Remove(pending);
            var player = Player.m_localPlayer;
            if (pending.Op == LeashOp.PutOn ? !ok : ok) GiveLeash(player, pending.Kind);
        }

        /// <summary>A put-on left unanswered too long counts as refused.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TickWaiting()
        {
            foreach (var pending in Waiting.Where(q => Time.time - q.Since > AnswerSeconds).ToList())
            {
                Waiting.Remove(pending);
                var player = Player.m_localPlayer;
                if (pending.Op == LeashOp.PutOn && player != null) GiveLeash(player, pending.Kind);
            }
        }

        public static void GiveLeash(Player p, LeashKind kind)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(Items.PrefabOf(kind));
            if (p == null || prefab == null || p.GetInventory().AddItem(prefab, 1) != null) return;
            ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), 1, p.transform.position, Quaternion.identity);
        }

        /// <summary>The leash of a creature that dies falls to the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropOnDeath()
        {
            if (!IsOwner || !Wearing) return;
            var prefab = ObjectDB.instance.GetItemPrefab(Items.PrefabOf(Kind));
            SetState(LeashState.Dead);
            if (prefab != null)
                ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), 1, transform.position + Vector3.up, Quaternion.identity);
        }

        /// <summary>A creature replaced by another in its place (a young one grown up) passes its leash
        /// to the leash born there this frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandOver()
        {
            if (!IsOwner || !Wearing) return;
            var heir = All.FirstOrDefault(l => l != null && l != this && l.IsOwner && !l.Wearing && l._bornFrame == Time.frameCount
                                               && Vector3.Distance(l.transform.position, transform.position) <= 0.6f);
            if (heir == null) return;
            heir.Zdo.Set(Keys.Holder, HolderId);
            heir.Zdo.Set(Keys.Kind, (int)Kind);
            heir.Zdo.Set(Keys.State, (int)State);
            Zdo.Set(Keys.State, (int)LeashState.None);
        }

        /// <summary>Lets go: reason 1, the holder is gone; 2, the holder is too far.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Slip(int reason) => SetState(LeashState.None);

        /// <summary>The lines a tame creature's hover text gets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Hover()
        {
            if (Character == null || !Character.IsTamed()) return "";
            var me = Player.m_localPlayer;
            if (me != null && LedBy(me.GetPlayerID())) return Texts.T("al_hover_takeoff");
            return Wearing ? Texts.T("al_hover_led", FindPlayer(HolderId)?.GetPlayerName() ?? "?") : "";
        }

        /// <summary>On the owner, while led: follows the holder, never farther than the rope.</summary>
        private void Update()
        {
            if (!IsOwner || !Holds) return;
            var holder = FindPlayer(HolderId);
            if (holder == null || holder.IsDead()) { Slip(1); return; }
            var to = holder.transform.position - transform.position;
            to.y = 0f;
            float d = to.magnitude, rope = RopeLength;
            if (d > rope * 4f) Slip(2);
            else if (d > rope) transform.position += to.normalized * (d - rope);
        }
    }
}
