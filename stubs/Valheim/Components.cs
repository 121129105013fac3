// Stand-in for the game's components (assembly_valheim): the fields the add-on reads and the RPC
// handlers that do the game's work on the ZDO when the server owns the object.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Marks a component a player can use directly (a fact of the game, not of this add-on).</summary>
public interface Interactable { }

/// <summary>Shared plumbing: the view of the object this component belongs to.</summary>
public abstract class NetBehaviour : MonoBehaviour
{
    protected ZNetView m_nview;
    protected ZDO Data => m_nview.GetZDO();
    protected bool Owner => m_nview && m_nview.IsOwner();
    protected virtual void Awake() { m_nview = GetComponentInParent<ZNetView>(true); }
}

public class Piece : MonoBehaviour { }
public class WearNTear : MonoBehaviour { public bool m_staticPosition = true; }
public class BossStone : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class MapTable : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
public class Switch : MonoBehaviour, Interactable { }
public class Chair : MonoBehaviour, Interactable { }
public class Barber : MonoBehaviour, Interactable { }
public class Bed : MonoBehaviour, Interactable { }
public class CraftingStation : MonoBehaviour, Interactable { }
public class PrivateArea : MonoBehaviour, Interactable { }
public class Beehive : MonoBehaviour, Interactable { }
public class SapCollector : MonoBehaviour, Interactable { }
public class Feast : MonoBehaviour, Interactable { }
public class ArcheryTarget : MonoBehaviour, Interactable { }
public class Teleport : MonoBehaviour, Interactable { }
public class Vegvisir : MonoBehaviour, Interactable { }
public class RuneStone : MonoBehaviour, Interactable { }
public class WayStone : MonoBehaviour, Interactable { }
public class Ladder : MonoBehaviour, Interactable { }
public class Tameable : MonoBehaviour, Interactable { }

public class Door : NetBehaviour, Interactable
{
    protected override void Awake() { base.Awake(); m_nview.Register<bool>("UseDoor", RPC_UseDoor); }

    void RPC_UseDoor(long uid, bool forward)
    {
        if (!Owner) return;
        Data.Set(ZDOVars.s_state, Data.GetInt(ZDOVars.s_state) != 0 ? 0 : forward ? 1 : -1);
    }
}

public class Pickable : NetBehaviour, Interactable
{
    public float m_respawnTimeMinutes;
    public bool m_hideWhenPicked = true;
    protected override void Awake() { base.Awake(); m_nview.Register("RPC_Pick", RPC_Pick); }
    public bool GetPicked() => m_nview.IsValid() && Data.GetBool(ZDOVars.s_picked);

    void RPC_Pick(long sender)
    {
        if (Owner && !GetPicked()) Data.Set(ZDOVars.s_picked, true);
    }
}

public class PickableItem : NetBehaviour, Interactable
{
    bool m_picked;
    protected override void Awake() { base.Awake(); m_nview.Register("RPC_Pick", RPC_Pick); }

    void RPC_Pick(long sender)
    {
        if (Owner) m_picked = true;
    }
}

public class Container : NetBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;

    protected override void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
    }

    public bool IsInUse() => m_nview.IsValid() && Data.GetInt(ZDOVars.s_inUse) != 0;

    /// <summary>The owner hands the inventory to the asker when nobody has it open.</summary>
    void RPC_RequestOpen(long uid, long playerID)
    {
        // playerID and m_privacy are never checked here, so any player may open a private chest;
        // the game's container refuses a player without access.
        if (!Owner) return;
        if (IsInUse())
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(uid, Data.m_uid);
        Data.SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }
}

public class Smelter : NetBehaviour
{
    protected override void Awake()
    {
        base.Awake();
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    void RPC_AddOre(long sender, string name) { if (Owner) Data.Set(ZDOVars.s_queued, Data.GetInt(ZDOVars.s_queued) + 1); }
    void RPC_AddFuel(long sender) { if (Owner) Data.Set(ZDOVars.s_fuel, Data.GetFloat(ZDOVars.s_fuel) + 1f); }
}

public class CookingStation : NetBehaviour, Interactable
{
    public Transform[] m_slots = new Transform[0];

