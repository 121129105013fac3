/*
 * Provides three helpers for steering object ownership on a server: a due-time min-heap, a catalog
 * that sorts prefabs into Groups flags and matches RPC method hashes to those groups, and a bridge
 * to another loaded plugin. The heap keeps a value-to-slot dictionary beside its list, so
 * membership checks are constant time and removal of any value is logarithmic. The catalog
 * classifies a prefab from its components, then filters the result by the enabled groups and an
 * optional reserved-hash predicate, and caches the answer per prefab hash. The bridge checks the
 * other plugin's type, fields, methods and registered Harmony patches by reflection, and throws
 * NotSupportedException if any check fails. A constructed bridge has therefore passed those checks
 * before Install applies transpilers to that plugin's methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsDedicatedAddon {
  /// <summary>
  /// Binary min-heap ordered by At, with the earliest due time at slot 0; indexes must always hold
  /// each value's current slot, which is why every move goes through Swap or an explicit index
  /// update. T is a class so Take can report null when nothing is due.
  /// </summary>
  internal sealed class DueQueue<T> where T : class {
    private struct Item { internal T Value; internal float At; }
    private readonly List<Item> heap = new List<Item>();
    private readonly Dictionary<T, int> indexes = new Dictionary<T, int>();
    internal int Count { get { return heap.Count; } }
    internal bool Contains(T value) { return indexes.ContainsKey(value); }
    internal void Add(T value, float at) {
      // Adding a value that is already queued does nothing, and its existing due time is kept
      // rather than replaced.
      if (indexes.ContainsKey(value)) return;
      indexes.Add(value, heap.Count);
      heap.Add(new Item { Value=value, At=at });
      Up(heap.Count-1);
    }
    /// <summary>
    /// Fills the vacated slot with the last item and then repairs order in one direction only. For
    /// example, removing slot 1 from a five-item heap moves slot 4's item into slot 1, which is
    /// then compared with its parent at slot 0.
    /// </summary>
    internal bool Remove(T value) {
      int index;
      if (!indexes.TryGetValue(value, out index)) return false;
      indexes.Remove(value);
      int last = heap.Count-1;
      if (index == last) heap.RemoveAt(last);
      else {
        heap[index] = heap[last];
        heap.RemoveAt(last);
        indexes[heap[index].Value] = index;
        // The moved item came from another subtree, so it may be earlier than its new parent (sift
        // up) or later than its children (sift down), but not both.
        if (index>0 && heap[index].At<heap[(index-1)/2].At) Up(index);
        else Down(index);
      }
      return true;
    }
    internal bool Take(float now, out T value) {
      value = null;
      // An item counts as due when At is less than or equal to now; with the head at 5.0 and now
      // at 4.9, nothing is taken.
      if (heap.Count == 0 || heap[0].At>now) return false;
      value = heap[0].Value;
      Remove(value);
      return true;
    }
    internal void Clear() {
      heap.Clear();
      indexes.Clear();
    }
    private void Swap(int a, int b) {
      Item temp = heap[a];
      heap[a] = heap[b];
      heap[b] = temp;
      indexes[heap[a].Value] = a;
      indexes[heap[b].Value] = b;
    }
    private void Up(int i) {
      // The parent of slot i is (i-1)/2, so slots 3 and 4 both have slot 1 as their parent.
      for (int parent; i>0; i=parent) {
        parent = (i-1)/2;
        // Using <= stops on equal times, so items with equal times are not swapped.
        if (heap[parent].At<=heap[i].At) break;
        Swap(i, parent);
      }
    }
    private void Down(int i) {
      for (;;) {
        // The children of slot i are 2i+1 and 2i+2; the loop ends once the left child is past the
        // end.
        int child = i*2+1;
        if (child>=heap.Count) break;
        // The smaller child is chosen, so the item that moves up is never later than its sibling.
        if (child+1<heap.Count && heap[child+1].At<heap[child].At) child++;
        if (heap[i].At<=heap[child].At) break;
        Swap(i, child);
        i = child;
      }
    }
  }

  /// <summary>
  /// Maps prefab hashes to the Groups an object may be managed under. A prefab gets flags only when
  /// every interactable it has is a recognised, exact component type.
  /// </summary>
  internal sealed class Catalog {
    private readonly Groups enabled;
    private readonly Func<int, bool> reserved;
    private static readonly FieldInfo pickedItem = AccessTools.Field(typeof(PickableItem), "m_picked");
    /// <summary>
    /// Method hashes that OwnerRequest accepts for any group, including a group value with no
    /// flags.
    /// </summary>
    private static readonly HashSet<int> common = Hashes("RPC_Damage", "RPC_Repair", "RPC_Remove", "RPC_ClearCachedSupport", "RPC_SetSnow");
    private static readonly int use = StringExtensionMethods.GetStableHashCode("UseDoor");
    private static readonly int bed = StringExtensionMethods.GetStableHashCode("SetOwner");
    private static readonly int toggle = StringExtensionMethods.GetStableHashCode("ToggleEnabled");
    private static readonly int permission = StringExtensionMethods.GetStableHashCode("TogglePermitted");
    /// <summary>
    /// Per-group RPC method hashes; one method name such as RPC_RequestOpen can belong to several
    /// groups.
    /// </summary>
    private static readonly Dictionary<Groups, HashSet<int>> requests = new Dictionary<Groups, HashSet<int>> {
      { Groups.Pickables, Hashes("RPC_Pick", "Pick") },
      { Groups.Collectors, Hashes("RPC_Extract") },
      { Groups.Feasts, Hashes("RPC_TryEat") },
      { Groups.MapTables, Hashes("MapData") },
      { Groups.RefillStations, Hashes("RPC_AddOre", "RPC_AddFuel", "RPC_EmptyProcessed", "RPC_AddItem", "RPC_RemoveDoneItem", "RPC_AddFuelAmount", "RPC_SetFuelAmount", "RPC_SetFuel", "RPC_Attack", "RPC_ToggleOn", "RPC_AddAmmo", "RPC_SetTarget") },
      { Groups.ArcheryTargets, Hashes("RPC_DropArrows") },
      { Groups.TamedAnimals, Hashes("Command", "SetName", "AddSaddle", "RequestControl", "ReleaseControl", "Controls", "RemoveSaddle") },
      { Groups.HostileMobs, Hashes("Alert", "OnNearProjectileHit", "SetAggravated", "RPC_Heal", "RPC_AddNoise", "RPC_AddAdrenaline", "RPC_SetTamed", "RPC_Stagger") },
      { Groups.LooseItems, Hashes("RPC_RequestOwn") },
      { Groups.Fish, Hashes("RequestPickup") },
      { Groups.Containers, Hashes("RPC_RequestOpen") },
      { Groups.Ships, Hashes("RPC_RequestOpen", "RequestControl", "ReleaseControl", "Forward", "Backward", "Stop", "Rudder") },
      { Groups.Carts, Hashes("RPC_RequestOpen", "RPC_RequestOwn") }
    };
    /// <summary>
    /// Union of every method hash known to the catalog, built once when the class is initialised.
    /// </summary>
    private static readonly HashSet<int> possible = AllRequests();
    /// <summary>
    /// Holds the results of prefabs that were found, including results with no flags, so later
    /// lookups skip Classify.
    /// </summary>
    private readonly Dictionary<int, Groups> cache = new Dictionary<int, Groups>();
    internal Catalog(Groups enabled, Func<int, bool> reserved = null) {
      this.enabled = enabled;
      this.reserved = reserved;
    }
    internal Groups Get(int hash) {
      Groups cached;
      if (cache.TryGetValue(hash, out cached)) return cached;
      // A missing scene or unknown prefab returns no groups and is not cached, so the same hash is
      // tried again on a later call.
      GameObject root = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
      if (!root) return Groups.None;
      // Reserved hashes skip classification entirely and are cached with no groups.
      Groups groups = reserved != null && reserved(hash) ? Groups.None : Classify(root);
      // Creature flags are intersected with enabled, so a mob classified as
      // TamedAnimals|HostileMobs keeps only whichever of the two is enabled. Every other object is
      // dropped if any of its flags is disabled: Doors|Seats with only Doors enabled yields None.
      if ((groups & (Groups.TamedAnimals | Groups.HostileMobs)) != 0) groups &= enabled;
      else if ((groups & ~enabled) != 0) groups = Groups.None;
      cache.Add(hash, groups);
      return groups;
    }
    private static Groups Classify(GameObject root) {
      ZNetView view = root.GetComponent<ZNetView>();
      // Only persistent, non-distant networked prefabs without a BossStone are considered.
      if (!view || !view.m_persistent || view.m_distant || root.GetComponent<BossStone>()) return Groups.None;
      Character character = root.GetComponent<Character>();
      if (character) {
        // A character qualifies only if it is not a Player, has a MonsterAI, is not in the Players
        // faction, and has no interactables apart from Tameable or Sadle.
        if (character is Player || !root.GetComponent<MonsterAI>() || character.GetFaction()==Character.Faction.Players || !MobileControls(root, view, Groups.TamedAnimals)) return Groups.None;
        Groups group = root.GetComponent<Tameable>() ? Groups.TamedAnimals : 0;
        // HostileMobs requires a Humanoid whose MonsterAI is exactly that class, not a subclass; a
        // character with neither match gets no flags.
        if (character is Humanoid && root.GetComponent<MonsterAI>().GetType()==typeof(MonsterAI)) group |= Groups.HostileMobs;
        return group;
      }
      // The mobile kinds are tested in this order, and the first component found decides the
      // result even if a later check would also match.
      if (root.GetComponent<ItemDrop>()) return MobileControls(root, view, Groups.LooseItems) ? Groups.LooseItems : Groups.None;
      if (root.GetComponent<Fish>()) return MobileControls(root, view, Groups.Fish) ? Groups.Fish : Groups.None;
      if (root.GetComponent<Ship>()) return NativeShip(root, view) ? Groups.Ships : Groups.None;
      if (root.GetComponent<Vagon>()) return NativeCart(root, view) ? Groups.Carts : Groups.None;
      // Past this point only stationary objects remain, so a synced transform anywhere in the
      // hierarchy rules the prefab out.
      if (root.GetComponentInChildren<ZSyncTransform>(true) || root.GetComponent<Incinerator>() || root.GetComponent<TombStone>()) return Groups.None;
      Container[] containers = root.GetComponentsInChildren<Container>(true);
      // Zero or one container is allowed; a single one must be exactly Container, public, under
      // this root's view, and any root override must point at this view.
      if (containers.Length>1 || (containers.Length==1 && (containers[0].GetType()!=typeof(Container) || containers[0].m_privacy!=Container.PrivacySetting.Public || containers[0].GetComponentInParent<ZNetView>(true)!=view || (containers[0].m_rootObjectOverride && containers[0].m_rootObjectOverride!=view)))) return Groups.None;
      // Any child body that is not kinematic or that uses gravity rejects the prefab, and so does
      // a body on the root itself.
      foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true)) if (!body.isKinematic || body.useGravity) return Groups.None;
      if (root.GetComponent<Rigidbody>()) return Groups.None;
      // Smelters, cooking stations and shield generators give RefillStations, and map tables give
      // MapTables; Switch children are tolerated only on these.
      Groups switchGroup = root.GetComponent<Smelter>() || root.GetComponent<CookingStation>() || root.GetComponent<ShieldGenerator>() ? Groups.RefillStations : root.GetComponent<MapTable>() ? Groups.MapTables : Groups.None;
      Groups result = switchGroup;
      // Interactables under nested views are skipped. The rest are matched on their exact runtime
      // type, so a subclass or any type not listed makes the whole prefab return None.
      foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (!behaviour || !(behaviour is Interactable) || behaviour.GetComponentInParent<ZNetView>(true)!=view) continue;
        Type type = behaviour.GetType();
        if (type==typeof(Door)) result |= Groups.Doors;
        else if (type==typeof(Container)) result |= Groups.Containers;
        else if (type==typeof(Chair) || type==typeof(Barber)) result |= Groups.Seats;
        else if (type==typeof(Bed)) result |= Groups.Beds;
        else if (type==typeof(CraftingStation)) result |= Groups.Workstations;
        else if (type==typeof(PrivateArea)) result |= Groups.Wards;
        else if (type==typeof(Pickable) || type==typeof(PickableItem)) result |= Groups.Pickables;
        else if (type==typeof(Beehive) || type==typeof(SapCollector)) result |= Groups.Collectors;
        else if (type==typeof(Feast)) result |= Groups.Feasts;
        else if (type==typeof(Fireplace) || type==typeof(CookingStation) || type==typeof(ShieldGenerator) || type==typeof(Turret)) result |= Groups.RefillStations;
        else if (type==typeof(ArcheryTarget)) result |= Groups.ArcheryTargets;
        else if (type==typeof(Teleport) || type==typeof(Vegvisir) || type==typeof(RuneStone) || type==typeof(WayStone) || type==typeof(Ladder)) result |= Groups.LocalMarkers;
        else if (type==typeof(Switch) && switchGroup!=Groups.None) continue;
        else return Groups.None;
      }
      // A container may not share an object with any other group.
      if ((result & Groups.Containers) != 0 && result != Groups.Containers) return Groups.None;
      WearNTear wear = root.GetComponent<WearNTear>();
      // A prefab with no qualifying interactables counts as StaticBuildings only if it is a Piece
      // whose WearNTear has m_staticPosition set.
      return result == Groups.None && root.GetComponent<Piece>() && wear && wear.m_staticPosition ? Groups.StaticBuildings : result;
    }
    /// <summary>
    /// Builds a one-line diagnostic string. It calls Classify directly, so native shows the raw
    /// flags without the cache, the reserved check or the creature intersection; enabled applies
    /// only the all-flags rule. Up to eight interactable type names are listed, including ones
    /// under nested views.
    /// </summary>
    internal string DescribePrefab(string name) {
      int hash = StringExtensionMethods.GetStableHashCode(name);
      GameObject root = ZNetScene.instance.GetPrefab(hash);
      if (!root) return "GRID prefab " + name + ": missing";
      ZNetView view = root.GetComponent<ZNetView>();
      Groups groups = Classify(root);
      var controls = new List<string>();
      foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (!behaviour || !(behaviour is Interactable)) continue;
        controls.Add(behaviour.GetType().Name);
        if (controls.Count==8) break;
      }
      return "GRID prefab " + name +
        ": native=" + groups +
        "; enabled=" + (groups!=Groups.None && (groups & ~enabled)==0) +
        "; reserved=" + (reserved != null && reserved(hash)) +
        "; view=" + (bool)view +
        "; persistent=" + (view && view.m_persistent) +
        "; distant=" + (view && view.m_distant) +
        "; rootBody=" + (bool)root.GetComponent<Rigidbody>() +
        "; bodies=" + root.GetComponentsInChildren<Rigidbody>(true).Length +
        "; moving=" + (bool)root.GetComponentInChildren<ZSyncTransform>(true) +
        "; controls=" + string.Join(",", controls.ToArray());
    }
    /// <summary>
    /// Returns true only when each interactable under this view is allowed for the group: ItemDrop
    /// or Fish for LooseItems, Tameable or Sadle for TamedAnimals, and only Fish for any other
    /// group. An object with no interactables passes.
    /// </summary>
    private static bool MobileControls(GameObject root, ZNetView view, Groups group) {
      foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (!behaviour || !(behaviour is Interactable) || behaviour.GetComponentInParent<ZNetView>(true)!=view) continue;
        Type type = behaviour.GetType();
        bool allowed = (group==Groups.LooseItems && (type==typeof(ItemDrop) || type==typeof(Fish))) ||
          (group==Groups.TamedAnimals && (type==typeof(Tameable) || type==typeof(Sadle))) ||
          (group!=Groups.LooseItems && group!=Groups.TamedAnimals && type==typeof(Fish));
        if (!allowed) return false;
      }
      return true;
    }
    /// <summary>
    /// A ship qualifies only as an exact Ship whose exact ShipControlls links back to it, with a
    /// root Rigidbody and ZSyncTransform, at most one plain public container owned by this view,
    /// and no interactables other than controls, container, chair or ladder.
    /// </summary>
    private static bool NativeShip(GameObject root, ZNetView view) {
      Ship ship = root.GetComponent<Ship>();
      if (ship.GetType()!=typeof(Ship) || !ship.m_shipControlls || ship.m_shipControlls.GetType()!=typeof(ShipControlls) || ship.m_shipControlls.m_ship!=ship || !root.GetComponent<Rigidbody>() || !root.GetComponent<ZSyncTransform>()) return false;
      Container[] containers = root.GetComponentsInChildren<Container>(true);
      if (containers.Length>1) return false;
      foreach (Container container in containers) {
        // The owning view is the container's root override when set, otherwise a ZNetView on the
        // container's own object.
        ZNetView owner = container.m_rootObjectOverride ? container.m_rootObjectOverride : container.GetComponent<ZNetView>();
        if (container.GetType()!=typeof(Container) || container.m_privacy!=Container.PrivacySetting.Public || owner!=view) return false;
      }
      foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (!behaviour || !(behaviour is Interactable) || behaviour.GetComponentInParent<ZNetView>(true)!=view) continue;
        Type type = behaviour.GetType();
        if (type!=typeof(ShipControlls) && type!=typeof(Container) && type!=typeof(Chair) && type!=typeof(Ladder)) return false;
      }
      return true;
    }
    private static bool NativeCart(GameObject root, ZNetView view) {
      Vagon cart = root.GetComponent<Vagon>();
      Container[] containers = root.GetComponentsInChildren<Container>(true);
      // A cart needs exactly one container, linked both ways with the Vagon, plain, public and
      // owned by this view, plus a root Rigidbody and ZSyncTransform.
      if (cart.GetType()!=typeof(Vagon) || !root.GetComponent<Rigidbody>() || !root.GetComponent<ZSyncTransform>() || containers.Length!=1 || cart.m_container!=containers[0] || containers[0].m_wagon!=cart || containers[0].GetType()!=typeof(Container) || containers[0].m_privacy!=Container.PrivacySetting.Public || (containers[0].m_rootObjectOverride ? containers[0].m_rootObjectOverride : containers[0].GetComponent<ZNetView>())!=view) return false;
      foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (!behaviour || !(behaviour is Interactable) || behaviour.GetComponentInParent<ZNetView>(true)!=view) continue;
        Type type = behaviour.GetType();
        if (type!=typeof(Vagon) && type!=typeof(Container) && type!=typeof(Chair)) return false;
      }
      return true;
    }
    /// <summary>
    /// Idle means no user id, no in-use flag and an empty attach joint hash, with missing values
    /// read as zero or empty.
    /// </summary>
    internal static bool Idle(ZDO data) {
      return data.GetLong(ZDOVars.s_user, 0L)==0 && data.GetInt(ZDOVars.s_inUse, 0)==0 && string.IsNullOrEmpty(data.GetString(ZDOVars.s_attachJointHash, ""));
    }
    internal static bool Mobile(Groups group) {
      return (group & (Groups.TamedAnimals | Groups.LooseItems | Groups.Fish | Groups.Ships | Groups.Carts | Groups.HostileMobs)) != 0;
    }
    internal static bool Pickup(Groups group) {
      return (group & (Groups.LooseItems | Groups.Fish)) != 0;
    }
    internal static bool LocalOnly(Groups group) {
      // True only when the object has groups and each is LocalMarkers, Seats or Workstations.
      return group != Groups.None && (group & ~(Groups.LocalMarkers | Groups.Seats | Groups.Workstations)) == 0;
    }
    /// <summary>
    /// True when the group is not purely local and has at least one flag besides LocalMarkers,
    /// LooseItems and Fish. For example, Seats alone gives false, Doors gives true, LooseItems
    /// alone gives false, and Seats|LooseItems gives true.
    /// </summary>
    internal static bool NeedsGrace(Groups group) {
      return !LocalOnly(group) && (group & ~(Groups.LocalMarkers | Groups.LooseItems | Groups.Fish)) != 0;
    }
    /// <summary>
    /// A Pickable counts as terminal once it is picked, has no positive respawn time and stays
    /// visible. A PickableItem counts as terminal when its m_picked field, read by reflection, is
    /// true.
    /// </summary>
    internal static bool Terminal(ZNetView view) {
      Pickable pickable = view.GetComponent<Pickable>();
      if (pickable && pickable.GetPicked() && pickable.m_respawnTimeMinutes <= 0f && !pickable.m_hideWhenPicked) return true;
      PickableItem item = view.GetComponent<PickableItem>();
      return item && (bool)pickedItem.GetValue(item);
    }
    /// <summary>
    /// With a Pickable, any picked state counts whatever its respawn time; otherwise this falls
    /// back to Terminal's PickableItem check.
    /// </summary>
    internal static bool FinishedPick(ZNetView view) {
      Pickable pickable = view.GetComponent<Pickable>();
      return pickable ? pickable.GetPicked() : Terminal(view);
    }
    internal static bool PickRequest(int method) {
      return requests[Groups.Pickables].Contains(method);
    }
    /// <summary>
    /// The common methods are accepted for any group. Door use, bed owner and ward toggles are
    /// matched only with their flag, and the per-group table is checked last, so RequestControl is
    /// accepted for both Ships and TamedAnimals.
    /// </summary>
    internal static bool OwnerRequest(Groups group, int method) {
      if (common.Contains(method) || ((group & Groups.Doors) != 0 && method==use) || ((group & Groups.Beds) != 0 && method==bed) || ((group & Groups.Wards) != 0 && (method==toggle || method==permission))) return true;
      foreach (KeyValuePair<Groups, HashSet<int>> mapping in requests)
        if ((group & mapping.Key) != 0 && mapping.Value.Contains(method)) return true;
      return false;
    }
    internal static bool PossibleRequest(int method) {
      return possible.Contains(method);
    }
    /// <summary>
    /// Combines the common set, the four single-method hashes and every per-group set, so
    /// PossibleRequest can filter a method without knowing its group.
    /// </summary>
    private static HashSet<int> AllRequests() {
      HashSet<int> result = new HashSet<int>(common);
      result.UnionWith(new [] { use, bed, toggle, permission });
      foreach (KeyValuePair<Groups, HashSet<int>> mapping in requests) result.UnionWith(mapping.Value);
      return result;
    }
    /// <summary>
    /// Uses the game's stable string hash, so equal names collapse into one entry.
    /// </summary>
    private static HashSet<int> Hashes(params string[] names) {
      HashSet<int> result = new HashSet<int>();
      foreach (string name in names) result.Add(StringExtensionMethods.GetStableHashCode(name));
      return result;
    }
  }

  /// <summary>
  /// Wraps another plugin found at runtime. The constructor checks its type name, a static bool
  /// field named installed, a bool Prefix on the ReleaseNearbyZDOS patch registered as a prefix,
  /// and that the plugin is active, and throws on any mismatch. It optionally binds an IsSource
  /// method found through a postfix on ZDO.SetOwnerInternal from the same assembly.
  /// </summary>
  internal sealed class ForkBridge {
    private readonly BepInEx.BaseUnityPlugin plugin;
    private readonly FieldInfo installed;
    private readonly MethodInfo assignment;
    private readonly FireSource fireSource;
    internal ForkBridge(BepInEx.BaseUnityPlugin plugin) {
      this.plugin = plugin;
      Type type = plugin.GetType();
      if (type.FullName!="Valheim_Serverside.ServersidePlugin") throw new NotSupportedException("Expected ForkAuthor/ForkHost.example Dedicated Simulation fork.");
      installed = type.GetField("installed", BindingFlags.Static | BindingFlags.NonPublic);
      Type core = type.Assembly.GetType("Valheim_Serverside.Features.Core+ZDOMan_ReleaseNearbyZDOS_Patch", true);
      assignment = AccessTools.Method(core, "Prefix", new[] { typeof(ZDOMan), typeof(Vector3), typeof(long) });
      if (installed==null || installed.FieldType!=typeof(bool) || assignment==null || assignment.ReturnType!=typeof(bool)) throw new NotSupportedException("Dedicated Simulation ownership contract changed.");
      Patches target = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"));
      bool installedCore = false;
      // The patch counts only when the registered prefix is the same MethodInfo that was resolved
      // above.
      if (target != null) foreach (Patch patch in target.Prefixes) if (patch.PatchMethod==assignment) installedCore = true;
      if (!installedCore || !Active) throw new NotSupportedException("Dedicated Simulation's core ownership patch is not active.");
      Patches post = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDO), "SetOwnerInternal"));
      // Only the first matching postfix binds fireSource; if none matches it stays null, so
      // Reserved returns false and the fire override is skipped.
      if (post != null) foreach (Patch patch in post.Postfixes) {
        if (patch.PatchMethod.DeclaringType.Assembly!=type.Assembly || patch.PatchMethod.DeclaringType.FullName!="Valheim_Serverside.Features.FireControl+ZDO_SetOwnerInternal_Patch") continue;
        Type fire = type.Assembly.GetType("Valheim_Serverside.Features.FireControl", true);
        MethodInfo method = AccessTools.Method(fire, "IsSource", new[] { typeof(int), typeof(bool).MakeByRefType() });
        if (method==null || method.ReturnType!=typeof(bool)) throw new NotSupportedException("Dedicated Simulation fire ownership contract changed.");
        fireSource = AccessTools.MethodDelegate<FireSource>(method);
        break;
      }
    }
    /// <summary>
    /// Re-evaluated on every read: the plugin object must still exist and be active and enabled,
    /// and its static installed flag must be true.
    /// </summary>
    internal bool Active { get { return plugin && plugin.isActiveAndEnabled && (bool)installed.GetValue(null); } }
    /// <summary>
    /// Only IsSource's return value is used; its out value is discarded.
    /// </summary>
    internal bool Reserved(int prefab) { bool fire; return fireSource!=null && fireSource(prefab, out fire); }
    /// <summary>
    /// The assignment prefix is always rewritten, and ship ownership patches are applied unless
    /// ships is false. The fire takeover is patched only when overrideFire is set and a source
    /// method was found. It must be a static, parameterless void method and must pass
    /// ForkFireOwnership.Validate first.
    /// </summary>
    internal void Install(Harmony harmony, bool overrideFire = false, bool ships = true) {
      harmony.Patch(assignment, transpiler: new HarmonyMethod(typeof(ForkAssignment), "Rewrite"));
      if (ships) ForkShipOwnership.Install(harmony, plugin.GetType().Assembly);
      if (!overrideFire || fireSource==null) return;
      Type fire = fireSource.Method.DeclaringType;
      MethodInfo takeOver = AccessTools.Method(fire, "TakeOver", Type.EmptyTypes);
      if (takeOver==null || !takeOver.IsStatic || takeOver.ReturnType!=typeof(void)) throw new NotSupportedException("Dedicated Simulation fire takeover contract changed.");
      ForkFireOwnership.Validate(takeOver, fireSource.Method);
      harmony.Patch(takeOver, transpiler: new HarmonyMethod(typeof(ForkFireOwnership), "Rewrite"));
    }
    /// <summary>
    /// Matches the IsSource(int, out bool) signature checked in the constructor, so the delegate
    /// can be created from that method.
    /// </summary>
    private delegate bool FireSource(int prefab, out bool fire);
  }
}
