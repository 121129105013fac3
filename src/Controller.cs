/*
 * Decides which connected peer should own each registered networked object (ZDO) by dropping
 * objects into grid cells whose owner comes from AuthorityWorld, and moves ownership only when
 * per-group guards find the object idle. Tick rebuilds the list of eligible players, re-evaluates
 * queued nodes, then runs the world; the world calls back through Node.Apply into Apply, which
 * routes containers, ships, carts and hostile mobs to their own handlers. Nodes that cannot move
 * yet are parked per cell in waiting and handed back when the grid renews that cell. Transfers
 * from a remote owner back to the server can be delayed by a ping-based grace queue drained in
 * Service. Hostile mobs add guards for attack idleness, a facing cone that picks the player in
 * front, and an attack forecast that holds a transfer while an ability could still land.
 */
#pragma warning disable CS0618,CS0672,IL2072
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsDedicatedAddon
{
    internal sealed class Controller {
        /// <summary>
        /// server is the uid of the host peer; throughout, an owner or target of 0 means "no
        /// owner", and the grid field of a cell may be 0, the server or a player uid.
        /// </summary>
        readonly Settings options; readonly long server; readonly Catalog catalog; readonly AuthorityWorld world;
        readonly NativeInventoryHandoff inventory;
        /// <summary>
        /// Registry of every tracked node keyed by its ZDO; Refresh and Service check membership
        /// here so that stale node references left in queues are ignored after Remove.
        /// </summary>
        readonly Dictionary<ZDO, Node> nodes = new Dictionary<ZDO, Node>();
        /// <summary>
        /// Nodes that Apply could not move, grouped by cell; Renew hands a whole cell's set back to
        /// the world when the grid renews that cell, so blocked nodes are retried by cell instead
        /// of being polled.
        /// </summary>
        readonly Dictionary<Cell, HashSet<Node>> waiting = new Dictionary<Cell, HashSet<Node>>();
        readonly List<GridPeer> peers = new List<GridPeer>();
        /// <summary>
        /// Subset of nodes whose group is mobile; position and state hooks look nodes up here and
        /// test Count first so that frequent callbacks skip the lookup when nothing mobile exists.
        /// </summary>
        readonly Dictionary<ZDO, Node> mobile = new Dictionary<ZDO, Node>();
        /// <summary>
        /// changed and defaults are drained through the two work lists because Refresh and Apply
        /// can add nodes back to these sets, and a HashSet cannot be modified while it is being
        /// enumerated.
        /// </summary>
        readonly HashSet<Node> changed = new HashSet<Node>();
        readonly HashSet<Node> defaults = new HashSet<Node>();
        readonly List<Node> changedWork = new List<Node>();
        readonly List<Node> defaultWork = new List<Node>();
        /// <summary>
        /// Per-zone area-ready results, valid for one frame only: MobileAreaReady clears them
        /// whenever Time.unscaledTime differs from readyAt.
        /// </summary>
        readonly Dictionary<Cell, bool> readyAreas = new Dictionary<Cell, bool>();
        float readyAt = float.NegativeInfinity;
        /// <summary>
        /// Scratch lists reused by PruneUseRequests so the request dictionary is never changed
        /// while it is being enumerated.
        /// </summary>
        readonly List<long> expiredUseRequests = new List<long>();
        readonly List<KeyValuePair<long, float>> boundUseRequests = new List<KeyValuePair<long, float>>();
        /// <summary>
        /// Ping per uid with a one-second lifetime; entries for peers that have gone are pruned in
        /// Service at most once a second.
        /// </summary>
        readonly Dictionary<long, Latency> latency = new Dictionary<long, Latency>();
        /// <summary>
        /// Nodes whose move to the server is delayed, each with a due time; GraceSource and
        /// GraceRevision on the node record the owner that must still hold it when the delay
        /// expires.
        /// </summary>
        readonly DueQueue<Node> grace = new DueQueue<Node>();
        readonly List<long> stalePeers = new List<long>();
        /// <summary>
        /// Mobs whose transfer is held because the forecast says an ability could still hit
        /// something; target changes near them mark them dirty and wake them.
        /// </summary>
        readonly HashSet<Node> forecastWaiting = new HashSet<Node>();
        /// <summary>
        /// Per-prefab cache of whether the prefab has a Character or a StaticTarget, filled by
        /// ForecastTarget.
        /// </summary>
        readonly Dictionary<int, bool> forecastKinds = new Dictionary<int,bool>();
        /// <summary>
        /// Dedupe sets for one forecast query, so a character or building found by several sweeps
        /// is tested only once; cleared in the query's finally block.
        /// </summary>
        readonly HashSet<Character> forecastCharacters = new HashSet<Character>();
        readonly HashSet<StaticTarget> forecastBuildings = new HashSet<StaticTarget>();
        Collider[] forecastColliders;
        /// <summary>
        /// Set when a target change cannot be matched to specific mobs; ServiceMobs then marks
        /// every waiting mob dirty and wakes it.
        /// </summary>
        bool forecastDirty;
        internal int MobForecastChecks, MobForecastQueries, MobAbilityObservations,
                     MobForecastPhysicsQueries, MobForecastCharacterSweeps;
        /// <summary>
        /// mobPlayerEpoch rises whenever the player list or a player position differs from the
        /// previous tick; cached cone targets are reused only while their SelectionEpoch still
        /// matches.
        /// </summary>
        bool mobPlayersChanged; int mobPlayerEpoch;
        /// <summary>
        /// hadPeers lets one extra Tick run after the last player leaves; shipCount lets FindShip
        /// return early when no ships are tracked.
        /// </summary>
        bool hadPeers; int shipCount; float nextLatencyPrune;
        readonly Dictionary<ZDO, Node> mobs = new Dictionary<ZDO, Node>();
        readonly Dictionary<int, MobAttackProfile> mobProfiles = new Dictionary<int, MobAttackProfile>();
        /// <summary>
        /// sharedMobs holds mobs in server-owned cells with at least two participants, where
        /// MobTarget picks an owner by facing cone; mobDirty holds those whose pose changed since
        /// the last cone refresh.
        /// </summary>
        readonly HashSet<Node> sharedMobs = new HashSet<Node>();
        readonly HashSet<Node> mobDirty = new HashSet<Node>();
        readonly HashSet<Node> pendingMobs = new HashSet<Node>();
        readonly DueQueue<Node> mobDue = new DueQueue<Node>();
        /// <summary>
        /// Two lists swapped every Tick so that the current players can be compared index by index
        /// with the previous tick's.
        /// </summary>
        List<MobPlayer> mobPlayers = new List<MobPlayer>();
        List<MobPlayer> previousMobPlayers = new List<MobPlayer>();
        internal int MobGuardChecks, MobConeChecks;
        Node mobTestNode; long mobTestPlayer, mobTestTarget; float mobTestStarted, mobTestNext, mobTestReport;
        bool mobTestStopped, mobTestPending; int mobTestRequests, mobTestTransfers;
        internal Action<string> MobTestLog;
        int passes, registrationCalls, validRegistrations, assignCalls;
        /// <summary>
        /// reserved is passed straight to Catalog; the grid's renew hook and the world's
        /// post-update hook are wired here, so waiting retries and mob cone refreshes happen inside
        /// world.Tick.
        /// </summary>
        internal Controller(Settings options, long server, Func<int, bool> reserved = null) {
            this.options = options;
            this.server = server;
            catalog = new Catalog(options.Groups, reserved);
            inventory = new NativeInventoryHandoff(server);
            world = new AuthorityWorld(server, options.FullDelay, options.Pattern, options.Keep, options.Directional, options.InnerDelay, options.OuterDelay, true, options.ForwardDelay, null, 30f, options.OverlapHold, true, options.IncludeOuter);
            world.Grid.Renewed = Renew;
            world.AfterGridUpdate = RefreshMobCones;
        }
        /// <summary>
        /// Players are rebuilt from scratch each tick, and BeginMobPlayers must run first so that
        /// AddMobPlayer compares against last tick's list.
        /// </summary>
        internal void Tick(float now) {passes++;peers.Clear();BeginMobPlayers();
            // A peer counts only if it is ready, has a nonzero uid other than the server, and has
            // a valid character ZDO that it owns. Fast movement compares squared horizontal speed
            // with a squared threshold that drops to 75% once fast-forward is already on, giving
            // hysteresis: with FastMovementSpeed 10 a peer needs 10 (100 squared) to enter and
            // only 7.5 (56.25) to stay. With no players, transfers are cleared, and the tick stops
            // only after a tick that already had no players and when the grid caches no cells.
            foreach(ZNetPeer peer in ZNet.instance.GetPeers()){if(!peer.IsReady()||peer.m_uid==0||peer.m_uid==server||peer.m_characterID.IsNone())continue;ZDO character=ZDOMan.instance.GetZDO(peer.m_characterID);if(character==null||!character.IsValid()||character.GetOwner()!=peer.m_uid)continue;Vector3 p=character.GetPosition();Cell cell;if(!Cell.At(p.x,p.z,options.CellSize,out cell))continue;bool large=LargeGrid(peer.m_uid,now);bool fast=false; if(options.Directional&&(options.Pattern!=0||large)&&options.ForwardDelay>0f&&options.FastMovementSpeed>0f){Vector3 velocity=character.GetVec3(ZDOVars.s_velHash,Vector3.zero);float speed=velocity.x*velocity.x+velocity.z*velocity.z,wanted=options.FastMovementSpeed*(world.Grid.FastForward(peer.m_uid)?.75f:1f);fast=!float.IsNaN(speed)&&!float.IsInfinity(speed)&&speed>=wanted*wanted;}peers.Add(new GridPeer(peer.m_uid,cell,character.GetRotation().eulerAngles.y,-1,fast,large));AddMobPlayer(peer.m_uid,character,p);}if(peers.Count==0)ClearTransfers();if(peers.Count==0&&!hadPeers&&world.Grid.CachedCells==0)return;hadPeers=peers.Count!=0;
            if(mobTestNode!=null&&peers.Count!=1)StopMobTest("requires exactly one online player");
            // Queued changes are refreshed before world.Tick so the world sees current cells;
            // defaults are serviced afterwards, against the peer list just built.
            RefreshChanges(now);world.Tick(peers,now);if(options.MobOwnershipTest)TickMobTest(now);ServiceDefaults(now);}
        /// <summary>
        /// The forecast hook runs before any validation, so even an untracked object appearing near
        /// a waiting mob marks forecasts dirty. Duplicate registrations, group 0 prefabs and
        /// positions outside the grid leave the object untracked.
        /// </summary>
        internal void Add(ZDO data, ZNetView view) {ForecastTargetChanged(data,null,true);registrationCalls++;if(data==null||!data.IsValid()||!view||!view.IsValid()||nodes.ContainsKey(data))return;validRegistrations++;Groups group=catalog.Get(data.GetPrefab());if(group==0)return;Vector3 position=data.GetPosition();Cell cell;if(!Cell.At(position.x,position.z,options.CellSize,out cell))return;Node node=new Node(this,data,view,group,cell){LastOwner=data.GetOwner()};nodes.Add(data,node);
            // For ships and carts a container counts if its root override is this view; otherwise
            // its nearest ZNetView parent must be this view. The first match wins.
            if(group==Groups.Containers||group==Groups.Ships||group==Groups.Carts)foreach(Container candidate in view.GetComponentsInChildren<Container>(true))if(((group==Groups.Ships||group==Groups.Carts)&&candidate.m_rootObjectOverride==view)||candidate.GetComponentInParent<ZNetView>(true)==view){node.Container=candidate;break;}
            // A cart is tracked only if the Vagon and the container point at each other; otherwise
            // it is dropped from nodes entirely.
            if(group==Groups.Carts){node.Cart=view.GetComponent<Vagon>();if(!node.Cart||!node.Container||node.Cart.m_container!=node.Container||node.Container.m_wagon!=node.Cart){nodes.Remove(data);return;}}
            // ShipAnchor stores the controls' position in ship-local space; GridPosition later
            // rotates it back, so a ship is filed in the cell of its controls rather than its
            // pivot.
            if(group==Groups.Ships){node.Ship=view.GetComponent<Ship>();if(!node.Ship||!node.Ship.m_shipControlls){nodes.Remove(data);return;}node.ShipAnchor=view.transform.InverseTransformPoint(node.Ship.m_shipControlls.transform.position);shipCount++;}
            // Local-only groups never enter the grid: the server claims them once at registration
            // if idle and inside some player's active area, and otherwise they are left untouched.
            if(Catalog.LocalOnly(group)){if(Catalog.Idle(data)&&ActiveArea(position))Assign(node,server);return;}
            if((group&Groups.RefillStations)!=0&&options.RefillHold>0f)node.Refill=new RefillState(data,view);
            if(Catalog.Mobile(group)){mobile.Add(data,node);node.ActorState=State(node);
                // A fish already held by a remote peer at registration is pinned and stays with
                // that peer.
                if(group==Groups.Fish&&node.LastOwner!=0L&&node.LastOwner!=server)node.Pinned=true;
            }
            if((group&Groups.HostileMobs)!=0)AddMob(node);
            Refresh(node,Time.unscaledTime);}
        internal void Remove(ZDO data) {ForecastTargetChanged(data,null,true);Node node; if(data==null||!nodes.TryGetValue(data,out node))return; if(node.Group==Groups.Ships)shipCount--;ForgetMob(node);grace.Remove(node); Unwait(node);inventory.Forget(data);if(node.InGrid)world.Remove(node); node.Removed=true;changed.Remove(node);defaults.Remove(node);mobile.Remove(data);nodes.Remove(data);}
        /// <summary>
        /// Given the owner the caller proposes, returns the owner to use instead. Only a proposal
        /// of the server for a persistent idle object can be overridden; every excluded case
        /// returns the proposal unchanged.
        /// </summary>
        internal long NativeDestination(ZDO data,long proposed) {
            if(proposed!=server||data==null||!data.Persistent||!Catalog.Idle(data))return proposed;
            Groups group=catalog.Get(data.GetPrefab());if(group==0)return proposed;
            if((group&Groups.HostileMobs)!=0)return proposed;
            // Containers already owned keep their owner here, and ships and carts keep the
            // proposal in all cases.
            if((group==Groups.Containers||group==Groups.Ships||group==Groups.Carts)&&data.GetOwner()!=0L)return proposed;
            if(group==Groups.Ships||group==Groups.Carts)return proposed;
            // Local-only groups, and static buildings when the static grid is off, are always sent
            // to the server.
            if(Catalog.LocalOnly(group)||(group==Groups.StaticBuildings&&!options.StaticGrid))return server;
            Node existing;
            if(nodes.TryGetValue(data,out existing)&&(existing.Pinned||existing.Released||existing.ControlPinned))return proposed;
            if(existing!=null&&existing.Refill!=null&&Time.unscaledTime<existing.Refill.Until)return proposed;
            // Tamed animals are redirected only in plain tamed state (ActorState 1) and while
            // alive.
            if(group==Groups.TamedAnimals){if(ActorState(data)!=1||data.GetFloat(ZDOVars.s_health,1f)<=0f)return proposed;}
            // Fish owner/hook state is part of the fishing RPC state machine.
            // Native loose items carry piece/placement semantics.
            if(group==Groups.Fish&&data.GetInt(ZDOVars.s_hooked,0)!=0||group==Groups.LooseItems&&data.GetBool(ZDOVars.s_piece,false))return proposed;
            // Pickups already held by another peer keep the proposal.
            if(Catalog.Pickup(group)&&data.GetOwner()!=0L&&data.GetOwner()!=server)return proposed;
            Vector3 position=data.GetPosition();Cell cell;if(!Cell.At(position.x,position.z,options.CellSize,out cell))return proposed;
            // The grid owner of the object's cell replaces the server only when it is a player who
            // is available at the object's position.
            long owner=world.Grid.Owner(cell);if(owner==0||owner==server||!Available(owner,position))return proposed;return owner;}
        ApplyResult Apply(Node node,long target){return Apply(node,target,false);}
        /// <summary>
        /// due is true only when Service calls after a grace delay expired, so the grace check
        /// below is skipped instead of restarting the delay.
        /// </summary>
        ApplyResult Apply(Node node,long target,bool due){Unwait(node);
            // With no players nothing is parked; Unwait has already removed the node from any
            // waiting set.
            if(peers.Count==0)return ApplyResult.Dropped;
            // A ZDO can be removed while its native ZNetView briefly survives, or
            // a retained disabled prefab can be recycled. Drop the stale link.
            if(!node.Data.IsValid()||!node.View||!node.View.IsValid()||!ReferenceEquals(node.View.GetZDO(),node.Data))return ApplyResult.Dropped;
            // Released, pinned and control-pinned nodes and remotely owned fish are never moved by
            // the grid and are not parked either.
            if(node.Released||node.Pinned||node.ControlPinned||node.Group==Groups.Fish&&node.Data.GetOwner()!=0&&node.Data.GetOwner()!=server)return ApplyResult.Dropped;
            if(node.Group==Groups.TamedAnimals){if(ActorState(node.Data)!=1||node.Data.GetFloat(ZDOVars.s_health,1f)<=0f){grace.Remove(node);Wait(node);return ApplyResult.Dropped;}}
            // A cell owner of 0 means the grid has no owner for the cell: with Keep the current
            // owner stays and pending mob work is cancelled; without it the server becomes the
            // target.
            if(target==0&&options.Keep){grace.Remove(node);CancelMob(node);sharedMobs.Remove(node);return ApplyResult.Done;}if(target==0)target=server;
            long owner=node.Data.GetOwner();if(node.Group==Groups.HostileMobs)return ApplyMob(node,target,owner);
            if(node.Group==Groups.Ships)return ApplyShip(node,target,owner);
            if(node.Group==Groups.Carts)return ApplyCart(node,target,owner);
            if(node.Group==Groups.Containers)return ApplyContainer(node,target,owner);
            if(node.Group==Groups.LooseItems)PruneUseRequests(node);
            // Already at the target: just recorded as managed.
            if(owner==target){grace.Remove(node);node.Managed=true;node.ManagedOwner=target;return ApplyResult.Done;}
            // A loose item stays put while its remote owner's grid coverage includes the cell or
            // while pickup requests are still recorded on it.
            if(node.Group==Groups.LooseItems&&ItemPickupProtected(node,owner)){grace.Remove(node);Wait(node);return ApplyResult.Dropped;}
            // During a refill hold the current owner keeps the object if it is the server or still
            // available at the object's position.
            if(node.Refill!=null&&Time.unscaledTime<node.Refill.Until){
                if(owner==server||Available(owner,node.Data.GetPosition())){grace.Remove(node);Wait(node);return ApplyResult.Dropped;}
            }
            // Generic guards: terminal objects, non-idle data, an unavailable target, a mobile
            // object whose area is not ready for the server, or an inactive object going to the
            // server all park the node in waiting.
            if(Catalog.Terminal(node.View)||!Catalog.Idle(node.Data)||!Available(target,node.Data.GetPosition())||(Catalog.Mobile(node.Group)&&target==server&&!MobileAreaReady(node))||(target==server&&!node.View.gameObject.activeInHierarchy)){grace.Remove(node);Wait(node);return ApplyResult.Dropped;}
            // Only moves from a real owner to the server go through grace, and loose items only
            // while their old owner is still available; an item whose owner is gone moves at once.
            if(target==server&&owner!=0&&Catalog.NeedsGrace(node.Group)&&!due){
                if(node.Group!=Groups.LooseItems||Available(owner,node.Data.GetPosition())){
                    if(!grace.Contains(node)){
                        float delay;
                        // Grace failing (ping unknown) parks the node; a positive delay enqueues
                        // it with the current owner and OwnerRevision so Service can confirm
                        // nothing changed. A delay of 0 falls through to an immediate assign.
                        if(!Grace(owner,Time.unscaledTime,out delay)){Wait(node);return ApplyResult.Dropped;} if(delay>0){
                        node.GraceSource=owner;node.GraceRevision=node.Data.OwnerRevision;
                        grace.Add(node,Time.unscaledTime+delay);return ApplyResult.Dropped;}}
                    else return ApplyResult.Dropped;
                }
            }
            // SetOwner may not take effect, so the owner is read back; on mismatch the node waits
            // instead of being marked managed.
            grace.Remove(node);Assign(node,target);
            if(node.Data.GetOwner()!=target){Wait(node);return ApplyResult.Dropped;}
            node.Managed=true;node.ManagedOwner=target;
            return ApplyResult.Done;}
        /// <summary>
        /// The server is always available; a player must be ready and the position must lie in the
        /// active area around the zone of its reference position.
        /// </summary>
        internal bool Available(long uid,Vector3 position){if(uid==server)return true;ZNetPeer peer=ZNet.instance.GetPeer(uid);return peer!=null&&peer.IsReady()&&ZNetScene.InActiveArea(position,ZoneSystem.GetZone(peer.GetRefPos()));}
        static bool ActiveArea(Vector3 position){foreach(ZNetPeer peer in ZNet.instance.GetPeers())if(peer.IsReady()&&ZNetScene.InActiveArea(position,ZoneSystem.GetZone(peer.GetRefPos())))return true;return false;}
        /// <summary>
        /// Tamed and hostile prefab groups are narrowed by the ZDO's tamed flag before Catalog
        /// decides whether this RPC method counts as an ownership request.
        /// </summary>
        internal bool Request(ZDO data,int method){if(data==null||!data.IsValid())return false;Groups group=CreatureGroup(data,catalog.Get(data.GetPrefab()));return group!=0&&Catalog.OwnerRequest(group,method);}
        internal bool GridManagesFire(int prefab){return !options.RespectFireOwnership&&(catalog.Get(prefab)&Groups.RefillStations)!=0;}
        internal int TrackedObjects{get{return nodes.Count;}}
        internal int WaitingCells{get{return waiting.Count;}}
        internal int RememberedCells{get{return world.Grid.RememberedCells;}}
        /// <summary>
        /// Only nodes in the grid are parked, because only those can be renewed by a cell.
        /// </summary>
        void Wait(Node node) {if(!node.InGrid)return; HashSet<Node> set;if(!waiting.TryGetValue(node.Cell,out set)){set=new HashSet<Node>();waiting.Add(node.Cell,set);}set.Add(node);}
        void Unwait(Node node) {HashSet<Node> set;if(waiting.TryGetValue(node.Cell,out set)&&set.Remove(node)&&set.Count==0)waiting.Remove(node.Cell);}
        /// <summary>
        /// Every waiting node in the renewed cell is handed back to the world, then the whole set
        /// is dropped; nodes still blocked park themselves again through Apply.
        /// </summary>
        void Renew(Cell cell) {HashSet<Node> set;if(!waiting.TryGetValue(cell,out set))return;foreach(Node node in set)world.Received(node,Time.unscaledTime);waiting.Remove(cell);}
        /// <summary>
        /// Ships test their actual ZDO position instead of the anchor cell. Results are cached per
        /// zone for the current frame, so many nodes in one zone cost a single IsAreaReady call.
        /// </summary>
        bool MobileAreaReady(Node node){if(readyAt!=Time.unscaledTime){readyAt=Time.unscaledTime;readyAreas.Clear();}Cell cell=node.Cell;if(node.Ship){Vector3 ship=node.Data.GetPosition();if(!Cell.At(ship.x,ship.z,options.CellSize,out cell))return false;}Cell zone=Cell.Zone(cell,options.CellSize);bool ready;if(!readyAreas.TryGetValue(zone,out ready)){ready=ZNetScene.instance.IsAreaReady(node.Data.GetPosition());readyAreas.Add(zone,ready);}return ready;}
        /// <summary>
        /// Bit 1 is tamed, bit 2 is controlled (user, follow, attach joint or sync-transform link),
        /// bit 4 is alert or has a target. A calm uncontrolled tamed animal therefore gives 1, and
        /// the same animal with a rider gives 3.
        /// </summary>
        static byte ActorState(ZDO data){byte state=data.GetBool(ZDOVars.s_tamed,false)?(byte)1:(byte)0;if(data.GetLong(ZDOVars.s_user,0L)!=0||!string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow,""))||!string.IsNullOrEmpty(data.GetString(ZDOVars.s_attachJointHash,""))||!data.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone())state|=2;if(data.GetBool(ZDOVars.s_alert,false)||data.GetBool(ZDOVars.s_haveTargetHash,false))state|=4;return state;}
        /// <summary>
        /// State returns 1 for a node that is free to move and 2 (or a bitmask) otherwise: hostile
        /// mobs are free unless tamed or controlled; ships always; carts unless attached; tamed
        /// animals only at exactly 1; loose items unless they are pieces; anything else unless
        /// hooked.
        /// </summary>
        static byte State(Node node){if(node.Group==0)return 0;
            if(node.Group==Groups.HostileMobs){
                return (ActorState(node.Data)&3)!=0?(byte)2:(byte)1;
            }
            if(node.Group==Groups.Ships)return 1;
            if(node.Group==Groups.Carts)return node.Data.GetBool(ZDOVars.s_attachJointHash,false)?(byte)2:(byte)1;
            if(node.Group==Groups.TamedAnimals)return ActorState(node.Data);
            if(node.Group==Groups.LooseItems)return node.Data.GetBool(ZDOVars.s_piece,false)?(byte)2:(byte)1;
            return node.Data.GetInt(ZDOVars.s_hooked,0)==0?(byte)1:(byte)2;}
        /// <summary>
        /// Mobile nodes use the grid only while their ActorState is exactly 1; static buildings
        /// follow the static grid option.
        /// </summary>
        bool UsesGrid(Node node) {if(node.Group==0||node.Released||node.Pinned||node.ControlPinned||Catalog.LocalOnly(node.Group))return false; if(node.Group==Groups.StaticBuildings)return options.StaticGrid;return !Catalog.Mobile(node.Group)||node.ActorState==1;}
        /// <summary>
        /// Writing suppresses OwnerAssigned for the node's own SetOwner, and the finally block
        /// refreshes LastOwner even if SetOwner throws. A ship is prepared before the server takes
        /// it.
        /// </summary>
        void Assign(Node node,long target) {assignCalls++;if(node.Ship&&target==server&&node.Data.GetOwner()!=server)ShipOwnership.Prepare(node.Ship);node.Writing=true;try{node.Data.SetOwner(target);}finally{node.Writing=false;node.LastOwner=node.Data.GetOwner();}
            // A fish handed to a player is pinned and queued so Refresh takes it out of the grid.
            if(node.Group==Groups.Fish&&target!=0L&&target!=server){node.Pinned=true;changed.Add(node);}}
        /// <summary>
        /// Reacts to owner changes made by others; its own writes and repeated values are ignored.
        /// Owner 0 sets Released, which keeps the grid off the node until some nonzero owner clears
        /// it.
        /// </summary>
        internal void OwnerAssigned(ZDO data,long owner){Node node;if(!nodes.TryGetValue(data,out node)||node.Writing||node.LastOwner==owner)return;node.LastOwner=owner;node.Released=owner==0;MobOwnerChanged(node);if(node.Ship&&owner==server)ShipOwnership.Prepare(node.Ship);if(node.Group==Groups.Carts)CartAttached(node,owner);if(node.Group==Groups.Fish&&owner!=0&&owner!=server)node.Pinned=true;if(!Catalog.LocalOnly(node.Group))changed.Add(node);}
        /// <summary>
        /// Only free, unpinned, unreleased mobile nodes are tracked; crossing into another cell
        /// queues a Refresh, while small moves only update the mob pose.
        /// </summary>
        internal void PositionChanged(ZDO data){Node node;if(mobile.Count==0||!mobile.TryGetValue(data,out node)||node.Pinned||node.Released||node.ActorState!=1)return;MobPoseChanged(node);Cell cell;Vector3 p=GridPosition(node);if(Cell.At(p.x,p.z,options.CellSize,out cell)&&!node.Cell.Equals(cell))changed.Add(node);}
        internal void DataReceived(ZDO data,long source){SourceData(data,source);RefillChanged(data);StateChanged(data);Node node;if(mobs.Count!=0&&mobs.TryGetValue(data,out node))MobPoseChanged(node);}
        /// <summary>
        /// Taming or untaming can change a creature's group; the old mob work is cancelled and the
        /// node is re-evaluated.
        /// </summary>
        internal void StateChanged(ZDO data){Node node;if(mobile.Count==0||!mobile.TryGetValue(data,out node))return;Groups group=CreatureGroup(data,node.PrefabGroups);if(group!=node.Group){CancelMob(node);sharedMobs.Remove(node);node.Group=group;changed.Add(node);}
            // A change of the combat flag wakes a mob whose transfer is pending, so its idle guard
            // is checked again.
            if(node.Mob!=null){bool combat=data.GetBool(ZDOVars.s_alert,false)||data.GetBool(ZDOVars.s_haveTargetHash,false);if(combat!=node.Mob.Combat){node.Mob.Combat=combat;WakeMob(node);}}
            if(node.Group==Groups.Ships){PositionChanged(data);return;}
            if(node.Group==Groups.Carts&&node.NativeUseRequests!=null&&node.NativeUseRequests.Count!=0)CartAttached(node,data.GetOwner());
            // Once a rider seen on a control-pinned animal dismounts, the pin is lifted unless
            // other control requests are still outstanding.
            if(node.ControlPinned&&node.Group==Groups.TamedAnimals){if(data.GetLong(ZDOVars.s_user,0L)!=0)node.RiderSeen=true;else if(node.RiderSeen){node.RiderSeen=false;node.AcceptedRider=0L;node.ControlPinned=node.ControlRequests!=null&&node.ControlRequests.Count!=0;changed.Add(node);}}
            // A fish leaving free state is pinned for good.
            byte state=State(node);if(state==node.ActorState)return;node.ActorState=state;if(node.Group==Groups.Fish&&state!=1)node.Pinned=true;changed.Add(node);}
        bool ItemPickupProtected(Node node,long owner){return (owner!=0L&&owner!=server&&world.Grid.Covers(owner,node.Cell))||(node.NativeUseRequests!=null&&node.NativeUseRequests.Count!=0);}
        /// <summary>
        /// Each request stores the requester's coverage start when recorded, or NaN if it had none.
        /// A request expires when the requester no longer covers the cell, or, unless moved, when
        /// its stored start differs from the current one (coverage was lost and regained): stored
        /// 12.0 against a current start of 30.0 drops it. NaN entries, and every entry when moved,
        /// are rebound to the current start.
        /// </summary>
        void PruneUseRequests(Node node,bool moved=false){
            if(node.NativeUseRequests==null||node.NativeUseRequests.Count==0)return;
            expiredUseRequests.Clear();boundUseRequests.Clear();
            foreach(KeyValuePair<long,float> request in node.NativeUseRequests){
                float since;
                if(!world.Grid.CoverageStart(request.Key,node.Cell,out since)||(!moved&&!float.IsNaN(request.Value)&&request.Value!=since))expiredUseRequests.Add(request.Key);else if(moved||float.IsNaN(request.Value))boundUseRequests.Add(new KeyValuePair<long,float>(request.Key,since));
            }
            foreach(long uid in expiredUseRequests)node.NativeUseRequests.Remove(uid);
            foreach(KeyValuePair<long,float> bound in boundUseRequests)node.NativeUseRequests[bound.Key]=bound.Value;
            expiredUseRequests.Clear();boundUseRequests.Clear();
        }
        /// <summary>
        /// Pickups and carts only; loose items and carts with a known requester are tracked per
        /// requester instead of being pinned forever.
        /// </summary>
        internal void PinPickup(ZDO data,long requester=0L){Node node;if(data==null||!nodes.TryGetValue(data,out node)||(!Catalog.Pickup(node.Group)&&node.Group!=Groups.Carts))return;
            if((node.Group==Groups.LooseItems||node.Group==Groups.Carts)&&requester!=0L){
                if(node.NativeUseRequests==null)node.NativeUseRequests=new Dictionary<long,float>();
                PruneUseRequests(node);
                float since;
                // Older requests are pruned first so that the new entry is not judged against
                // stale coverage.
                node.NativeUseRequests[requester]=world.Grid.CoverageStart(requester,node.Cell,out since)?since:float.NaN;
                grace.Remove(node);Unwait(node);if(node.InGrid){world.Dismiss(node);Wait(node);}return;
            }
            // Other pickups, or requests with no requester, pin the node permanently and take it
            // out of the grid.
            node.Pinned=true;grace.Remove(node);Unwait(node);if(node.InGrid){world.Remove(node);node.InGrid=false;}}
        /// <summary>
        /// Taming control requests pin a tamed animal out of the grid until ControlReply or the
        /// rider leaving releases it.
        /// </summary>
        internal void PinControl(ZDO data,long requester=0L){Node node;if(data==null||!mobile.TryGetValue(data,out node)||node.Group!=Groups.TamedAnimals)return;if(node.ControlRequests==null)node.ControlRequests=new HashSet<long>();node.ControlRequests.Add(requester);node.ControlPinned=true;node.RiderSeen|=data.GetLong(ZDOVars.s_user,0L)!=0;grace.Remove(node);Unwait(node);if(node.InGrid){world.Remove(node);node.InGrid=false;}}
        /// <summary>
        /// Only a reply to an outstanding request counts; the pin is lifted only on a denial with
        /// no accepted rider, no rider seen and no other requests outstanding.
        /// </summary>
        internal void ControlReply(ZDO data,bool allowed,long recipient=0L){Node node;if(data==null||!mobile.TryGetValue(data,out node)||!node.ControlPinned||node.ControlRequests==null||!node.ControlRequests.Remove(recipient))return;if(allowed)node.AcceptedRider=recipient;if(!allowed&&node.AcceptedRider==0&&!node.RiderSeen&&node.ControlRequests.Count==0){node.ControlPinned=false;changed.Add(node);}}
        internal bool ExpectsControlReply(ZDO data,long recipient){Node node;return data!=null&&mobile.TryGetValue(data,out node)&&node.ControlPinned&&node.ControlRequests!=null&&node.ControlRequests.Contains(recipient);}
        /// <summary>
        /// Re-evaluates one node: decides whether it belongs in the grid and, if so, adds it, moves
        /// it between cells or reports it as received.
        /// </summary>
        void Refresh(Node node,float now) {if(node.Removed&&!nodes.ContainsKey(node.Data))return; bool wanted=UsesGrid(node);
            Cell cell;Vector3 position=GridPosition(node);
            if(node.Group==Groups.Fish){Fish fish=node.View.GetComponent<Fish>();
                if(fish&&fish.IsHooked()){node.Pinned=true;wanted=false;}}
            if(node.Group==Groups.LooseItems){ItemDrop item=node.View.GetComponent<ItemDrop>();if(item&&item.IsPiece())wanted=false;}
            if(!Cell.At(position.x,position.z,options.CellSize,out cell))wanted=false;
            // Leaving the grid clears all mob, grace and waiting state; non-released static
            // buildings are queued for ServiceDefaults so they return to the server.
            if(!wanted){CancelMob(node);sharedMobs.Remove(node);mobDirty.Remove(node);
                if(node.InGrid){world.Remove(node);node.InGrid=false;}grace.Remove(node);Unwait(node);
                if(node.Group==Groups.StaticBuildings&&!node.Released){node.Removed=false;defaults.Add(node);}
                return;}
            if(!node.InGrid){
                // A cart re-entering the grid in another cell rebinds its use requests to the new
                // cell's coverage.
                bool moved=node.Group==Groups.Carts&&!node.Cell.Equals(cell);
                node.Cell=cell;node.InGrid=true;world.Add(node,now,true);
                if(moved){PruneUseRequests(node,true);return;}}
            else if(!node.Cell.Equals(cell)){grace.Remove(node);Unwait(node);
                if(node.Group==Groups.LooseItems||node.Group==Groups.Carts)PruneUseRequests(node);
                world.Move(node,cell,now,true);if(node.Group==Groups.LooseItems||node.Group==Groups.Carts)PruneUseRequests(node,true);return;}
            else {grace.Remove(node);world.Received(node,now);} }
        void RefreshChanges(float now) {if(changed.Count==0)return;changedWork.Clear();changedWork.AddRange(changed);changed.Clear();foreach(Node node in changedWork)Refresh(node,now);changedWork.Clear();}
        /// <summary>
        /// Desired sends static buildings to the server when the static grid is off, and otherwise
        /// returns the grid owner of the node's cell.
        /// </summary>
        void ServiceDefaults(float now){if(peers.Count==0||defaults.Count==0)return;defaultWork.Clear();defaultWork.AddRange(defaults);defaults.Clear();foreach(Node node in defaultWork)if(!node.Removed&&!node.Released)Apply(node,server);defaultWork.Clear();}long Desired(Node node){return node.Group==Groups.StaticBuildings&&!options.StaticGrid?server:world.Grid.Owner(node.Cell);}
        internal int PendingTransfers{get{return grace.Count;}}
        /// <summary>
        /// Example: MinimumGrace 0.5, GraceMultiplier 2 and a 400 ms ping give max(0.5, 0.8) = 0.8
        /// s. A multiplier of 0 returns the minimum without reading ping; an unknown ping (0 or
        /// less) fails.
        /// </summary>
        bool Grace(long uid,float now,out float value){value=options.MinimumGrace;if(options.GraceMultiplier==0f)return true;int ping=Ping(uid,now);if(ping<=0)return false;value=Math.Max(value,ping*.001f*options.GraceMultiplier);return true;}
        /// <summary>
        /// A failed read is cached as 0 for one second as well, so an unreadable socket is not
        /// queried every call.
        /// </summary>
        int Ping(long uid,float now){Latency cached;if(latency.TryGetValue(uid,out cached)&&now<cached.Until)return cached.Ping;ZNetPeer peer=ZNet.instance.GetPeer(uid);if(peer==null||!peer.IsReady()||peer.m_socket==null)return 0;int value;try{value=SocketLatency.Read(peer.m_socket);}catch(Exception){value=0;}
            latency[uid]=new Latency{Until=now+1f,Ping=value};return value;}
        /// <summary>
        /// Hysteresis as with fast movement: with AdaptivePing 200 a peer needs 200 ms to get large
        /// coverage and 150 ms to keep it; an unknown ping keeps the current request.
        /// </summary>
        bool LargeGrid(long uid,float now){if(!options.Directional||options.AdaptivePing<=0)return false;int ping=Ping(uid,now);bool requested=world.Grid.LargeCoverage(uid);return ping>0?ping>=options.AdaptivePing*(requested?.75f:1f):requested;}
        /// <summary>
        /// Data from the grace source during the delay shows that owner is still active, so the
        /// pending move is cancelled and the node is parked instead.
        /// </summary>
        internal void SourceData(ZDO data,long source){if(grace.Count==0||source==0)return;Node node;if(nodes.TryGetValue(data,out node)&&node.GraceSource==source&&grace.Remove(node)){node.Managed=false;if(node.InGrid)world.Dismiss(node);Wait(node);}}
        internal void SourceRequest(ZDO data,long source){SourceData(data,source);}
        internal void Service(float now) {ServiceMobs(now);
            // On expiry the move goes ahead only if owner and OwnerRevision still match the values
            // recorded when grace began, and only when the desired owner is the server.
            Node node;while(grace.Take(now,out node))if(!node.Removed&&nodes.ContainsKey(node.Data)&&node.Data.IsValid()){if(node.Data.GetOwner()!=node.GraceSource||node.Data.OwnerRevision!=node.GraceRevision){Wait(node);continue;}long target=Desired(node);if(target==0&&!options.Keep)target=server;if(target==server)Apply(node,server,true);}
            if(now>=nextLatencyPrune&&latency.Count!=0){nextLatencyPrune=now+1f;stalePeers.Clear();foreach(KeyValuePair<long,Latency> pair in latency)if(ZNet.instance.GetPeer(pair.Key)==null)stalePeers.Add(pair.Key);foreach(long uid in stalePeers)latency.Remove(uid);}}
        /// <summary>
        /// Called when no players remain; pending grace moves, pings, inventory handoffs and mob
        /// work are all discarded.
        /// </summary>
        void ClearTransfers(){grace.Clear();latency.Clear();inventory.Clear();ClearMobs();}
        internal bool FinishedRequest(ZDO data,int method){if(!Catalog.PickRequest(method))return false;Node node;return nodes.TryGetValue(data,out node)&&node.View&&Catalog.FinishedPick(node.View);}
        /// <summary>
        /// Only public containers are moved; a handoff already in progress parks the node.
        /// </summary>
        ApplyResult ApplyContainer(Node node,long target,long owner){if(node.Container==null||node.Container.m_privacy!=Container.PrivacySetting.Public)return ApplyResult.Dropped;
            if(inventory.Transitioning(node.Data)||inventory.Pending(node.Data)){Wait(node);return ApplyResult.Dropped;}
            if(owner==target){inventory.Forget(node.Data);node.Managed=true;node.ManagedOwner=target;return ApplyResult.Done;}
            int participants=world.Grid.Participants(node.Cell);
            // Moving to the server when the cell has exactly one participant is dropped without
            // waiting, so the container stays with that player.
            if(target==server&&participants==1)return ApplyResult.Dropped;
            // Carts and ships use their own idle tests; a revision already at ushort.MaxValue also
            // parks the node.
            if(!node.View.gameObject.activeInHierarchy||(node.Cart?!CartIdle(node.Data):node.Ship?!ShipIdle(node.Data):!Catalog.Idle(node.Data))||!Available(target,node.Data.GetPosition())||node.Data.OwnerRevision==ushort.MaxValue){Wait(node);return ApplyResult.Dropped;}
            // From the server, the inventory must be acquired and not in use before the owner
            // changes; from a remote owner still present, acquisition is needed only when others
            // share the cell or the container rides a ship or cart.
            if(owner==server){if(node.Container.IsInUse()||inventory.Acquire(node.Data,node.View,node.Container)!=NativeInventoryHandoff.HandoffState.Acquired){Wait(node);return ApplyResult.Dropped;}}
            else if((participants>0||node.Ship||node.Cart)&&owner!=0&&Available(owner,node.Data.GetPosition())){if(inventory.Acquire(node.Data,node.View,node.Container)!=NativeInventoryHandoff.HandoffState.Acquired){Wait(node);return ApplyResult.Dropped;}}
            else inventory.Forget(node.Data); // ordinary derelict: native ownership/saves, no inventory RPC gate
            if(node.Data.GetOwner()!=target){
                // The target receives the ZDO before ownership is assigned.
                if(target!=server)ZDOMan.instance.ForceSendZDO(target,node.Data.m_uid);
                Assign(node,target);
            }
            if(node.Data.GetOwner()!=target){
                Wait(node);return ApplyResult.Dropped;
            }
            inventory.Forget(node.Data);
            node.Managed=true;node.ManagedOwner=target;return ApplyResult.Done;
        }
        internal bool ExpectsInventoryReply(ZDO data){return inventory.Pending(data);}
        /// <summary>
        /// A handled response dismisses and parks the node; otherwise a granted reply that
        /// completes reception queues a Refresh.
        /// </summary>
        internal void InventoryReply(ZDO data,long sender,bool granted){Node node;if(data==null||!nodes.TryGetValue(data,out node)||node.Container==null)return;
            if(inventory.Response(node.Container,sender,granted)){
                if(node.InGrid){world.Dismiss(node);Wait(node);}
                return;}
            if(granted&&inventory.Received(data))changed.Add(node);}
        internal bool HasWaitingForecast{get{return forecastWaiting.Count!=0;}}
        internal bool WatchesForecastTurn(ZDO data){Node node;return forecastWaiting.Count!=0&&data!=null&&mobs.TryGetValue(data,out node)&&forecastWaiting.Contains(node);}
        internal void ForecastMobTurned(ZDO data){Node node;if(forecastWaiting.Count!=0&&data!=null&&mobs.TryGetValue(data,out node)&&forecastWaiting.Contains(node)){node.Mob.ForecastDirty=true;WakeMob(node);}}
        /// <summary>
        /// Records the moment a forecast ability fires so the forecast can ignore it until its
        /// cooldown ends. Example: cooldown 2 s seen from a peer with 150 ms ping gives 2 - 0.1 -
        /// 0.15 = 1.75 s; from the server 1.9 s; from a peer with unknown ping 0, so the ability
        /// counts as ready.
        /// </summary>
        void ObserveMobAbility(Node node,string trigger,long source){
            MobForecastProfile forecast=node.Mob.Profile.Forecast;int ability;
            if(forecast==null||!forecast.Triggers.TryGetValue(trigger,out ability)||ability<0)return;
            MobAbilityObservations++;node.Mob.ForecastDirty=true;
            if(node.Mob.Cooldowns==null){node.Mob.Cooldowns=new float[forecast.Abilities.Count];ResetMobCooldowns(node.Mob);}
            CheckForecastClock(node.Mob);
            int ping=source==server?0:Ping(source,Time.unscaledTime);
            float remote=source!=server&&ping<=0?0f:Math.Max(0f,forecast.Abilities[ability].Cooldown-.1f-ping*.001f);
            node.Mob.Cooldowns[ability]=Time.time+remote;
        }
        /// <summary>
        /// If Time.time moved backwards, every cooldown is reset to ready.
        /// </summary>
        static void CheckForecastClock(MobState mob){if(Time.time<mob.CooldownClock)ResetMobCooldowns(mob);mob.CooldownClock=Time.time;}
        static void ResetMobCooldowns(MobState mob){if(mob.Cooldowns!=null)for(int i=0;i<mob.Cooldowns.Length;i++)mob.Cooldowns[i]=float.NegativeInfinity;}
        /// <summary>
        /// A null or unfinished instance, a bad radius or a non-finite position falls back to
        /// marking every waiting forecast dirty. Otherwise only mobs within their maximum range
        /// plus the target radius of the new or previous position are woken.
        /// </summary>
        internal void ForecastTargetChanged(ZDO data,Vector3? previous=null,bool worldEvent=false){
            if(forecastWaiting.Count==0||data==null||!ForecastTarget(data))return;
            ZNetView instance=worldEvent?null:ZNetScene.instance.FindInstance(data);
            Character character=instance?instance.GetComponent<Character>():null;
            if(!character){forecastDirty=true;return;}
            float radius;
            try{radius=character.GetRadius();}catch(NullReferenceException){forecastDirty=true;return;}
            Vector3 position=data.GetPosition();
            if(float.IsNaN(radius)||float.IsInfinity(radius)||radius<0||!Finite(position)){forecastDirty=true;return;}
            foreach(Node mob in forecastWaiting){
                float maximum=mob.Mob.Profile.Forecast.MaximumRange+radius;
                Vector3 origin=mob.Data.GetPosition();
                if(ReferenceEquals(mob.Data,data)||Near(origin,position,maximum)||(previous.HasValue&&Near(origin,previous.Value,maximum))){mob.Mob.ForecastDirty=true;WakeMob(mob);}
            }
        }
        static bool Near(Vector3 a,Vector3 b,float range){float x=a.x-b.x,y=a.y-b.y,z=a.z-b.z;return x*x+y*y+z*z<=range*range;}
        bool ForecastTarget(ZDO data){bool target;int prefab=data.GetPrefab();if(!forecastKinds.TryGetValue(prefab,out target)){GameObject instance=ZNetScene.instance.GetPrefab(prefab);target=instance&&(instance.GetComponent<Character>()||instance.GetComponentInChildren<StaticTarget>(true));forecastKinds[prefab]=target;}return target;}
        /// <summary>
        /// Taken before incoming data is applied and compared after it by ForecastReceived;
        /// rotation is stored only for waiting mobs, whose turning can change what they face.
        /// </summary>
        internal ForecastReceiveState CaptureForecastReceive(ZDO data){
            if(forecastWaiting.Count==0||data==null||!ForecastTarget(data))return new ForecastReceiveState();
            bool turns=WatchesForecastTurn(data);
            return new ForecastReceiveState{Tracked=true,TrackRotation=turns,Rotation=turns?data.GetRotation():default(Quaternion),
            Living=data.GetFloat(ZDOVars.s_health,1f)>0f,Tamed=data.GetBool(ZDOVars.s_tamed,false),Aggravated=data.GetBool(ZDOVars.s_aggravated,false)};
        }
        internal void ForecastReceived(ZDO data,ForecastReceiveState previous){
            if(!previous.Tracked)return;
            if(previous.TrackRotation&&!previous.Rotation.Equals(data.GetRotation()))ForecastMobTurned(data);
            if(previous.Living!=data.GetFloat(ZDOVars.s_health,1f)>0f||previous.Tamed!=data.GetBool(ZDOVars.s_tamed,false)||previous.Aggravated!=data.GetBool(ZDOVars.s_aggravated,false))ForecastTargetChanged(data);
        }
        /// <summary>
        /// Returns true when the mob could still hit something soon, which holds the transfer. A
        /// waiting mob not marked dirty keeps its previous answer, an unknown profile always holds,
        /// and no ability off cooldown means no hold.
        /// </summary>
        bool ForecastMobAttack(Node node){
            MobForecastProfile forecast=node.Mob.Profile.Forecast;if(forecast==null)return false;
            if(forecastWaiting.Contains(node)&&!node.Mob.ForecastDirty)return true;
            node.Mob.ForecastDirty=false;MobForecastChecks++;
            if(forecast.Unknown)return true;
            CheckForecastClock(node.Mob);float now=Time.time,maximum=0f;
            for(int i=0;i<forecast.Abilities.Count;i++)if(node.Mob.Cooldowns==null||now>=node.Mob.Cooldowns[i])maximum=Math.Max(maximum,forecast.Abilities[i].Range);
            if(maximum==0)return false;
            Vector3 origin=node.Data.GetPosition(),forward=node.Data.GetRotation()*new Vector3(0f,0f,1f);if(!Finite(origin)||!Finite(forward))return true;
            MobForecastQueries++;int count=0;
            try{
                // Players are tried first because they are the likeliest targets, then all
                // characters; the dedupe set skips players already tested.
                foreach(MobPlayer player in mobPlayers){ZNetView view=ZNetScene.instance.FindInstance(player.Data);if(view&&ForecastCharacter(node,forecast,now,maximum,origin,forward,view.GetComponent<Character>()))return true;}
                MobForecastCharacterSweeps++;
                foreach(Character target in Character.GetAllCharacters())if(ForecastCharacter(node,forecast,now,maximum,origin,forward,target))return true;
                // Buildings are checked only for mobs that attack player objects, with a sphere
                // query padded by 0.5.
                if(!node.Mob.Ai.m_attackPlayerObjects)return false;
                if(forecastColliders==null)forecastColliders=new Collider[128];
                MobForecastPhysicsQueries++;count=Physics.OverlapSphereNonAlloc(origin,maximum+.5f,forecastColliders,~0,QueryTriggerInteraction.Ignore);
                if(count>=forecastColliders.Length)return true; // Never enumerate a truncated physics buffer.
                // Each building is tested once, and only priority or random targets count, against
                // abilities marked for enemies and off cooldown.
                for(int i=0;i<count;i++){Collider value=forecastColliders[i];if(!value)continue;StaticTarget target=value.GetComponentInParent<StaticTarget>(true);if(!target||!forecastBuildings.Add(target))continue;
                    if(!target.IsPriorityTarget()&&!target.IsRandomTarget())continue;Vector3 point=target.FindClosestPoint(origin),center=target.GetCenter();if(!Finite(point)||!Finite(center))return true;
                    for(int index=0;index<forecast.Abilities.Count;index++){MobForecastProfile.Ability ability=forecast.Abilities[index];if(!ability.Enemy||(node.Mob.Cooldowns!=null&&now<node.Mob.Cooldowns[index]))continue;float x=point.x-origin.x,y=point.y-origin.y,z=point.z-origin.z;if(x*x+y*y+z*z<=ability.Range*ability.Range&&FacingBuilding(ability,origin,forward,center))return true;}
                }return false;
            }catch(NullReferenceException){return true;}
            finally{if(forecastColliders!=null)Array.Clear(forecastColliders,0,Math.Min(count,forecastColliders.Length));forecastCharacters.Clear();forecastBuildings.Clear();}
        }
        bool ForecastCharacter(Node node,MobForecastProfile profile,float now,float maximum,Vector3 origin,Vector3 forward,Character target){
            // Skips the mob itself, duplicates and dead targets; a non-finite position or radius
            // counts as a hit.
            if(!target||ReferenceEquals(target,node.Mob.Actor)||!forecastCharacters.Add(target)||target.IsDead())return false;
            ZNetView view=target.GetComponent<ZNetView>();Vector3 position=(view&&view.IsValid())?view.GetZDO().GetPosition():target.transform.position;
            float radius=target.GetRadius();
            if(!Finite(position)||float.IsNaN(radius)||float.IsInfinity(radius)||radius<0)return true;
            if(!Near(origin,position,maximum+radius))return false;
            // An ability matches only when its enemy flag equals whether this target is an enemy
            // of the mob.
            bool enemy=BaseAI.IsEnemy(node.Mob.Actor,target);
            for(int i=0;i<profile.Abilities.Count;i++)
                if((node.Mob.Cooldowns==null||now>=node.Mob.Cooldowns[i])&&profile.Abilities[i].Enemy==enemy&&MobForecastProfile.Contains(profile.Abilities[i],origin,forward,position,radius))return true;
            return false;
        }
        static bool FacingBuilding(MobForecastProfile.Ability ability,Vector3 origin,Vector3 forward,Vector3 center){
            // Horizontal cosine between forward and the direction to the building's center; a
            // near-zero length counts as straight ahead (1). Inverted abilities match outside the
            // cone instead of inside it.
            float dx=center.x-origin.x,dz=center.z-origin.z,product=(dx*dx+dz*dz)*(forward.x*forward.x+forward.z*forward.z);
            float dot=product<=.000001f?1f:(dx*forward.x+dz*forward.z)/(float)Math.Sqrt(product);
            return ability.Inverted?dot<=ability.Cosine+.000001f:dot+.000001f>=ability.Cosine;
        }
        internal int PendingMobTransfers{get{return pendingMobs.Count;}}
        internal int SharedMobCount{get{return sharedMobs.Count;}}
        internal bool HasMobNodes{get{return mobs.Count!=0;}}
        static Groups CreatureGroup(ZDO data,Groups groups){
            // Only tamed and hostile groups are split: the tamed flag keeps one of the two and
            // drops the other.
            return (groups&(Groups.TamedAnimals|Groups.HostileMobs))==0?groups:groups&(data.GetBool(ZDOVars.s_tamed,false)?Groups.TamedAnimals:Groups.HostileMobs);
        }
        void AddMob(Node node){
            Humanoid actor=node.View.GetComponent<Humanoid>();MonsterAI ai=node.View.GetComponent<MonsterAI>();if(!actor||!ai)return;
            MobAttackProfile profile;if(!mobProfiles.TryGetValue(node.Data.GetPrefab(),out profile)){
                // Profiles are built once per prefab from the prefab's Humanoid, falling back to
                // this instance's when the prefab is missing.
                GameObject prefab=ZNetScene.instance.GetPrefab(node.Data.GetPrefab());profile=new MobAttackProfile(prefab?prefab.GetComponent<Humanoid>():actor,options.MobAttackForecast);mobProfiles.Add(node.Data.GetPrefab(),profile);}
            node.Mob=new MobState{Actor=actor,Ai=ai,Profile=profile,Source=node.Data.GetOwner(),Revision=node.Data.OwnerRevision,Position=node.Data.GetPosition(),Rotation=node.Data.GetRotation(),Combat=node.Data.GetBool(ZDOVars.s_alert,false)||node.Data.GetBool(ZDOVars.s_haveTargetHash,false)};mobs.Add(node.Data,node);
        }
        void ForgetMob(Node node){CancelMob(node);mobs.Remove(node.Data);sharedMobs.Remove(node);mobDirty.Remove(node);}
        void CancelMob(Node node){mobDue.Remove(node);pendingMobs.Remove(node);forecastWaiting.Remove(node);if(node.Mob!=null)node.Mob.Pending=false;}
        /// <summary>
        /// Any owner change invalidates all attack tracking, cone cache and cooldowns for the mob.
        /// </summary>
        void MobOwnerChanged(Node node){if(node.Mob==null)return;CancelMob(node);MobState mob=node.Mob;mob.Source=node.Data.GetOwner();mob.Revision=node.Data.OwnerRevision;mob.Armed=mob.SawAttack=mob.Looping=false;mob.IdleAt=float.PositiveInfinity;mob.IdleHandoffObserved=false;mob.TargetValid=false;
            ResetMobCooldowns(mob);mob.ForecastDirty=true;}
        /// <summary>
        /// Swaps the lists so last tick's players are kept for comparison without allocating.
        /// </summary>
        void BeginMobPlayers(){List<MobPlayer> retired=previousMobPlayers;previousMobPlayers=mobPlayers;mobPlayers=retired;mobPlayers.Clear();mobPlayersChanged=false;}
        void AddMobPlayer(long uid,ZDO data,Vector3 position){
            // Change is detected by comparing at the same index; a reordered list counts as
            // changed.
            if((options.Groups&Groups.HostileMobs)==0)return;int index=mobPlayers.Count;if(index>=previousMobPlayers.Count||previousMobPlayers[index].Uid!=uid||!Same(position,previousMobPlayers[index].Position))mobPlayersChanged=true;
            mobPlayers.Add(new MobPlayer(uid,data,position));
        }
        static bool Same(Vector3 a,Vector3 b){return a.x==b.x&&a.y==b.y&&a.z==b.z;}
        /// <summary>
        /// Only shared mobs whose pose really changed are queued, invalidating their cached cone
        /// target.
        /// </summary>
        void MobPoseChanged(Node node){if(node.Mob==null||!sharedMobs.Contains(node))return;Vector3 position=node.Data.GetPosition();Quaternion rotation=node.Data.GetRotation();if(Same(position,node.Mob.Position)&&rotation.Equals(node.Mob.Rotation))return;node.Mob.Position=position;node.Mob.Rotation=rotation;node.Mob.TargetValid=false;mobDirty.Add(node);}
        /// <summary>
        /// On a player change the epoch rises; forecasts are dirtied wholesale if the count or
        /// order changed, or per moved player otherwise, and every shared mob is resubmitted. Dirty
        /// mobs are resubmitted each grid update.
        /// </summary>
        void RefreshMobCones(){if(mobs.Count==0)return;if(mobPlayersChanged||mobPlayers.Count!=previousMobPlayers.Count){mobPlayerEpoch++;
                if(forecastWaiting.Count!=0){
                    if(mobPlayers.Count!=previousMobPlayers.Count)forecastDirty=true;
                    else for(int i=0;i<mobPlayers.Count;i++){if(mobPlayers[i].Uid!=previousMobPlayers[i].Uid){forecastDirty=true;break;}if(!Same(mobPlayers[i].Position,previousMobPlayers[i].Position))ForecastTargetChanged(mobPlayers[i].Data,previousMobPlayers[i].Position);}
                }
                foreach(Node node in sharedMobs)if(node.InGrid&&!node.Removed)world.Received(node,Time.unscaledTime);}foreach(Node node in mobDirty)if(node.InGrid&&!node.Removed)world.Received(node,Time.unscaledTime);mobDirty.Clear();}
        /// <summary>
        /// The test mob always uses the test target. Outside server-owned cells with two or more
        /// participants, the grid field wins and the cone cache is dropped.
        /// </summary>
        long MobTarget(Node node,long field,bool force=false){if(ReferenceEquals(node,mobTestNode))return mobTestTarget;if(field!=server||world.Grid.Participants(node.Cell)<2){sharedMobs.Remove(node);node.Mob.TargetValid=false;return field;}sharedMobs.Add(node);if(!force&&node.Mob.TargetValid&&node.Mob.SelectionEpoch==mobPlayerEpoch)return node.Mob.Target;MobConeChecks++;
            Vector3 mob=node.Data.GetPosition(),forward=node.Data.GetRotation()*new Vector3(0f,0f,1f);if(!Finite(mob)||!Finite(forward))return server;
            float range=(node.Mob.Actor.IsBoss()?options.BossMobConeRange:options.MobConeRange),rangeSq=range*range,best=rangeSq;int matches=0;long selected=server,currentOwner=node.Data.GetOwner();
            // A player qualifies if it owns its live character, lies within range and is at most
            // 45 degrees off the mob's forward: dot squared is distance times cos squared, and cos
            // squared below 0.5 is rejected.
            foreach(MobPlayer target in mobPlayers){if(!target.Data.IsValid()||target.Data.GetOwner()!=target.Uid||target.Data.GetFloat(ZDOVars.s_health,1f)<=0f)continue;Vector3 p=target.Data.GetPosition();if(!Finite(p))continue;float x=p.x-mob.x,y=p.y-mob.y,z=p.z-mob.z,distance=x*x+y*y+z*z,dot=x*forward.x+y*forward.y+z*forward.z;if(distance>rangeSq||(!options.MobConeServerWhenMultiple&&distance>best)||dot<0||dot*dot+.000001f<distance*.5f||!Available(target.Uid,mob))continue;
                // With the server-when-multiple option, a second qualifying player sends the mob
                // to the server.
                if(++matches>1&&options.MobConeServerWhenMultiple){selected=server;break;}
                // The nearest player wins; on a tie the current owner is kept, otherwise the lower
                // uid. Example: players 5 and 9 at equal distance with owner 9 keep 9, and with
                // owner 3 choose 5.
                if(distance>best)continue;if(distance==best&&selected!=server&&selected==currentOwner)continue;if(distance==best&&selected!=server&&target.Uid!=currentOwner&&selected<target.Uid)continue;best=distance;selected=target.Uid;}
            node.Mob.Target=selected;node.Mob.TargetValid=true;node.Mob.SelectionEpoch=mobPlayerEpoch;
            return selected;}
        static bool Finite(Vector3 value){return !float.IsNaN(value.x)&&!float.IsNaN(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.x)&&!float.IsInfinity(value.y)&&!float.IsInfinity(value.z);}
        /// <summary>
        /// Only pending mobs are woken, and a mob already queued keeps its earlier due time.
        /// </summary>
        void WakeMob(Node node){if(node.Mob!=null&&node.Mob.Pending&&!mobDue.Contains(node))mobDue.Add(node,Time.unscaledTime);}
        /// <summary>
        /// Only triggers sent by the mob's current owner are used. attack_abort ends an armed loop
        /// and marks the attack seen.
        /// </summary>
        internal void MobTrigger(ZDO data,long source,string trigger){Node node;if(data==null||trigger==null||!mobs.TryGetValue(data,out node)||node.Group!=Groups.HostileMobs||source!=data.GetOwner())return;
            MobState mob=node.Mob;if(mob.Source!=source||mob.Revision!=data.OwnerRevision)MobOwnerChanged(node);if(trigger=="attack_abort"){if(mob.Armed){mob.Looping=false;mob.SawAttack=true;WakeMob(node);}return;}
            bool looping;if(!mob.Profile.Triggers.TryGetValue(trigger,out looping))return;
            ObserveMobAbility(node,trigger,source);
            mob.IdleHandoffObserved=false;
            // An attack trigger arms the guard, so the transfer waits for the attack to finish.
            mob.Armed=true;mob.SawAttack=false;mob.Looping=looping;mob.TriggerAt=Time.unscaledTime;mob.IdleAt=float.PositiveInfinity;WakeMob(node);}
        /// <summary>
        /// Returns true when the mob may change owner now. retry false means the caller waits for
        /// another event rather than polling.
        /// </summary>
        bool MobIdle(Node node,long owner,float now,out bool retry){MobGuardChecks++;retry=true;MobState mob=node.Mob;if(mob.Source!=owner||mob.Revision!=node.Data.OwnerRevision)MobOwnerChanged(node);
            bool attacking=mob.Actor.InAttack();
            if(attacking){
                // A new native attack cycle supersedes the previous barrier.
                mob.IdleHandoffObserved=false;
                if(owner==server||mob.Armed)mob.SawAttack=true;mob.IdleAt=float.PositiveInfinity;return false;}
            if(mob.Actor.IsStaggering()||mob.Ai.IsCharging())
                {mob.IdleAt=float.PositiveInfinity;return false;}
            // On the server the live Attack object is checked directly.
            if(owner==server){Attack current=MobAttackAccess.Current(mob.Actor);return current==null||current.IsDone();}
            bool combat=node.Data.GetBool(ZDOVars.s_alert,false)||node.Data.GetBool(ZDOVars.s_haveTargetHash,false);
            // A remote trigger with no visible attack yet is given 0.5 s for the animation to
            // start.
            if(mob.Armed&&!mob.SawAttack&&now-mob.TriggerAt<.5f)return false;
            // Looping or unseen attacks, and combat without a completed idle handoff, block
            // without polling; once calm, after at least 0.1 s, the guard is disarmed.
            if(mob.Armed&&(mob.Looping||!mob.SawAttack)||(!mob.Armed&&combat&&!mob.IdleHandoffObserved)){if(combat||mob.Looping||now-mob.TriggerAt<.1f){retry=false;return false;}mob.Armed=false;}
            // Idle must last 0.02 s after a seen attack or 0.1 s otherwise before a handoff.
            if(float.IsPositiveInfinity(mob.IdleAt)){mob.IdleAt=now;return false;}return now-mob.IdleAt>=(mob.SawAttack?.02f:.1f);}
        /// <summary>
        /// Player-faction, dead or non-free mobs are never moved by the mob path.
        /// </summary>
        ApplyResult ApplyMob(Node node,long field,long owner){MobState mob=node.Mob;if(mob==null||!mob.Actor||!mob.Ai||mob.Actor.GetFaction()==Character.Faction.Players||node.Data.GetFloat(ZDOVars.s_health,1f)<=0f||State(node)!=1){CancelMob(node);Wait(node);return ApplyResult.Dropped;}
            long target=MobTarget(node,field);if(target==owner){CancelMob(node);node.Managed=true;node.ManagedOwner=target;return ApplyResult.Done;}if(node.Data.OwnerRevision==ushort.MaxValue||!Available(target,node.Data.GetPosition())||!node.View.gameObject.activeInHierarchy||(owner!=0&&owner!=server&&!Available(owner,node.Data.GetPosition()))){CancelMob(node);Wait(node);return ApplyResult.Dropped;}
            // A busy mob is marked pending and polled every 0.02 s while retry allows it.
            bool retry;if(!MobIdle(node,owner,Time.unscaledTime,out retry)){forecastWaiting.Remove(node);mob.Pending=true;pendingMobs.Add(node);if(retry&&!mobDue.Contains(node))mobDue.Add(node,Time.unscaledTime+.02f);Wait(node);return ApplyResult.Dropped;}
            // Forecast holds only apply when leaving a remote owner; the mob waits for a forecast
            // wake instead of a timer.
            if(owner!=server&&ForecastMobAttack(node)){mob.Pending=true;pendingMobs.Add(node);forecastWaiting.Add(node);mobDue.Remove(node);Wait(node);return ApplyResult.Dropped;}
            forecastWaiting.Remove(node);
            // If the owner changed during the checks, the attempt is abandoned and tracking reset.
            if(node.Data.GetOwner()!=owner||mob.Source!=owner||mob.Revision!=node.Data.OwnerRevision){MobOwnerChanged(node);Wait(node);return ApplyResult.Dropped;}
            // The cone target is recomputed with force, since the mob may have turned during the
            // checks.
            target=MobTarget(node,field,true);
            if(target==owner){CancelMob(node);node.Managed=true;node.ManagedOwner=owner;return ApplyResult.Done;}
            if(!Available(target,node.Data.GetPosition())||(target==server&&!MobileAreaReady(node))){CancelMob(node);Wait(node);return ApplyResult.Dropped;}
            CancelMob(node);Assign(node,target);MobOwnerChanged(node);
            // Both the old remote owner and the new remote target receive the owner change.
            if(owner!=0&&owner!=server)NativeSnapshot.SendOwnerChange(node.Data,owner);
            if(target!=server)NativeSnapshot.SendOwnerChange(node.Data,target);
            node.Managed=node.Data.GetOwner()==target;node.ManagedOwner=target;
            // idleHandoffObserved stops the combat check in MobIdle from blocking the next move
            // back from this player.
            if(node.Managed&&target!=server)mob.IdleHandoffObserved=true;
            if(node.Managed&&mobTestNode!=null)MobTestCommitted(node,owner,target);
            return node.Managed?ApplyResult.Done:ApplyResult.Dropped;}
        void ServiceMobs(float now){if(forecastDirty){forecastDirty=false;foreach(Node node in forecastWaiting){node.Mob.ForecastDirty=true;WakeMob(node);}}
            // Due mobs that left the grid, changed group or lost all players are cancelled; a
            // dropped retry is reported back to the world.
            while(mobDue.Take(now,out Node node)){if(node.Removed||!node.InGrid||node.Released||node.Group!=Groups.HostileMobs||peers.Count==0)CancelMob(node);else{long field=world.Grid.Owner(node.Cell);if(field==0&&options.Keep)CancelMob(node);else{ApplyResult result=Apply(node,field);if(result==ApplyResult.Dropped)world.Received(node,now);}}}}
        void ClearMobs(){if(mobTestNode!=null)StopMobTest("last player left",false);mobDue.Clear();foreach(Node node in pendingMobs)if(node.Mob!=null)node.Mob.Pending=false;pendingMobs.Clear();sharedMobs.Clear();mobDirty.Clear();mobPlayers.Clear();previousMobPlayers.Clear();forecastWaiting.Clear();forecastDirty=false;}
        internal bool MobTestActive{get{return mobTestNode!=null;}}
        internal int MobTestTransfers{get{return mobTestTransfers;}}
        void MobTestNote(string message){if(MobTestLog!=null)MobTestLog("MOB TEST: "+message);}
        internal string DescribeMobTest(){return "MOB TEST: enabled="+options.MobOwnershipTest+"; active="+(mobTestNode!=null)+"; stopped="+mobTestStopped+"; requests="+mobTestRequests+"; guardedTransfers="+mobTestTransfers+(mobTestNode==null?"":"; prefab="+mobTestNode.Data.GetPrefab()+"; owner="+mobTestNode.Data.GetOwner()+"; desired="+mobTestTarget+"; pending="+mobTestPending+"; forecast="+forecastWaiting.Contains(mobTestNode)+"; inAttack="+((bool)mobTestNode.Mob.Actor&&mobTestNode.Mob.Actor.InAttack())+"; armed="+mobTestNode.Mob.Armed+"; combat="+mobTestNode.Mob.Combat+"; idleHandoffObserved="+mobTestNode.Mob.IdleHandoffObserved+"; observedAttack="+mobTestNode.Mob.SawAttack+"; looping="+mobTestNode.Mob.Looping);}
        internal void StopMobTest(string reason){StopMobTest(reason,true);}
        /// <summary>
        /// Stopping happens once; the test mob is handed back to the world only when restore is
        /// set.
        /// </summary>
        void StopMobTest(string reason,bool restore){Node node=mobTestNode;if(mobTestStopped)return;mobTestStopped=true;mobTestNode=null;mobTestPending=false;if(node!=null){CancelMob(node);if(restore&&!node.Removed&&node.InGrid)world.Received(node,Time.unscaledTime);}MobTestNote("stopped: "+reason+"; guardedTransfers="+mobTestTransfers+". Normal ownership policy resumes; no forced reset.");}
        void TickMobTest(float now){if(mobTestStopped||peers.Count==0)return;if(peers.Count!=1){StopMobTest("requires exactly one online player");return;}
            ZNetPeer peer=ZNet.instance.GetPeer(peers[0].Uid);ZDO player=peer==null?null:ZDOMan.instance.GetZDO(peer.m_characterID);if(player==null||player.GetFloat(ZDOVars.s_health,1f)<=0f){if(mobTestNode!=null)StopMobTest("player unavailable or dead");return;}
            // Picks the nearest eligible hostile mob within 20 units (400 squared) whose owner is
            // the server or the player, rechecking once a second.
            if(mobTestNode==null){if(now<mobTestNext)return;mobTestNext=now+1f;float distance=400f;foreach(Node node in mobs.Values){if(node.Removed||node.Released||!node.InGrid||node.Group!=Groups.HostileMobs||!node.Mob.Actor||node.Mob.Actor.GetFaction()==Character.Faction.Players||!node.View||!node.View.IsValid()||!node.View.gameObject.activeInHierarchy||node.Data.GetFloat(ZDOVars.s_health,1f)<=0f||State(node)!=1||world.Grid.Owner(node.Cell)==0)continue;long field=node.Data.GetOwner();if(field!=server&&field!=peer.m_uid)continue;Vector3 p=node.Data.GetPosition(),character=player.GetPosition();if(!Finite(p)||!Finite(character))continue;float x=p.x-character.x,y=p.y-character.y,z=p.z-character.z,d=x*x+y*y+z*z;if(d>distance)continue;distance=d;mobTestNode=node;}
                if(mobTestNode==null)return;mobTestPlayer=peer.m_uid;mobTestStarted=now;mobTestNext=now;mobTestTarget=mobTestNode.Data.GetOwner();MobTestNote("selected one Hostile Mob; prefab="+mobTestNode.Data.GetPrefab()+"; position="+Coordinates(mobTestNode.Data.GetPosition())+"; player="+mobTestPlayer+". Alternates server/player only after completed handoffs; normal guards remain active. Stops after five minutes.");}
            Node test=mobTestNode;
            // The test stops if player or mob changes, the mob leaves the grid or state 1, or they
            // end up more than 64 units apart.
            if(peer.m_uid!=mobTestPlayer||test.Removed||test.Released||!test.InGrid||!test.View||!test.View.IsValid()||test.Group!=Groups.HostileMobs||!test.Mob.Actor||test.Mob.Actor.GetFaction()==Character.Faction.Players||test.Data.GetFloat(ZDOVars.s_health,1f)<=0f||State(test)!=1||!Near(test.Data.GetPosition(),player.GetPosition(),64f)){StopMobTest("mob/player unavailable, changed state or too far apart");return;}
            if(now<mobTestStarted||now-mobTestStarted>=300f){StopMobTest("time limit");return;}
            long owner=test.Data.GetOwner();if(owner!=server&&owner!=mobTestPlayer){StopMobTest("ownership changed to an unexpected peer");return;}
            // A pending request reached without a test commit is not counted; otherwise status is
            // logged every 2 s.
            if(mobTestPending){if(owner==mobTestTarget){mobTestPending=false;mobTestNext=now+options.MobTestInterval;MobTestNote("target reached outside a test commit; not counted as a guarded transfer.");return;}if(now>=mobTestReport){mobTestReport=now+2f;if(MobTestLog!=null)MobTestLog(DescribeMobTest());}return;}
            // Each request alternates between server and player and is pushed straight into the
            // mob due queue.
            if(now<mobTestNext)return;mobTestTarget=owner==server?mobTestPlayer:server;mobTestPending=true;mobTestRequests++;mobTestReport=now+2f;MobTestNote("request "+mobTestRequests+": "+owner+" -> "+mobTestTarget);
            test.Mob.Pending=true;pendingMobs.Add(test);if(!mobDue.Contains(test))mobDue.Add(test,now);}
        void MobTestCommitted(Node node,long previous,long target){if(!ReferenceEquals(node,mobTestNode)||!mobTestPending||target!=mobTestTarget)return;mobTestTransfers++;mobTestPending=false;mobTestNext=Time.unscaledTime+options.MobTestInterval;MobTestNote("completed "+mobTestTransfers+": "+previous+" -> "+target+"; next request after "+options.MobTestInterval+" seconds.");}
        internal bool ProtectRefills{get{return options.RefillHold>0f;}}
        internal ZDO PrepareRefill(ZNetView view){
            // Only refill nodes owned by the server are prepared; Read takes a fresh baseline.
            Node node;ZDO data=view&&view.IsValid()?view.GetZDO():null;if(data==null||!nodes.TryGetValue(data,out node)||node.Refill==null||data.GetOwner()!=server)return null;
            node.Refill.Read();return data;
        }
        /// <summary>
        /// A rise in fuel, queue, ammo or filled slots starts a hold for RefillHold seconds and
        /// cancels any pending move.
        /// </summary>
        internal void RefillChanged(ZDO data){Node node;if(options.RefillHold<=0f||data==null||!nodes.TryGetValue(data,out node)||node.Refill==null||!data.IsValid()||!node.Refill.Read())return;node.Refill.Until=Time.unscaledTime+options.RefillHold;grace.Remove(node);if(node.InGrid){world.Dismiss(node);Wait(node);}}
        internal IEnumerable<string> DescribeRuntime(){
            yield return "GRID runtime: ticks="+passes+"; connectedPeers="+ZNet.instance.GetPeers().Count+"; acceptedPlayers="+peers.Count+"; sceneInstances="+ZNetScene.instance.NrOfInstances()+"; registrations="+registrationCalls+"; validRegistrations="+validRegistrations+"; tracked="+nodes.Count+"; buckets="+world.BucketCount+"; cells="+world.Grid.CachedCells+"; attempts="+world.Attempts+"; assignCalls="+assignCalls+"; waitingCells="+waiting.Count+"; pendingGrace="+grace.Count+"; pendingMobs="+pendingMobs.Count+"; sharedMobs="+sharedMobs.Count;
            if(options.MobOwnershipTest)yield return DescribeMobTest();
            foreach(ZNetPeer peer in ZNet.instance.GetPeers()){
                ZDO character=peer.m_characterID.IsNone()?null:ZDOMan.instance.GetZDO(peer.m_characterID);
                bool accepted=peers.Exists(item=>item.Uid==peer.m_uid);
                Latency cached;
                int ping=latency.TryGetValue(peer.m_uid,out cached)?cached.Ping:0;
                yield return "GRID peer: uid="+peer.m_uid+"; ready="+peer.IsReady()+"; hasCharacterId="+!peer.m_characterID.IsNone()+"; characterFound="+(character!=null)+"; valid="+(character!=null&&character.IsValid())+"; characterOwner="+(character!=null?character.GetOwner():0L)+"; accepted="+accepted+"; reference="+Coordinates(peer.GetRefPos())+"; character="+(character!=null?Coordinates(character.GetPosition()):"missing")+"; cachedPingMs="+ping;
            }
            // Only the first four tracked nodes are described.
            int sample=0;foreach(Node node in nodes.Values)if(sample++<4)yield return "GRID node: prefab="+node.Data.GetPrefab()+"; group="+node.Group+"; owner="+node.Data.GetOwner()+"; field="+world.Grid.Owner(node.Cell)+"; candidate="+world.Grid.Candidate(node.Cell)+"; participants="+world.Grid.Participants(node.Cell)+"; inGrid="+node.InGrid+"; managed="+node.Managed+"; released="+node.Released+"; idle="+Catalog.Idle(node.Data)+"; position="+Coordinates(node.Data.GetPosition());
            foreach(string prefab in new[]{"Pickable_Stone","Pickable_Branch","RaspberryBush","BlueberryBush","wood_door","piece_chest_wood"})yield return catalog.DescribePrefab(prefab);
        }
        static string Coordinates(Vector3 value){return string.Format(CultureInfo.InvariantCulture,"({0:F1},{1:F1})",value.x,value.z);}static bool ShipIdle(ZDO data){return data.GetInt(ZDOVars.s_inUse,0)==0;}
        static bool CartIdle(ZDO data){return !data.GetBool(ZDOVars.s_attachJointHash,false)&&data.GetInt(ZDOVars.s_inUse,0)==0;}
        /// <summary>
        /// Ships are placed by their controls, rotated from the stored anchor; everything else by
        /// its own position.
        /// </summary>
        static Vector3 GridPosition(Node node){return node.Ship?node.Data.GetPosition()+node.Data.GetRotation()*node.ShipAnchor:node.Data.GetPosition();}
        bool FindShip(ZDO data,out Node node){
            node=null;
            if(shipCount==0||data==null||!nodes.TryGetValue(data,out node)||node.Group!=Groups.Ships||node.Removed||node.Released||!node.Ship||!node.View||!node.View.IsValid()||!ReferenceEquals(node.View.GetZDO(),data))return false;
            return true;
        }
        internal bool ManagesShip(ZDO data){Node node;return FindShip(data,out node);}
        /// <summary>
        /// A ship waiting in a server-owned shared cell and not managed is handed back to the world
        /// each time its timer fires.
        /// </summary>
        internal bool ShipTimer(ZDO data){Node node;if(!FindShip(data,out node))return false;HashSet<Node> set;if(!node.Managed&&node.InGrid&&world.Grid.Owner(node.Cell)==server&&world.Grid.Participants(node.Cell)>1&&waiting.TryGetValue(node.Cell,out set)&&set.Contains(node))world.Received(node,Time.unscaledTime);return true;}
        internal void ShipRotated(ZDO data){if(ManagesShip(data))PositionChanged(data);Node node;if(mobs.Count!=0&&mobs.TryGetValue(data,out node))MobPoseChanged(node);}
        ApplyResult ApplyShip(Node node,long target,long owner){
            if(!node.Ship||!ShipIdle(node.Data)||!node.View.gameObject.activeInHierarchy||!Available(target,node.Data.GetPosition())){Wait(node);return ApplyResult.Dropped;}
            // Moving to the server, or from a remote owner for a ship with a container, requires
            // the area to be ready.
            if(owner!=target){if(target==server||node.Container!=null&&owner!=server){if(!MobileAreaReady(node)){Wait(node);return ApplyResult.Dropped;}}}
            if(node.Container!=null)return ApplyContainer(node,target,owner);
            // Ships without a container are assigned directly after the target is sent the ZDO.
            if(owner!=target){if(node.Data.OwnerRevision==ushort.MaxValue){Wait(node);return ApplyResult.Dropped;}if(target!=server)ZDOMan.instance.ForceSendZDO(target,node.Data.m_uid);Assign(node,target);}node.Managed=true;node.ManagedOwner=target;return ApplyResult.Done;}
        ApplyResult ApplyCart(Node node,long target,long owner){
            PruneUseRequests(node);
            // Pending use requests block the cart until they expire or are denied.
            if(node.Cart==null||node.Container==null||!CartIdle(node.Data)||node.Cart.InUse()||node.NativeUseRequests!=null&&node.NativeUseRequests.Count!=0){Wait(node);return ApplyResult.Dropped;}
            if(owner!=target&&(target==server||owner!=server)){if(!MobileAreaReady(node)){Wait(node);return ApplyResult.Dropped;}}
            return ApplyContainer(node,target,owner);
        }
        internal void CartDenied(ZDO data,long requester){Node node;if(data==null||!nodes.TryGetValue(data,out node)||node.Group!=Groups.Carts||node.NativeUseRequests==null||!node.NativeUseRequests.Remove(requester))return;changed.Add(node);}
        /// <summary>
        /// Once the cart attaches, the requester who now owns it is dropped from the pending
        /// requests.
        /// </summary>
        void CartAttached(Node node,long owner){if(node.NativeUseRequests!=null&&node.Data.GetBool(ZDOVars.s_attachJointHash,false))node.NativeUseRequests.Remove(owner);}
        sealed class Node : AuthorityNode {
            internal readonly Controller Controller; internal readonly ZDO Data; internal readonly ZNetView View; internal readonly Groups PrefabGroups;
            internal Groups Group; internal MobState Mob; internal long GraceSource; internal ushort GraceRevision; internal long LastOwner;
            internal bool InGrid, Released, Pinned, Writing, ControlPinned, RiderSeen; internal long AcceptedRider;
            internal HashSet<long> ControlRequests; internal Dictionary<long,float> NativeUseRequests;
            internal byte ActorState; internal RefillState Refill; internal Container Container; internal Ship Ship; internal Vagon Cart; internal Vector3 ShipAnchor;
            /// <summary>
            /// Group starts from the prefab groups narrowed by the tamed flag, and StateChanged can
            /// change it later.
            /// </summary>
            internal Node(Controller owner,ZDO data,ZNetView view,Groups group,Cell cell){Controller=owner;Data=data;View=view;PrefabGroups=group;Group=TooManyLagsDedicatedAddon.Controller.CreatureGroup(data,group);Cell=cell;}
            internal override long CurrentOwner{get{return Data.GetOwner();}}
            internal override ApplyResult Apply(long target){return Controller.Apply(this,target);}
        }
        sealed class MobState {
            internal Humanoid Actor; internal MonsterAI Ai; internal MobAttackProfile Profile; internal long Source; internal ushort Revision;
            internal bool Pending, Armed, SawAttack, Looping, Combat, IdleHandoffObserved; internal float TriggerAt;
            internal Vector3 Position; internal Quaternion Rotation; internal bool TargetValid; internal int SelectionEpoch; internal long Target;
            /// <summary>
            /// ForecastDirty starts true so the first forecast always runs a full query.
            /// </summary>
            internal float[] Cooldowns; internal float IdleAt=float.PositiveInfinity; internal float CooldownClock=float.NegativeInfinity; internal bool ForecastDirty=true;
        }
        struct MobPlayer {
            internal long Uid; internal ZDO Data; internal Vector3 Position;
            internal MobPlayer(long uid,ZDO data,Vector3 position){Uid=uid;Data=data;Position=position;}
        }
        sealed class RefillState {
            readonly ZDO data; readonly bool fuel, queue, ammo; readonly int[] slots; readonly bool[] filled;
            float lastFuel; int lastQueue, lastAmmo;
            internal float Until;
            internal RefillState(ZDO data,ZNetView view){this.data=data;int count=0;
                foreach(MonoBehaviour behaviour in view.GetComponentsInChildren<MonoBehaviour>(true)){if(!behaviour||behaviour.GetComponentInParent<ZNetView>(true)!=view)continue;
                    if(behaviour is Smelter){fuel=true;queue=true;}
                    if(behaviour is Fireplace||behaviour is ShieldGenerator)fuel=true;
                    if(behaviour is Turret)ammo=true;
                    CookingStation station=behaviour as CookingStation;if(station){fuel=true;if(station.m_slots!=null)count=Math.Max(count,station.m_slots.Length);}}
                // Slot keys are "slot0", "slot1" and so on, hashed with GetStableHashCode.
                if(count!=0){slots=new int[count];filled=new bool[count];for(int i=0;i<count;i++)slots[i]=("slot"+i).GetStableHashCode();}
                Read();}
            /// <summary>
            /// Returns true when any tracked value rose since the previous Read; drops and
            /// unchanged values return false but still update the baseline.
            /// </summary>
            internal bool Read(){bool raised=false;
                if(fuel){float value=data.GetFloat(ZDOVars.s_fuel,0f);raised|=value>lastFuel;lastFuel=value;}
                if(queue){int value=data.GetInt(ZDOVars.s_queued,0);raised|=value>lastQueue;lastQueue=value;}
                if(ammo){int value=data.GetInt(ZDOVars.s_ammo,0);raised|=value>lastAmmo;lastAmmo=value;}
                if(slots!=null)for(int i=0;i<slots.Length;i++){bool full=!string.IsNullOrEmpty(data.GetString(slots[i],""));raised|=full&&!filled[i];filled[i]=full;}
                return raised;}
        }
        struct Latency { internal float Until; internal int Ping; }
    }
}