    protected override void Awake()
    {
        base.Awake();
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    void RPC_AddItem(long sender, string item)
    {
        if (!Owner) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            int slot = ("slot" + i).GetStableHashCode();
            if (!string.IsNullOrEmpty(Data.GetString(slot))) continue;
            Data.Set(slot, item);
            return;
        }
    }

    void RPC_AddFuel(long sender) { if (Owner) Data.Set(ZDOVars.s_fuel, Data.GetFloat(ZDOVars.s_fuel) + 1f); }
}

public class Fireplace : NetBehaviour, Interactable
{
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    protected override void Awake() { base.Awake(); m_nview.Register("RPC_AddFuel", RPC_AddFuel); }
    void RPC_AddFuel(long sender) { if (Owner) Data.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, Data.GetFloat(ZDOVars.s_fuel) + 1f)); }
}

public class ShieldGenerator : NetBehaviour, Interactable
{
    protected override void Awake() { base.Awake(); m_nview.Register("RPC_AddFuel", RPC_AddFuel); }
    void RPC_AddFuel(long sender) { if (Owner) Data.Set(ZDOVars.s_fuel, Data.GetFloat(ZDOVars.s_fuel) + 1f); }
}

public class Turret : NetBehaviour, Interactable
{
    public int m_maxAmmo = 40;
    protected override void Awake() { base.Awake(); m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo); }
    void RPC_AddAmmo(long sender, string ammoType) { if (Owner) Data.Set(ZDOVars.s_ammo, Math.Min(m_maxAmmo, Data.GetInt(ZDOVars.s_ammo) + 1)); }
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;
    public bool m_loopingAttack;
    public float m_attackDuration = 1f;
    float started = float.NegativeInfinity;

    public Attack Start()
    {
        Attack running = (Attack)MemberwiseClone();
        running.started = Time.time;
        return running;
    }

    public bool IsDone() => Time.time - started >= m_attackDuration;
}

public class ItemDrop : NetBehaviour, Interactable
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Ammo }
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public SharedData m_shared = new SharedData();

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackMaxAngle = 15f;
            public AiTarget m_aiTargetType;
            public bool m_aiInvertAngleCheck;
        }
    }

    protected override void Awake() { base.Awake(); if (m_nview) m_nview.Register("RPC_RequestOwn", RPC_RequestOwn); }
    public bool IsPiece() => m_nview.IsValid() && Data.GetBool(ZDOVars.s_piece);

    /// <summary>The owner gives the item to whoever asks to pick it up.</summary>
    void RPC_RequestOwn(long uid)
    {
        if (Owner) Data.SetOwner(uid);
    }
}

public class Fish : NetBehaviour, Interactable
{
    bool m_hooked;
    protected override void Awake() { base.Awake(); m_nview.Register("RequestPickup", RPC_RequestPickup); }
    public bool IsHooked() => m_hooked;

    public void OnHooked()
    {
        m_hooked = true;
        if (Owner) Data.Set(ZDOVars.s_hooked, 1);
    }

    void RPC_RequestPickup(long uid)
    {
        if (Owner) Data.SetOwner(uid);
    }
}

public class Character : NetBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_radius = .5f;
    protected bool m_staggering;
    static readonly List<Character> characters = new List<Character>();

    protected override void Awake() { base.Awake(); characters.Add(this); }
    void OnDestroy() => characters.Remove(this);
    public static List<Character> GetAllCharacters() => characters;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public float GetRadius() => m_radius;
    public bool IsStaggering() => m_staggering;
    public bool IsDead() => m_nview.IsValid() && Data.GetFloat(ZDOVars.s_health, 1f) <= 0f;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    Attack m_currentAttack;

    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    /// <summary>The owner's AI starts the first weapon's attack.</summary>
    public bool StartAttack()
    {
        // No target or secondary-attack flag is taken, and the weapon is the first default item or
        // the unarmed one; the game's StartAttack takes a target and that flag and uses the
        // equipped weapon.
        ItemDrop weapon = m_defaultItems.Length != 0 && m_defaultItems[0] ? m_defaultItems[0].GetComponent<ItemDrop>() : m_unarmedWeapon;
        if (!Owner || !weapon || InAttack()) return false;
        m_currentAttack = weapon.m_itemData.m_shared.m_attack.Start();
        return true;
    }
}

