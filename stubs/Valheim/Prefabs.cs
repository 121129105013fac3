// Stand-in for the game's prefab set (assembly_valheim): a small set of objects built from the
// stand-in components, one of each kind the add-on's jobs handle.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds fresh, unstarted GameObjects for a fixed set of prefab names, each from its factory in
/// the builders table. Shared helpers layer the parts: Root adds a ZNetView with a persistence flag
/// (only Player is non-persistent), Piece adds Piece and WearNTear plus the kind's component, and
/// Pick sets the respawn minutes and hiding. Creature adds the sync components, and Monster gives a
/// Humanoid one default one-handed weapon whose AI attack range is the given reach. Boats and carts
/// link their child controls or cargo back to the root's ZNetView. Build throws
/// KeyNotFoundException for a name with no entry.
/// </summary>
public static class Prefabs
{
    static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
    {
        ["Player"] = () => Creature<Player>("Player", false),
        ["Pickable_Stone"] = () => Pick("Pickable_Stone", 0f, true),
        ["Pickable_Branch"] = () => Pick("Pickable_Branch", 0f, true),
        ["RaspberryBush"] = () => Pick("RaspberryBush", 300f, false),
        ["BlueberryBush"] = () => Pick("BlueberryBush", 300f, false),
        ["wood_door"] = () => Piece<Door>("wood_door"),
        ["bed"] = () => Piece<Bed>("bed"),
        ["guard_stone"] = () => Piece<PrivateArea>("guard_stone"),
        ["piece_beehive"] = () => Piece<Beehive>("piece_beehive"),
        ["piece_chair"] = () => Piece<Chair>("piece_chair"),
        ["piece_workbench"] = () => Piece<CraftingStation>("piece_workbench"),
        ["portal_wood"] = () => Piece<Teleport>("portal_wood"),
        ["fire_pit"] = () => Piece<Fireplace>("fire_pit"),
        ["fire_eternal"] = () => { GameObject fire = Piece<Fireplace>("fire_eternal"); fire.GetComponent<Fireplace>().m_infiniteFuel = true; return fire; },
        ["piece_turret"] = () => Piece<Turret>("piece_turret"),
        ["smelter"] = () => { GameObject smelter = Piece<Smelter>("smelter"); Child<Switch>(smelter, "add_ore", new Vector3(0f, 1f, 1f)); Child<Switch>(smelter, "add_fuel", new Vector3(1f, 1f, 0f)); return smelter; },
        ["piece_cookingstation"] = () => { GameObject station = Piece<CookingStation>("piece_cookingstation"); station.GetComponent<CookingStation>().m_slots = new[] { station.transform, station.transform }; return station; },
        ["piece_chest_wood"] = () => Piece<Container>("piece_chest_wood"),
        ["piece_chest_private"] = () => { GameObject chest = Piece<Container>("piece_chest_private"); chest.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private; return chest; },
        ["piece_chest_lever"] = () => { GameObject chest = Piece<Container>("piece_chest_lever"); Child<Switch>(chest, "lever", new Vector3(0f, 1f, 0f)); return chest; },
        ["Player_tombstone"] = () => { GameObject grave = Root("Player_tombstone"); grave.AddComponent<TombStone>(); grave.AddComponent<Container>(); return grave; },
        ["incinerator"] = () => { GameObject burner = Piece<Container>("incinerator"); burner.AddComponent<Incinerator>(); return burner; },
        ["woodwall"] = () =>
        {
            GameObject wall = Piece<StaticTarget>("woodwall");
            wall.AddComponent<Collider>().radius = 1f;
            return wall;
        },
        ["Karve"] = () =>
        {
            GameObject boat = Root("Karve");
            boat.AddComponent<Rigidbody>();
            boat.AddComponent<ZSyncTransform>();
            Ship ship = boat.AddComponent<Ship>();
            ship.m_shipControlls = Child<ShipControlls>(boat, "helm", new Vector3(0f, 1f, -3f));
            ship.m_shipControlls.m_ship = ship;
            Child<Container>(boat, "cargo", new Vector3(0f, 1f, 1f)).m_rootObjectOverride = boat.GetComponent<ZNetView>();
            return boat;
        },
        ["Cart"] = () =>
        {
            GameObject cart = Root("Cart");
            cart.AddComponent<Rigidbody>();
            cart.AddComponent<ZSyncTransform>();
            Vagon vagon = cart.AddComponent<Vagon>();
            vagon.m_container = Child<Container>(cart, "load", new Vector3(0f, 1f, 0f));
            vagon.m_container.m_rootObjectOverride = cart.GetComponent<ZNetView>();
            vagon.m_container.m_wagon = vagon;
            return cart;
        },
        ["Boar"] = () => { GameObject boar = Monster("Boar", 8f); boar.AddComponent<Tameable>(); return boar; },
        ["Lox"] = () => { GameObject lox = Monster("Lox", 3f); lox.AddComponent<Tameable>(); lox.AddComponent<Sadle>(); return lox; },
        ["Greydwarf"] = () => Monster("Greydwarf", 2.5f),
        ["Eikthyr"] = () => { GameObject boss = Monster("Eikthyr", 5f); boss.GetComponent<Humanoid>().m_boss = true; return boss; },
        ["Wood"] = () => { GameObject wood = Root("Wood"); wood.AddComponent<Rigidbody>(); wood.AddComponent<ZSyncTransform>(); wood.AddComponent<ItemDrop>(); return wood; },
        ["Fish1"] = () => { GameObject fish = Root("Fish1"); fish.AddComponent<Rigidbody>(); fish.AddComponent<ZSyncTransform>(); fish.AddComponent<Fish>(); return fish; },
    };

