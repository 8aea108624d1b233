// Stand-in for the game's creatures and players: health and death, factions and taming, what a
// player looks at and uses, and the monster AI's choice of enemy. No combat, movement or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }
    public HitType m_hitType;
    public float m_damage;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Every enabled prefab is placed at the given position and rotation only; the parent, scale
    /// and variant arguments are ignored, whereas the game attaches effects to the parent, scales
    /// them and keeps only those of the asked variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>What the HUD shows the player: printed on the console, and kept.</summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; } = new MessageHud();
    public readonly List<string> m_shown = new List<string>();

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add(text);
        Console.WriteLine(type == MessageType.Center ? "[centre] " + text : "[top left] " + text);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public bool m_flying;
    public float m_walkSpeed = 2f, m_runSpeed = 4f, m_speed = 2f;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public HitData m_lastHit;
    private bool _dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && !_dead && GetHealth() <= 0f)
        {
            _dead = true;
            OnDeath();
        }
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => _dead;

    /// <summary>A creature dies and is removed; its ZDO goes with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => m_nview.Destroy();

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
    public void SetLevel(int level) => m_nview.GetZDO().Set(ZDOVars.s_level, level);

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));

    public virtual string GetHoverName() => m_name;

    /// <summary>A tame creature shows its Tameable's text; a wild one none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        var tame = GetComponent<Tameable>();
        return tame != null ? tame.GetHoverText() : "";
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => !m_flying;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeOff() => m_flying = true;
    public void Land() => m_flying = false;
    public bool HaveRider() => GetComponent<Tameable>()?.HaveRider() ?? false;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;

    /// <summary>No physics here: a stagger or a push moves nobody.</summary>
    public void Stagger(Vector3 forceDirection) { }
    public void ApplyPushback(Vector3 dir, float pushForce) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>Using an item on what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        var hovering = (this as Player)?.m_hovering;
        var target = hovering != null ? hovering.GetComponentInParent<Interactable>() : null;
        if (target == null || !target.UseItem(this, item))
            (this as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public GameObject m_hovering;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> _knownMaterials = new HashSet<string>();
    public Transform m_eye;
    public float m_lookPitch;
    private CraftingStation _station;
    private bool _god, _ghost;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }
    /// <summary>
    /// A player's death does nothing in this stub and the player is not removed, unlike the game,
    /// where dying leaves a tombstone with the player's items and leads to a respawn.
    /// </summary>
    protected override void OnDeath() { }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => !p.IsDead() && Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public void SetPlayerID(long id, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview.GetZDO().GetString(ZDOVars.s_playerName);
    public override string GetHoverName() => GetPlayerName();

    /// <summary>
    /// Amount and icon are ignored and only the text is shown, whereas the game's HUD also shows
    /// the icon and amount beside top-left messages.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(type, msg);

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>The use key on an object: its Interactable answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        target?.Interact(this, hold, alt);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>A recipe is learned once every material its first quality asks for has been carried.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (var item in m_inventory.GetAllItems()) _knownMaterials.Add(item.m_shared.m_name);
        foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null))
            if (recipe.m_resources.All(r => r.m_resItem == null || r.GetAmount(1) <= 0 || _knownMaterials.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
    public CraftingStation GetCurrentCraftingStation() => _station;
    public void SetCraftingStation(CraftingStation station) => _station = station;

    /// <summary>The materials of a recipe's quality, and its station at the level it asks for.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount)
                return false;
        var station = recipe.GetRequiredStation(qualityLevel);
        return station == null || (_station != null && _station.m_name == station.m_name
                                   && _station.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int multiplier = 1)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
    }

    // Used by the add-on's in-game self test to move about the world; here they only set what they name.
    public void SetGodMode(bool god) => _god = god;
    public void SetGhostMode(bool ghost) => _ghost = ghost;
    public override bool InGodMode() => _god;
    public override bool InGhostMode() => _ghost;
    public bool IsTeleporting() => false;
    /// <summary>
    /// The move happens at once and always reports true, and IsTeleporting is fixed at false; the
    /// game's teleport instead waits for the target area to load and reports teleporting while it
    /// does.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
    public void UpdateEyeRotation() { }
    /// <summary>
    /// Every input is discarded, so nothing moves, attacks, blocks or jumps; the game's SetControls
    /// drives the character from these values each frame.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) { }
}

