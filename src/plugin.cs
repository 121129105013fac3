/*
 * Runs on a dedicated server to move ownership of networked objects onto the server while still
 * honouring the game's own request and reply RPCs. NativeInventoryHandoff keeps one request per
 * public container, asks the current owner peer to release it, and follows the owner and owner
 * revision until the server holds it. RequestRouter inspects routed RPC packets: it hands certain
 * replies to the Controller and re-targets eligible requests to the object's real owner, using a
 * forwarding flag so that re-sent packets pass straight through. NativeRefill wraps station refill
 * RPCs with Controller calls before and after. Plugin installs everything, rebuilds the Controller
 * for each world, and on any fault unpatches and disables itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsDedicatedAddon {
    /// <summary>
    /// Holds at most one request per ZDO id. Each request records the owner and owner revision seen
    /// when it was made, and counts as finished once the server owns the object at that revision
    /// plus one.
    /// </summary>
    internal sealed class NativeInventoryHandoff {
        /// <summary>
        /// An unanswered request stops awaiting once this many seconds have passed since it was
        /// sent.
        /// </summary>
        internal const float RequestTimeoutSeconds = 5f;
        /// <summary>
        /// Wait applied after a refusal, a failed send or a timeout; for a timeout it counts from
        /// the deadline, not from when the timeout was noticed.
        /// </summary>
        internal const float RetryDelaySeconds = 2f;
        /// <summary>
        /// Session id of the server; a value of zero makes Acquire refuse everything.
        /// </summary>
        readonly long server;
        sealed class Request {
            internal ZDO Data;
            internal ZNetView View;
            internal Container Container;
            internal long Source;
            internal ushort Revision;
            /// <summary>
            /// Revision plus one; for example a request made at owner revision 7 expects the server
            /// to hold the object at revision 8.
            /// </summary>
            internal ushort CommittedRevision;
            internal float Deadline;
            internal float RetryAt;
            /// <summary>
            /// Awaiting is true from Send until a refusal or a timeout; Granted is set by a
            /// positive reply and cleared by each new Send.
            /// </summary>
            internal bool Awaiting;
            internal bool Granted;
        }

        /// <summary>
        /// True only while Send is inside InvokeRPC, so callers can recognise that RPC through
        /// Sending; the finally block resets it even when the call throws.
        /// </summary>
        bool sending;
        internal bool Sending { get { return sending; } }
        /// <summary>
        /// Keyed by ZDOID, but every lookup also checks reference identity, so a different ZDO
        /// instance under the same id is never treated as the tracked one.
        /// </summary>
        readonly Dictionary<ZDOID, Request> requests =
            new Dictionary<ZDOID, Request>();

        internal NativeInventoryHandoff(long server) {
            this.server = server;
        }

        /// <summary>
        /// Plain int codes returned by Acquire.
        /// </summary>
        internal static class HandoffState { internal const int Refused = 0, Awaiting = 1, Acquired = 2; }
        /// <summary>
        /// Returns Acquired when the server may use the container now, Awaiting while a reply from
        /// the previous owner is awaited, and Refused when it must wait or refuse. Non-public
        /// containers and broken identities drop any tracked request.
        /// </summary>
        internal int Acquire(ZDO data, ZNetView view, Container container) {
            // Refusing here also drops any tracked request, so a container that stops being public
            // or loses its view link starts over from scratch later.
            if (server == 0L || !Identity(data, view, container) ||
                container.m_privacy !=
                Container.PrivacySetting.Public) {
                Forget(data);
                return HandoffState.Refused;
            }
            float now = Time.unscaledTime;
            Request request;
            // An existing entry is reused only if it refers to the same ZDO, view and container
            // instances and its ownership state is still one that Current accepts.
            if (requests.TryGetValue(data.m_uid, out request)) {
                if (!ReferenceEquals(request.Data, data) ||
                    !ReferenceEquals(request.View, view) ||
                    !ReferenceEquals(request.Container, container) ||
                    !Current(request)) {
                    // A stale entry is removed, and control falls through to build a fresh request
                    // from the current owner.
                    requests.Remove(data.m_uid);
                } else {
                    // Expire runs first, so a timed-out request has already dropped Awaiting
                    // before the checks below.
                    Expire(request, now);
                    // While ownership is partway through changing, the result is never Acquired:
                    // Awaiting if a reply is still pending, otherwise Refused.
                    if (Transitioning(request)) {
                        return request.Awaiting ? HandoffState.Awaiting : HandoffState.Refused;
                    }
                    // The server owns the object at the expected revision. A grant keeps the entry
                    // and returns Acquired. Without a grant, the container must not be in use; the
                    // entry is then removed and the server may proceed.
                    if (Committed(request)) {
                        if (request.Granted) return HandoffState.Acquired;
                        if (request.Awaiting) return HandoffState.Awaiting;
                        if (container.IsInUse()) return HandoffState.Refused;
                        requests.Remove(data.m_uid);
                        return HandoffState.Acquired;
                    }
                    // Not yet committed: keep waiting, refuse while a grant waits for ownership to
                    // move, and resend only once RetryAt has passed.
                    if (request.Awaiting) return HandoffState.Awaiting;
                    if (request.Granted) return HandoffState.Refused;
                    if (now < request.RetryAt) return HandoffState.Refused;
                    Send(request, now);
                    return request.Awaiting ? HandoffState.Awaiting : HandoffState.Refused;
                }
            }

            // With no usable entry, a server that already owns the object is granted access
            // without tracking anything.
            long owner = data.GetOwner();
            if (owner == server) return HandoffState.Acquired;
            // With no owner there is nobody to ask, and at revision ushort.MaxValue the expected
            // revision would wrap to 0.
            if (owner == 0L || data.OwnerRevision == ushort.MaxValue) return HandoffState.Refused;
            request = new Request {
                Data = data,
                View = view,
                Container = container,
                Source = owner,
                Revision = data.OwnerRevision,
                CommittedRevision = (ushort)(data.OwnerRevision + 1)
            };
            requests.Add(data.m_uid, request);
            // The entry is added before sending, so if Send throws, its RetryAt is kept for the
            // next call while the exception propagates out of Acquire.
            Send(request, now);
            return request.Awaiting ? HandoffState.Awaiting : HandoffState.Refused;
        }

        /// <summary>
        /// Asks the source peer through "RPC_RequestOpen" and sets a deadline; for example, a
        /// request sent at t=10 awaits until 15. If the invoke throws, the request stops awaiting,
        /// RetryAt becomes 12, and the exception is rethrown.
        /// </summary>
        void Send(Request request, float now) {
            request.Awaiting = true;
            request.Granted = false;
            request.Deadline = now + RequestTimeoutSeconds;
            sending = true;
            try {
                request.View.InvokeRPC(request.Source, "RPC_RequestOpen",
                    0L);
            } catch {
                request.Awaiting = false;
                request.RetryAt = now + RetryDelaySeconds;
                throw;
            } finally {
                sending = false;
            }
        }

        /// <summary>
        /// True while a reply is still awaited, unless a grant has already arrived and the server
        /// holds the committed revision.
        /// </summary>
        internal bool Pending(ZDO data) {
            Request request;
            if (!Find(data, out request)) return false;
            Expire(request, Time.unscaledTime);
            return request.Awaiting &&
                (!request.Granted || !Committed(request));
        }

        /// <summary>
        /// True once a tracked request sees the server owning the object at the expected revision.
        /// </summary>
        internal bool Received(ZDO data) {
            Request request;
            return Find(data, out request) && Committed(request);
        }

        internal bool Transitioning(ZDO data) {
            Request request;
            return Find(data, out request) && Transitioning(request);
        }

        /// <summary>
        /// Detects the two half-finished states. With Revision 7 and CommittedRevision 8, these are
        /// the source owning at revision 8 or the server owning at revision 7.
        /// </summary>
        bool Transitioning(Request request) {
            long owner = request.Data.GetOwner();
            return owner == request.Source &&
                request.Data.OwnerRevision == request.CommittedRevision ||
                owner == server &&
                request.Data.OwnerRevision == request.Revision;
        }

        /// <summary>
        /// Applies a reply from the source peer. It returns true only when a refusal ends an
        /// awaited request; grants, late replies, replies from other senders and replies for
        /// untracked containers all return false.
        /// </summary>
        internal bool Response(Container container, long sender,
            bool granted) {
            if (!container) return false;
            ZNetView view = ContainerView(container);
            if (!view || !view.IsValid()) return false;
            ZDO data = view.GetZDO();
            Request request;
            if (!Find(data, out request) ||
                !ReferenceEquals(request.Container, container) ||
                !ReferenceEquals(request.View, view) ||
                sender != request.Source) {
                return false;
            }
            Expire(request, Time.unscaledTime);
            // Only the first grant counts; later replies leave the request unchanged.
            if (request.Granted) return false;
            // A reply arriving after the timeout still records a grant, but only if ownership has
            // already committed.
            if (!request.Awaiting) {
                if (granted && Committed(request)) request.Granted = true;
                return false;
            }
            if (granted) {
                request.Granted = true;
            } else {
                // A refusal ends the wait and blocks a resend for RetryDelaySeconds.
                request.Awaiting = false;
                request.RetryAt = Time.unscaledTime + RetryDelaySeconds;
            }
            return !granted;
        }

        /// <summary>
        /// A same-id entry for another ZDO instance is left in place but not returned; an entry
        /// that is no longer Current is removed.
        /// </summary>
        bool Find(ZDO data, out Request request) {
            request = null;
            if (data == null || !requests.TryGetValue(data.m_uid,
                out request)) return false;
            if (!ReferenceEquals(request.Data, data)) {
                request = null;
                return false;
            }
            if (!Current(request)) {
                requests.Remove(data.m_uid);
                request = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A request stays valid only while its objects are linked and the container is public, and
        /// while ownership is in one of four states: untouched (source at Revision), committed
        /// (server at CommittedRevision), or either transitioning state. Any other owner or
        /// revision, such as a third peer taking it, invalidates the request.
        /// </summary>
        bool Current(Request request) {
            if (!Identity(request.Data, request.View, request.Container) ||
                request.Container.m_privacy !=
                Container.PrivacySetting.Public) {
                return false;
            }
            long owner = request.Data.GetOwner();
            if (owner == request.Source &&
                request.Data.OwnerRevision == request.Revision ||
                owner == server &&
                request.Data.OwnerRevision == request.CommittedRevision ||
                Transitioning(request)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The success condition: the server owns the object at exactly CommittedRevision.
        /// </summary>
        bool Committed(Request request) {
            return request.Data.GetOwner() == server &&
                request.Data.OwnerRevision == request.CommittedRevision;
        }

        /// <summary>
        /// Does nothing when not awaiting or when a grant has already committed. Otherwise, at the
        /// deadline it stops awaiting. For example, a deadline of 15 gives a RetryAt of 17 even if
        /// this runs at 16.
        /// </summary>
        void Expire(Request request, float now) {
            if (!request.Awaiting) return;
            if (request.Granted && Committed(request)) return;
            if (now >= request.Deadline) {
                request.Awaiting = false;
                request.RetryAt = request.Deadline + RetryDelaySeconds;
            }
        }

        /// <summary>
        /// Requires a valid ZDO with an id, a valid view whose ZDO is that same instance, and a
        /// container whose resolved view is that same view instance.
        /// </summary>
        static bool Identity(ZDO data, ZNetView view, Container container) {
            return data != null && data.IsValid() && !data.m_uid.IsNone() &&
                view && view.IsValid() && container &&
                ReferenceEquals(view.GetZDO(), data) &&
                ReferenceEquals(ContainerView(container), view);
        }

        /// <summary>
        /// A container with a root object override uses the ZNetView on that root object instead of
        /// its own.
        /// </summary>
        static ZNetView ContainerView(Container container) {
            return container.m_rootObjectOverride
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Removes the entry only when it belongs to this exact ZDO instance.
        /// </summary>
        internal void Forget(ZDO data) {
            Request request;
            if (data != null && requests.TryGetValue(data.m_uid, out request) &&
                ReferenceEquals(request.Data, data)) {
                requests.Remove(data.m_uid);
            }
        }

        internal void Clear() {
            requests.Clear();
        }
    }

    /// <summary>
    /// Handle returns false when it has forwarded the packet itself or decided it must go no
    /// further, and true in every other case.
    /// </summary>
    static class RequestRouter {
        /// <summary>
        /// Open-instance delegates bound to the non-public HandleRoutedRPC, for local delivery, and
        /// RouteRPC, for network routing; each takes the ZRoutedRpc as its first argument.
        /// </summary>
        static readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>
            local = AccessTools.MethodDelegate<
                Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(
                AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"));
        static readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>
            remote = AccessTools.MethodDelegate<
                Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(
                AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"));
        /// <summary>
        /// Each hash is compared against a packet's m_methodHash and is computed the same way the
        /// game hashes RPC names.
        /// </summary>
        static readonly int pickupItem =
            "RPC_RequestOwn".GetStableHashCode();
        static readonly int pickupFish =
            "RequestPickup".GetStableHashCode();
        static readonly int controlRequest =
            "RequestControl".GetStableHashCode();
        static readonly int controlReply =
            "RequestRespons".GetStableHashCode();
        static readonly int inventoryReply =
            "RPC_OpenResponse".GetStableHashCode();
        static readonly int cartDenied =
            "RPC_RequestDenied".GetStableHashCode();
        /// <summary>
        /// Set during Dispatch, so a packet that comes back into Handle is passed through
        /// untouched.
        /// </summary>
        static bool forwarding;

        internal static bool Handle(ZRoutedRpc rpc,
            ZRoutedRpc.RoutedRPCData packet) {
            // Broadcast packets (target 0) and packets without a target ZDO are never intercepted.
            Controller instance = Plugin.Current;
            // Nested sends are dispatched locally/remotely, not re-handled.
            if (forwarding || instance == null || packet == null ||
                packet.m_targetPeerID == 0L ||
                packet.m_targetZDO.IsNone()) return true;
            // Cart denials are reported to the Controller but still delivered as usual.
            if (packet.m_methodHash == cartDenied) {
                instance.CartDenied(
                    ZDOMan.instance.GetZDO(packet.m_targetZDO),
                    packet.m_targetPeerID);
                return true;
            }
            // The reply flag is read from a new package built from the parameter bytes, leaving
            // the packet's own package for normal delivery.
            if (packet.m_methodHash == controlReply) {
                ZDO reply = ZDOMan.instance.GetZDO(packet.m_targetZDO);
                if (instance.ExpectsControlReply(reply,
                    packet.m_targetPeerID)) {
                    instance.ControlReply(reply,
                        new ZPackage(packet.m_parameters.GetArray())
                        .ReadBool(), packet.m_targetPeerID);
                }
                return true;
            }
            // Inventory replies are only taken when addressed to this server session; the sender
            // id tells the handoff which peer answered.
            if (packet.m_methodHash == inventoryReply &&
                packet.m_targetPeerID == ZDOMan.GetSessionID()) {
                ZDO reply = ZDOMan.instance.GetZDO(packet.m_targetZDO);
                if (instance.ExpectsInventoryReply(reply)) {
                    instance.InventoryReply(reply, packet.m_senderPeerID,
                        new ZPackage(packet.m_parameters.GetArray())
                        .ReadBool());
                }
                return true;
            }
            // A cheap hash filter runs before the ZDO lookup and the Controller's own decision.
            if (!Catalog.PossibleRequest(packet.m_methodHash)) return true;
            ZDO data = ZDOMan.instance.GetZDO(packet.m_targetZDO);
            if (!instance.Request(data, packet.m_methodHash)) return true;
            // Pickup and control requests record which peer asked before the packet is forwarded.
            if (packet.m_methodHash == pickupItem ||
                packet.m_methodHash == pickupFish) {
                instance.PinPickup(data, packet.m_senderPeerID);
            }
            if (packet.m_methodHash == controlRequest) {
                instance.PinControl(data, packet.m_senderPeerID);
            }
            instance.SourceRequest(data, packet.m_senderPeerID);
            // A packet that already targets the owner, or whose owner the Controller reports
            // unavailable at that position, follows its normal path.
            long owner = data.GetOwner();
            if (owner == packet.m_targetPeerID ||
                !instance.Available(owner, data.GetPosition())) return true;
            if (instance.FinishedRequest(data, packet.m_methodHash)) {
                return false;
            }
            // A remote owner must first receive a snapshot of the object; if that fails, the
            // packet is dropped.
            if (owner != ZDOMan.GetSessionID() &&
                !NativeSnapshot.Send(data, owner)) return false;
            // The copy keeps the message id, sender, target ZDO and method, gains its own
            // parameter package, and is retargeted to the owner.
            ZRoutedRpc.RoutedRPCData copy = new ZRoutedRpc.RoutedRPCData {
                m_msgID = packet.m_msgID,
                m_senderPeerID = packet.m_senderPeerID,
                m_targetPeerID = owner,
                m_targetZDO = packet.m_targetZDO,
                m_methodHash = packet.m_methodHash,
                m_parameters = new ZPackage(
                    packet.m_parameters.GetArray())
            };
            // When the server itself owns the object, the copy is handled locally instead of being
            // routed.
            Dispatch(rpc, copy, owner == ZDOMan.GetSessionID());
            return false;
        }

        internal static void Dispatch(ZRoutedRpc rpc,
            ZRoutedRpc.RoutedRPCData packet, bool onServer) {
            // The previous value is restored rather than cleared, so a nested Dispatch does not
            // end forwarding for an outer one.
            bool was = forwarding;
            forwarding = true;
            try {
                if (onServer) local(rpc, packet);
                else remote(rpc, packet);
            } finally {
                forwarding = was;
            }
        }
    }

    [HarmonyPatch]
    internal static class NativeRefill {
        /// <summary>
        /// Fireplace falls through to the final branch and gets only RPC_AddFuel. A missing method
        /// throws, which aborts PatchAll in Awake and reaches Fault.
        /// </summary>
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets() {
            Type[] types = {
                typeof(Smelter), typeof(CookingStation),
                typeof(Fireplace), typeof(ShieldGenerator),
                typeof(Turret) };
            foreach (Type type in types) foreach (string name in
                type == typeof(Smelter) ? new[] { "RPC_AddOre",
                    "RPC_AddFuel" }
                : type == typeof(CookingStation) ? new[] { "RPC_AddItem",
                    "RPC_AddFuel" }
                : type == typeof(ShieldGenerator) ? new[] { "RPC_AddFuel" }
                : type == typeof(Turret) ? new[] { "RPC_AddAmmo" }
                : new[] { "RPC_AddFuel" }) {
                MethodInfo method = AccessTools.DeclaredMethod(type, name);
                if (method == null)
                    throw new NotSupportedException("Native refill method " +
                        "changed: " + type.Name + "." + name);
                yield return method;
            }
        }

        [HarmonyPrefix]
        static void Prefix(MonoBehaviour __instance, out ZDO __state) {
            __state = null;
            try {
                if (Plugin.Current == null ||
                    !Plugin.Current.ProtectRefills) return;
                ZNetView view =
                    __instance.GetComponent<ZNetView>();
                // When the component has no ZNetView of its own, parents are searched too,
                // including inactive ones.
                if (!view) view =
                    __instance.GetComponentInParent<ZNetView>(true);
                __state = Plugin.Current.PrepareRefill(view);
            } catch (Exception error) { Plugin.Fault(error); }
        }

        [HarmonyPostfix]
        static void Postfix(ZDO __state) {
            try {
                if (__state != null && Plugin.Current != null) {
                    Plugin.Current.RefillChanged(__state);
                }
            } catch (Exception error) { Plugin.Fault(error); }
        }
    }

    /// <summary>
    /// Needs the simulation plugin named by Dependency; the incompatibility attributes keep it from
    /// loading alongside the listed plugin ids.
    /// </summary>
    [BepInPlugin(Id, "TooManyLags - Server Side", Version)]
    [BepInDependency(Plugin.Dependency, BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("botanic.toomanylags.standalone")]
    [BepInIncompatibility("botanic.server.authority")]
    [BepInIncompatibility("botanic.toomanylags.fgnaddon")]
    [BepInIncompatibility("com.Fire.FiresGhettoNetworkMod")]
    public sealed class Plugin : BaseUnityPlugin {
        internal const string Id = "botanic.toomanylags.dedicatedaddon";
        internal const string Version = "0.13.2";
        internal const string Dependency = "MVP.Valheim_Serverside_Simulations";

        /// <summary>
        /// Current is the Controller for the present world and is null while inactive; a null
        /// Current tells every hook to do nothing.
        /// </summary>
        internal static Controller Current;
        internal static Plugin Instance;
        Settings options;
        ForkBridge fork;
        Harmony harmony;
        /// <summary>
        /// The ZDOMan that Current was built for; when it differs, EnsureWorld builds a new
        /// Controller.
        /// </summary>
        ZDOMan world;
        float nextCheck;
        /// <summary>
        /// Counts faults so that only the first three are logged in full.
        /// </summary>
        int faults;
        int statusReports;
        /// <summary>
        /// Survives Controller rebuilds, so a stopped mob test stays stopped when a new world or
        /// session controller is created.
        /// </summary>
        bool mobTestStoppedByCommand;

        /// <summary>
        /// A disabled setting turns the component off before any patching. After that, any failure
        /// in dependency lookup, validation or patching goes to Fault.
        /// </summary>
        void Awake() {
            Instance = this;
            options = new Settings(Config);
            if (!options.Enabled) { enabled = false; return; }
            try {
                PluginInfo dependency;
                if (!Chainloader.PluginInfos.TryGetValue(Dependency, out dependency))
                    throw new NotSupportedException(
                        "Dedicated Simulation is absent.");
                fork = new ForkBridge(dependency.Instance);
                NativeSnapshot.Validate();
                if ((options.Groups & Groups.HostileMobs) != 0) MobAttackAccess.Validate();
                harmony = new Harmony(Id);
                // The bridge gets the inverse of RespectFireOwnership and whether the ships group
                // is enabled.
                fork.Install(harmony, !options.RespectFireOwnership,
                    (options.Groups & Groups.Ships) != 0);
                harmony.PatchAll(typeof(Plugin).Assembly);
                try {
                // The console command acts only on a dedicated server; the report goes to the log,
                // with a short note back to the console.
                Terminal.ConsoleEvent status = args => {
                    if (!ZNet.instance || !ZNet.instance.IsServer() ||
                        !ZNet.instance.IsDedicated()) return;
                    ReportRuntimeStatus();
                    if (args != null && args.Context)
                        args.Context.AddString(
                            "GRID status written to the server BepInEx log.");
                };
                new Terminal.ConsoleCommand("tml_grid_status",
                    "Write server grid, peer, registration and prefab " +
                    "diagnostics to the server log.", status, false, false,
                    false, false);
                } catch (Exception error) {
                    Logger.LogWarning("Optional grid status command " +
                        "unavailable: " + error.Message);
                }
                // The stop command only sets the session flag and stops the current Controller's
                // test; EnsureWorld reapplies the flag to later controllers.
                if (options.MobOwnershipTest) {
                    Logger.LogWarning("Solo mob ownership test enabled. One " +
                        "nearby Hostile Mob will receive alternating guarded " +
                        "owner requests. Disable EnableMobOwnershipTest after " +
                        "testing.");
                    try {
                        Terminal.ConsoleEvent stop = args => {
                            if (!ZNet.instance || !ZNet.instance.IsServer() ||
                                !ZNet.instance.IsDedicated()) return;
                            mobTestStoppedByCommand = true;
                            if (Current != null) Current.StopMobTest(
                                "server command");
                            if (args != null && args.Context)
                                args.Context.AddString(
                                    "Solo mob test stopped for this server session.");
                        };
                        new Terminal.ConsoleCommand("tml_mob_test_stop",
                            "Stop the solo mob ownership test for this server session.",
                            stop, false, false, false, false);
                    } catch (Exception error) {
                        Logger.LogWarning("Optional test stop command " +
                            "unavailable: " + error.Message);
                    }
                }
                Logger.LogInfo("Diagnostic build: two bounded GRID status " +
                    "reports after character login; manual server command: " +
                    "tml_grid_status.");
                Logger.LogInfo("Server-only addon ready: character-heading grid; native " +
                    "quick interactions; idle tamed animals; native pickup priority; " +
                    "server-owned static buildings with optional grid sharing. " +
                    "Public chests, boats and idle carts use grid " +
                    "ownership with native inventory checks; pulling and pending " +
                    "remote hitch requests retain priority; Hostile Mobs use " +
                    "guarded grid transfers and forward-cone overlap selection; " +
                    "text and unsupported creatures retain native handling. " +
                    "Experimental build.");
            } catch (Exception error) { Fault(error); }
        }

        /// <summary>
        /// Any missing precondition, including harmony cleared by Fault, drops the Controller. Tick
        /// runs once per CheckInterval, while Service runs every frame, but only if Tick did not
        /// replace or clear Current, for example through Fault.
        /// </summary>
        void Update() {
            if (harmony == null || !ZNet.instance || !ZNet.instance.IsServer() ||
                !ZNet.instance.IsDedicated() || ZDOMan.instance == null ||
                !ZNetScene.instance) { Reset(); return; }
            if (!EnsureWorld()) return;
            float now = Time.unscaledTime;
            try {
                Controller active = Current;
                if (now >= nextCheck) {
                    nextCheck = now + options.CheckInterval;
                    active.Tick(now);
                }
                if (ReferenceEquals(active, Current)) active.Service(now);
            } catch (Exception error) { Fault(error); }
        }

        /// <summary>
        /// Reuses Current while the world object is unchanged. Otherwise it resets and builds a
        /// Controller from the settings and session id, passing fork.Reserved as a predicate only
        /// when fire ownership is respected, and requires the bridge to be active.
        /// </summary>
        internal static bool EnsureWorld() {
            Plugin plugin = Instance;
            if (plugin == null || plugin.harmony == null || !ZNet.instance ||
                !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated() ||
                ZDOMan.instance == null || !ZNetScene.instance) return false;
            if (Current != null && ReferenceEquals(plugin.world,
                ZDOMan.instance)) return true;
            Reset();
            if (!plugin.fork.Active) return false;
            plugin.world = ZDOMan.instance;
            Current = new Controller(plugin.options, ZDOMan.GetSessionID(),
                plugin.options.RespectFireOwnership ? (Func<int, bool>)
                plugin.fork.Reserved : null);
            if (plugin.options.MobOwnershipTest) Current.MobTestLog =
                message => plugin.Logger.LogInfo(message);
            if (plugin.mobTestStoppedByCommand) Current.StopMobTest(
                "server command");
            return true;
        }

        /// <summary>
        /// Clears harmony before unpatching, so Update and EnsureWorld treat the plugin as off even
        /// if UnpatchSelf fails.
        /// </summary>
        internal static void Fault(Exception error) {
            Plugin plugin = Instance;
            if (plugin == null) return;
            Harmony remove = plugin.harmony;
            plugin.harmony = null;
            plugin.enabled = false;
            Reset();
            ++plugin.faults;
            if (plugin.faults <= 3)
                plugin.Logger.LogWarning("Addon stopped; native simulation " +
                    "retained. " + error);
            try {
                if (remove != null) remove.UnpatchSelf();
            } catch (Exception cleanup) {
                plugin.Logger.LogWarning("Inactive addon hooks could not be " +
                    "removed: " + cleanup);
            }
        }

        internal static void Reset() {
            Current = null;
            if (Instance != null) Instance.world = null;
        }

        /// <summary>
        /// Cancels pending reports, restarts numbering, and schedules two reports by method name,
        /// at 10 and 40 seconds.
        /// </summary>
        internal static void ScheduleStatus() {
            Plugin plugin = Instance;
            if (plugin == null) return;
            try {
                plugin.CancelInvoke("ReportRuntimeStatus");
                plugin.statusReports = 0;
                plugin.Invoke("ReportRuntimeStatus", 10f);
                plugin.Invoke("ReportRuntimeStatus", 40f);
            } catch (Exception error) {
                plugin.Logger.LogWarning("Optional grid status schedule " +
                    "unavailable: " + error.Message);
            }
        }

        /// <summary>
        /// Writes one numbered line of readiness flags, then the Controller's own lines when one
        /// exists; errors are logged, not raised.
        /// </summary>
        void ReportRuntimeStatus() {
            try {
                Logger.LogInfo("GRID status " + ++statusReports +
                    ": enabled=" + enabled + "; hooks=" +
                    (harmony != null) + "; network=" +
                    (bool)ZNet.instance + "; server=" +
                    ((bool)ZNet.instance && ZNet.instance.IsServer()) +
                    "; dedicated=" + ((bool)ZNet.instance &&
                    ZNet.instance.IsDedicated()) + "; backend=" +
                    (fork != null && fork.Active) + "; world=" +
                    (ZDOMan.instance != null) + "; scene=" +
                    (bool)ZNetScene.instance + "; controller=" +
                    (Current != null));
                if (Current != null) {
                    foreach (string line in Current.DescribeRuntime()) {
                        Logger.LogInfo(line);
                    }
                }
            } catch (Exception error) {
                Logger.LogWarning("GRID diagnostic unavailable: " + error);
            }
        }

        /// <summary>
        /// Unpatches only when Fault has not already done so.
        /// </summary>
        void OnDestroy() {
            Reset();
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }
    }
}