    public static IEnumerable<string> Names => builders.Keys;

    /// <summary>A new, not yet started copy of a prefab.</summary>
    public static GameObject Build(string name) => builders[name]();

    static GameObject Root(string name, bool persistent = true)
    {
        GameObject root = new GameObject(name);
        root.AddComponent<ZNetView>().m_persistent = persistent;
        return root;
    }

    static T Child<T>(GameObject root, string name, Vector3 offset) where T : Component
    {
        GameObject child = new GameObject(name);
        child.transform.parent = root.transform;
        child.transform.localPosition = offset;
        return child.AddComponent<T>();
    }

    static GameObject Piece<T>(string name) where T : Component
    {
        GameObject piece = Root(name);
        piece.AddComponent<Piece>();
        piece.AddComponent<WearNTear>();
        piece.AddComponent<T>();
        return piece;
    }

    static GameObject Pick(string name, float respawnMinutes, bool hide)
    {
        GameObject root = Root(name);
        Pickable pickable = root.AddComponent<Pickable>();
        pickable.m_respawnTimeMinutes = respawnMinutes;
        pickable.m_hideWhenPicked = hide;
        return root;
    }

    static GameObject Creature<T>(string name, bool persistent) where T : Character
    {
        GameObject root = Root(name, persistent);
        root.AddComponent<ZSyncTransform>();
        root.AddComponent<ZSyncAnimation>();
        root.AddComponent<T>();
        return root;
    }

    /// <summary>A hostile humanoid armed with one melee weapon of the given reach.</summary>
    static GameObject Monster(string name, float range)
    {
        GameObject root = Creature<Humanoid>(name, true);
        root.AddComponent<MonsterAI>();
        GameObject weapon = new GameObject(name + "_attack");
        ItemDrop item = weapon.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name + "_attack";
        item.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        item.m_itemData.m_shared.m_attack.m_attackAnimation = "attack";
        item.m_itemData.m_shared.m_aiAttackRange = range;
        root.GetComponent<Humanoid>().m_defaultItems = new[] { weapon };
        return root;
    }
}