public class PlayerController : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }
    public EffectList m_alertedEffects = new EffectList();
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public float m_viewRange = 30f;
    protected Character m_character;
    protected ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    public TimeSpan GetTimeSinceSpawned() => ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime));

    /// <summary>Same side or not. A tame creature is on the players' side; beasts and bosses fight
    /// only players; dvergr only when angered; monsters of different kinds fight each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = Side(a), fb = Side(b);
        if (fa == fb) return false;
        if (fa == Character.Faction.Players || fb == Character.Faction.Players)
        {
            var other = fa == Character.Faction.Players ? b : a;
            return Side(other) != Character.Faction.Dverger || (other.GetComponent<BaseAI>()?.IsAggravated() ?? false);
        }
        return !new[] { fa, fb }.Any(f => f == Character.Faction.AnimalsVeg || f == Character.Faction.Boss);
    }

    private static Character.Faction Side(Character c) =>
        c.IsTamed() || c.m_faction == Character.Faction.PlayerSpawned ? Character.Faction.Players : c.m_faction;

    public bool IsAggravated() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);
    public void SetAggravated(bool aggro, AggravatedReason reason) => m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggro);
    /// <summary>No movement here: an alerted creature does nothing else.</summary>
    public void Alert() { }
    /// <summary>No patrols here either.</summary>
    public void ResetPatrolPoint() { }
}

public class MonsterAI : BaseAI
{
    private static readonly int s_despawn = "DespawnInDay".GetStableHashCode();
    private static readonly int s_event = "EventCreature".GetStableHashCode();
    public Character m_targetCreature;
    public bool m_despawnInDay;
    public bool m_eventCreature;
    public bool m_fleeIfLowHealth;

    /// <summary>Keeps an enemy in sight as its target, or picks the nearest one in view.</summary>
    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
        if (m_targetCreature != null && !m_targetCreature.IsDead() && IsEnemy(m_character, m_targetCreature)) return;
        m_targetCreature = Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead() && IsEnemy(m_character, c)
                        && Vector3.Distance(c.transform.position, transform.position) < m_viewRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
    }

    public bool DespawnInDay() => m_nview.GetZDO().GetBool(s_despawn, m_despawnInDay);
    public void SetDespawnInDay(bool despawn) => m_nview.GetZDO().Set(s_despawn, despawn);
    public bool IsEventCreature() => m_nview.GetZDO().GetBool(s_event, m_eventCreature);
    public void SetEventCreature(bool despawn) => m_nview.GetZDO().Set(s_event, despawn);
    /// <summary>No movement here: a follow target changes nothing.</summary>
    public void SetFollowTarget(GameObject go) { }
}

public class Tameable : MonoBehaviour, Interactable
{
    private Character _character;
    private void Awake() => _character = GetComponent<Character>();

    public void Tame()
    {
        _character.SetTamed(true);
        GetComponent<MonsterAI>()?.SetAggravated(false, BaseAI.AggravatedReason.Damage);
    }

    public string GetHoverText() => _character.IsTamed() ? Localization.instance.Localize(_character.GetHoverName()) : "";
    /// <summary>
    /// There is never a rider, and using the creature does nothing and reports false; in the game a
    /// saddled creature can carry a rider, and using a tame one pets it.
    /// </summary>
    public bool HaveRider() => false;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A young creature that grows into its adult prefab after its time.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    private ZNetView _nview;
    private BaseAI _ai;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _ai = GetComponent<BaseAI>();
    }

    private void Update() => GrowUpdate();

    public void GrowUpdate()
    {
        if (!_nview.IsValid() || !_nview.IsOwner() || _ai.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        var grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        var young = GetComponent<Character>();
        if (m_inheritTame) grown.SetTamed(young.IsTamed());
        grown.SetLevel(young.GetLevel());
        _nview.Destroy();
    }
}

public class CharacterTimedDestruction : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