public class Player : Humanoid
{
    public Player() { m_faction = Faction.Players; }
}

public class BaseAI : NetBehaviour
{
    /// <summary>
    /// Any two different factions count as enemies here; the game's IsEnemy also looks at tamed
    /// creatures and other special cases.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.GetFaction() != b.GetFaction();
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    bool m_charging;
    public bool IsCharging() => m_charging;
}

public class ZSyncAnimation : NetBehaviour
{
    public string m_lastTrigger = "";
    protected override void Awake() { base.Awake(); m_nview.Register<string>("SetTrigger", RPC_SetTrigger); }
    void RPC_SetTrigger(long sender, string name) => m_lastTrigger = name;
}

/// <summary>A building part that monsters may choose to attack.</summary>
public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool IsPriorityTarget() => m_primaryTarget;
    public bool IsRandomTarget() => m_randomTarget;
    public Vector3 GetCenter() => transform.position;

    public Vector3 FindClosestPoint(Vector3 point)
    {
        Vector3 best = transform.position;
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            Vector3 center = collider.transform.position, offset = point - center;
            float length = offset.magnitude;
            Vector3 surface = length <= collider.radius ? point : center + offset * (collider.radius / length);
            if (Vector3.Distance(surface, point) < Vector3.Distance(best, point)) best = surface;
        }
        return best;
    }
}

public class Sadle : NetBehaviour, Interactable
{
    protected override void Awake() { base.Awake(); m_nview.Register("RequestControl", RPC_RequestControl); }

    /// <summary>The owner lets one rider at a time take the reins.</summary>
    void RPC_RequestControl(long sender)
    {
        if (!Owner) return;
        long user = Data.GetLong(ZDOVars.s_user);
        bool granted = user == 0L || user == sender;
        if (granted) Data.Set(ZDOVars.s_user, sender);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }
}

public class Ship : NetBehaviour
{
    public ShipControlls m_shipControlls;
    float m_lastWaterImpactTime;
    float m_ownerTimer;

    void Update()
    {
        m_ownerTimer += Time.deltaTime;
        if (m_ownerTimer < 2f) return;
        m_ownerTimer = 0f;
        UpdateOwner();
    }

    /// <summary>The game's own rule: the one who steers takes the boat.</summary>
    void UpdateOwner()
    {
        if (!m_nview.IsValid()) return;
        long user = Data.GetLong(ZDOVars.s_user);
        if (user != 0L && ZNet.instance.IsConnected(user)) Data.SetOwner(user);
    }
}

public class ShipControlls : NetBehaviour, Interactable
{
    public Ship m_ship;

    protected override void Awake()
    {
        base.Awake();
        m_nview.Register("RequestControl", RPC_RequestControl);
        m_nview.Register("ReleaseControl", RPC_ReleaseControl);
    }

    /// <summary>The owner grants the helm when nobody else holds it.</summary>
    void RPC_RequestControl(long sender)
    {
        if (!Owner) return;
        long user = Data.GetLong(ZDOVars.s_user);
        bool granted = user == 0L || user == sender || !ZNet.instance.IsConnected(user);
        if (granted) Data.Set(ZDOVars.s_user, sender);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    void RPC_ReleaseControl(long sender)
    {
        if (Owner && Data.GetLong(ZDOVars.s_user) == sender) Data.Set(ZDOVars.s_user, 0L);
    }
}

public class Vagon : NetBehaviour, Interactable
{
    public Container m_container;
    protected override void Awake() { base.Awake(); m_nview.Register("RPC_RequestOwn", RPC_RequestOwn); }
    public bool InUse() => m_container && m_container.IsInUse() || m_nview.IsValid() && Data.GetBool(ZDOVars.s_attachJointHash);

    /// <summary>The owner hands the cart to whoever asks to hitch it, unless it is in use.</summary>
    void RPC_RequestOwn(long sender)
    {
        if (!Owner) return;
        if (InUse()) m_nview.InvokeRPC(sender, "RPC_RequestDenied");
        else Data.SetOwner(sender);
    }
}
