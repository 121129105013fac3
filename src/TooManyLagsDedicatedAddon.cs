/*
 * Hooks the game's networking, ownership and animation code with Harmony so that a controller
 * reached through Plugin.Current can watch object events and steer ownership decisions. Most hooks
 * are declared by attribute. The ship, fire and native-assignment hooks are transpilers that swap
 * one call for a local static wrapper, and they refuse to install unless the expected number of
 * call sites is found. The wrappers ask the controller first and fall back to the unchanged
 * behaviour when it is absent or throws, reporting the exception through Plugin.Fault. The two mob
 * profile classes read weapon data from a Humanoid to map attack animation triggers to abilities,
 * while NativeSnapshot pushes one object's data to one peer in the layout RPC_ZDOData reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsDedicatedAddon
{
    /// <summary>
    /// Layers onto the backend assembly's ship patches rather than onto the game: Timer becomes a
    /// prefix of the backend's Ship.UpdateOwner prefix, and RewriteReply transpiles the backend's
    /// RouteRPC prefix.
    /// </summary>
    internal static class ForkShipOwnership
    {
        internal static void Install(Harmony harmony, Assembly backend)
        {
            // Passing true makes GetType throw when the backend class is absent, so a missing type
            // stops installation instead of yielding null.
            Type core = backend.GetType("Valheim_Serverside.Features.Core", true);
            MethodInfo updateOwner = AccessTools.Method(core.GetNestedType("Ship_UpdateOwner_Patch"), "Prefix");
            MethodInfo rpc = AccessTools.Method(core.GetNestedType("ZRoutedRpc_RouteRPC_Patch"), "Prefix");
            // The exact signatures are required because Timer binds by position: the UpdateOwner
            // prefix must return bool and take one Ship by reference, and the RouteRPC prefix must
            // return void and take one RoutedRPCData. Any mismatch aborts before anything is
            // patched.
            if (updateOwner == null || updateOwner.ReturnType != typeof(bool) ||
                updateOwner.GetParameters().Length != 1 || updateOwner.GetParameters()[0].ParameterType != typeof(Ship).MakeByRefType() ||
                rpc == null || rpc.ReturnType != typeof(void) ||
                rpc.GetParameters().Length != 1 || rpc.GetParameters()[0].ParameterType != typeof(ZRoutedRpc.RoutedRPCData))
            {
                throw new NotSupportedException("Dedicated Simulation ship ownership contract changed.");
            }
            // A backend method that is not currently registered as a prefix on the game method
            // would never run, so patching it would have no effect.
            if (!Installed(AccessTools.Method(typeof(Ship), "UpdateOwner"), updateOwner) ||
                !Installed(AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"), rpc))
                throw new NotSupportedException("Dedicated Simulation ship ownership patches are not active.");
            // Runs before any patch, so a failure here also leaves nothing patched.
            ShipOwnership.Validate();
            // Dry run of the transpiler on the unpatched IL; it throws unless exactly one SetOwner
            // site exists, so a mismatch surfaces before harmony.Patch changes anything.
            RewriteReply(PatchProcessor.GetOriginalInstructions(rpc));
            // Timer is attached to the backend prefix itself, so __0 binds to that prefix's first
            // argument and __result to its bool return value.
            harmony.Patch(updateOwner, prefix: new HarmonyMethod(typeof(ForkShipOwnership), "Timer"));
            harmony.Patch(rpc, transpiler: new HarmonyMethod(typeof(ForkShipOwnership), nameof(RewriteReply)));
        }
        /// <summary>
        /// Looks only at prefixes. It returns false when Harmony has no patch info for the method
        /// at all.
        /// </summary>
        private static bool Installed(MethodInfo original, MethodInfo method)
        {
            Patches info = Harmony.GetPatchInfo(original);
            if (info != null)
                foreach (var patch in info.Prefixes)
                    if (patch.PatchMethod == method)
                        return true;
            return false;
        }

        /// <summary>
        /// Setting __result to false and returning false skips the backend prefix body and hands
        /// false back as its result, which Harmony then treats as a request to skip
        /// Ship.UpdateOwner.
        /// </summary>
        private static bool Timer(ref Ship __0, ref bool __result)
        {
            // The negation uses Unity's overloaded bool, so a destroyed ship also falls through to
            // the backend prefix.
            if (Plugin.Current == null || !__0) return true;
            // Any exception is reported and the method returns true, so a controller fault falls
            // back to running the backend prefix.
            try {
                var view = __0.GetComponent<ZNetView>();
                // The backend logic is bypassed only when the controller's ShipTimer accepts this
                // ship's ZDO; a missing or invalid view lets it run.
                if (!view || !view.IsValid() || !Plugin.Current.ShipTimer(view.GetZDO())) return true;
                __result = false;
                return false;
            } catch (Exception e) { Plugin.Fault(e); return true; }
        }

        /// <summary>
        /// Serves both as the dry run from Install and as the Harmony transpiler.
        /// ZDO.SetOwner(long) is an instance call, so the stack already holds the ZDO and the owner
        /// in the order ReplyOwner's static parameters expect. Only the opcode and operand change,
        /// and call replaces callvirt because the new target is static.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewriteReply(IEnumerable<CodeInstruction> source)
        {
            var instructions = new List<CodeInstruction>(source);
            // Exactly one site must match. Zero or several means the backend's helm reply has a
            // different shape, and installation is refused.
            int found = 0;
            // The long overload is selected explicitly so that only that overload's call sites
            // match.
            MethodInfo setOwner = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner), new[] { typeof(long) });
            foreach (var instruction in instructions)
                if (instruction.Calls(setOwner))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ForkShipOwnership),
                        nameof(ReplyOwner));
                    found++;
                }
            if (found != 1)
                throw new NotSupportedException("Dedicated Simulation helm response assignment changed.");
            return instructions;
        }

        /// <summary>
        /// Drops the ownership assignment when the controller manages this ship, which leaves the
        /// current owner in place. Otherwise, or when the check throws, it performs the original
        /// SetOwner.
        /// </summary>
        private static void ReplyOwner(ZDO data, long target)
        {
            try { if (Plugin.Current != null && Plugin.Current.ManagesShip(data)) return; }
            catch (Exception e) { Plugin.Fault(e); }
            data.SetOwner(target);
        }
    }

    /// <summary>
    /// Replaces the backend's fire predicate call inside a takeover method with Filter, which can
    /// only narrow the native answer.
    /// </summary>
    internal static class ForkFireOwnership
    {
        private delegate bool SourcePredicate(int prefab, out bool fire);
        /// <summary>
        /// Set by Validate; Rewrite uses its Method to find the call site and Filter calls it for
        /// the native answer.
        /// </summary>
        private static SourcePredicate native;

        /// <summary>
        /// Must run before the transpiler, since Rewrite needs native to know which call to find.
        /// It also dry-runs the rewrite on the takeover's original IL, so a mismatch throws here
        /// before anything is patched.
        /// </summary>
        internal static void Validate(MethodInfo takeover, MethodInfo source)
        {
            // A null instance binds a static method, and the true argument selects a virtual call.
            native = AccessTools.MethodDelegate<SourcePredicate>(source, null, true);
            Rewrite(PatchProcessor.GetOriginalInstructions(takeover));
        }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            var instructions = new List<CodeInstruction>(source);
            int found = 0;
            // Guards transpiler use before Validate has bound the predicate.
            if (native == null)
                throw new NotSupportedException("Dedicated Simulation fire predicate unavailable.");
            MethodInfo filter = AccessTools.Method(typeof(ForkFireOwnership),
                nameof(Filter));
            // Matches against the MethodInfo the delegate was bound to, which is the source
            // method.
            foreach (var instruction in instructions)
                if (instruction.Calls(native.Method))
                {
                    // Filter has the same static signature as the source predicate, so the int
                    // argument and the out slot already on the stack line up unchanged.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = filter;
                    found++;
                }
            if (found != 1)
                throw new NotSupportedException("Dedicated Simulation fire takeover predicate changed.");
            return instructions;
        }

        /// <summary>
        /// A prefab the source accepted with fire false is rejected when GridManagesFire claims it.
        /// For example, native true with fire false and GridManagesFire true returns false, while
        /// native true with fire true passes through unchanged. With no controller, or when the
        /// check throws, the native answer is returned.
        /// </summary>
        private static bool Filter(int prefab, out bool fire)
        {
            // fire keeps whatever the native predicate wrote, so callers see the same out value in
            // every case.
            bool original = native(prefab, out fire);
            if (!original || fire || Plugin.Current == null) return original;
            try { return !Plugin.Current.GridManagesFire(prefab); }
            catch (Exception e) { Plugin.Fault(e); return original; }
        }
    }

    /// <summary>
    /// Transpiler for a method with two ZDO.SetOwner(long) sites; both are routed through Assign so
    /// the controller can choose the destination.
    /// </summary>
    internal static class ForkAssignment
    {
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            var instructions = new List<CodeInstruction>(source);
            MethodInfo setOwner = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
            MethodInfo assign = AccessTools.Method(typeof(ForkAssignment), "Assign");
            int found = 0;
            foreach (var instruction in instructions)
                if (instruction.Calls(setOwner))
                { instruction.opcode = OpCodes.Call; instruction.operand = assign; found++; }
            // Any count other than two throws, so the method stays unpatched rather than partly
            // rewritten.
            if (found != 2)
                throw new NotSupportedException("Dedicated Simulation native assignment sites changed; no addon assignment patch installed.");
            return instructions;
        }
        /// <summary>
        /// Lets the controller replace the destination owner. When no controller exists,
        /// EnsureWorld is tried first. If NativeDestination throws, destination keeps its incoming
        /// value because the assignment never completes, and the original owner is set.
        /// </summary>
        internal static void Assign(ZDO data, long destination)
        {
            try {
                if (Plugin.Current == null) Plugin.EnsureWorld();
                if (Plugin.Current != null) destination = Plugin.Current.NativeDestination(data, destination);
            } catch (Exception e) { Plugin.Fault(e); }
            data.SetOwner(destination);
        }
    }

    /// <summary>
    /// Describes a Humanoid's weapons as abilities with cooldown, reach and aim cone, and maps
    /// attack animation triggers to ability indexes. Unknown marks that at least one weapon or
    /// attack could not be described.
    /// </summary>
    internal sealed class MobForecastProfile
    {
        internal sealed class Ability
        {
            /// <summary>
            /// Taken from m_aiAttackInterval, clamped to zero or more.
            /// </summary>
            internal float Cooldown;
            /// <summary>
            /// Attack range clamped to zero or more, plus a 0.5 margin.
            /// </summary>
            internal float Range;
            /// <summary>
            /// Cosine of the widened maximum angle between facing and target direction; 180 degrees
            /// gives -1, so every direction passes.
            /// </summary>
            internal float Cosine;
            internal bool Enemy;
            /// <summary>
            /// When set, Contains accepts targets at or beyond the angle instead of within it.
            /// </summary>
            internal bool Inverted;
        }
        internal bool Unknown;
        internal readonly List<Ability> Abilities = new List<Ability>();
        /// <summary>
        /// Maps each trigger name to its ability index, or to -1 when different abilities share
        /// that trigger, so the trigger cannot identify one ability.
        /// </summary>
        internal readonly Dictionary<string, int> Triggers =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Deduplicates shared item data, so a weapon listed in several sources yields one ability.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData.SharedData> seen =
            new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// The largest Range plus another 0.5.
        /// </summary>
        internal float MaximumRange;

        /// <summary>
        /// Reads the same item sources as MobAttackProfile, but Items keeps only weapons.
        /// </summary>
        internal MobForecastProfile(Humanoid actor)
        {
            Items(actor.m_defaultItems);
            Items(actor.m_randomWeapon);
            if (actor.m_randomSets != null)
                foreach (var set in actor.m_randomSets)
                    if (set != null) Items(set.m_items);
            // The unarmed weapon is an ItemDrop, so its GameObject is wrapped in an array to reuse
            // Items.
            if (actor.m_unarmedWeapon)
                Items(new[] { actor.m_unarmedWeapon.gameObject });
        }
        private void Items(GameObject[] items)
        {
            if (items == null) return;
            foreach (var prefab in items)
            {
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!item || item.m_itemData == null || item.m_itemData.m_shared == null ||
                    !item.m_itemData.IsWeapon()) continue;
                var shared = item.m_itemData.m_shared;
                // A duplicate makes seen.Add return false, and the weapon is skipped without
                // touching Unknown.
                if (shared == null || !seen.Add(shared)) continue;
                // Caps the list at 128 abilities; once the cap is reached, every further weapon
                // sets Unknown. Non-finite values, or a range over 256, also set Unknown instead
                // of storing unusable numbers.
                if (Abilities.Count >= 128 || !Valid(shared.m_aiAttackInterval) ||
                    !Valid(shared.m_aiAttackRange) || !Valid(shared.m_aiAttackRangeMin) ||
                    !Valid(shared.m_aiAttackMaxAngle) || shared.m_aiAttackRange > 256f)
                { Unknown = true; continue; }
                int index = Abilities.Count;
                // Enemy-targeted weapons widen their maximum angle by 5 degrees, or narrow it by 5
                // when inverted, clamped to 0 through 180. For example, 30 gives 35 degrees and a
                // cosine near 0.819, while inverted it gives 25 degrees and near 0.906. Other
                // target types get 180 degrees.
                bool enemy = shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy;
                double angle = enemy ? Math.Max(0.0,
                    Math.Min(180.0, shared.m_aiAttackMaxAngle + (shared.m_aiInvertAngleCheck ? -5f : 5f)))
                    : 180.0;
                // For example, an attack range of 2 becomes 2.5; a negative range becomes 0.5.
                Abilities.Add(new Ability {
                    Cooldown = Math.Max(0f, shared.m_aiAttackInterval),
                    Range = Math.Max(0f, shared.m_aiAttackRange) + 0.5f,
                    Cosine = (float)Math.Cos(angle * Math.PI / 180.0),
                    Enemy = enemy, Inverted = enemy && shared.m_aiInvertAngleCheck
                });
                // For example, a Range of 2.5 gives a MaximumRange of at least 3.
                MaximumRange = Math.Max(MaximumRange, Abilities[index].Range +
                                        0.5f);
                // The primary and secondary attacks register their triggers under the same ability
                // index.
                Add(shared.m_attack, index); Add(shared.m_secondaryAttack, index);
            }
        }
        private static bool Valid(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// A chain of n levels, or n random animations when n is at least 2, produces triggers
        /// numbered 0 to n-1. For example, swing with 3 chain levels yields swing0, swing1 and
        /// swing2; otherwise the plain name is used. Counts over 64 set Unknown.
        /// </summary>
        private void Add(Attack attack, int index)
        {
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return;
            int count = attack.m_attackChainLevels > 1 ? attack.m_attackChainLevels :
                attack.m_attackRandomAnimations >= 2 ? attack.m_attackRandomAnimations : 0;
            if (count > 64) { Unknown = true; return; }
            if (count == 0) { Add(attack.m_attackAnimation, index); return; }
            for (int i = 0; i < count; i++)
                Add(attack.m_attackAnimation + i, index);
        }
        private void Add(string trigger, int index)
        {
            int old;
            // The first registration stores the index and a repeat with the same index keeps it. A
            // different index stores -1, which then stays because no ability has index -1.
            Triggers[trigger] = Triggers.TryGetValue(trigger, out old) && old != index ? -1 : index;
        }
        /// <summary>
        /// Tests a sphere of radius Range plus radius, then a cone on the horizontal XZ plane. When
        /// the target is straight above or below, or forward has no horizontal part, the cosine is
        /// taken as 1, treating the target as straight ahead.
        /// </summary>
        internal static bool Contains(Ability ability, Vector3 origin, Vector3 forward,
            Vector3 target, float radius)
        {
            float dx = target.x - origin.x, dy = target.y - origin.y, dz = target.z - origin.z;
            float near = ability.Range + radius;
            // Compares squared distances to avoid a square root. For example, Range 2.5 and radius
            // 0.5 give near 3, so a target 3.1 away fails because 9.61 exceeds 9.
            if (dx * dx + dy * dy + dz * dz > near * near) return false;
            float horizontal = dx * dx + dz * dz;
            float directionLength = forward.x * forward.x + forward.z * forward.z;
            float angle = horizontal <= 1e-6f || directionLength <= 1e-6f ? 1f :
                (dx * forward.x + dz * forward.z) / (float)Math.Sqrt(horizontal * directionLength);
            // The 1e-6 tolerance works in each direction, so a target exactly on the cone edge
            // passes in both modes.
            return ability.Inverted ? angle <= ability.Cosine + 1e-6f :
                angle + 1e-6f >= ability.Cosine;
        }
    }

    /// <summary>
    /// Maps each attack trigger to whether any attack using it loops. Unlike the forecast profile,
    /// it reads every item rather than only weapons and can build that forecast on request.
    /// </summary>
    internal sealed class MobAttackProfile
    {
        internal readonly MobForecastProfile Forecast;
        internal readonly Dictionary<string, bool> Triggers =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        internal MobAttackProfile(Humanoid actor, bool forecast = true)
        {
            // A null actor leaves Triggers empty and Forecast null.
            if (!actor) return;
            Items(actor.m_defaultItems); Items(actor.m_randomWeapon);
            if (actor.m_randomSets != null)
                foreach (var set in actor.m_randomSets)
                    if (set != null) Items(set.m_items);
            // The unarmed weapon's attacks are read directly from its item data, without the
            // weapon check.
            if (actor.m_unarmedWeapon && actor.m_unarmedWeapon.m_itemData != null &&
                actor.m_unarmedWeapon.m_itemData.m_shared != null)
            { Add(actor.m_unarmedWeapon.m_itemData.m_shared.m_attack);
              Add(actor.m_unarmedWeapon.m_itemData.m_shared.m_secondaryAttack); }
            if (forecast) Forecast = new MobForecastProfile(actor);
        }
        private void Items(GameObject[] items)
        {
            if (items == null) return;
            foreach (var prefab in items)
            {
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!item || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
                Add(item.m_itemData.m_shared.m_attack);
                Add(item.m_itemData.m_shared.m_secondaryAttack);
            }
        }
        private void Add(Attack attack)
        {
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return;
            int count = attack.m_attackChainLevels > 1 ? attack.m_attackChainLevels :
                attack.m_attackRandomAnimations >= 2 ? attack.m_attackRandomAnimations : 0;
            // Counts over 64 are skipped silently; this class keeps no Unknown flag.
            if (count > 64) return;
            if (count == 0) AddTrigger(attack.m_attackAnimation, attack.m_loopingAttack);
            else for (int i = 0; i < count; i++)
                AddTrigger(attack.m_attackAnimation + i, attack.m_loopingAttack);
        }
        private void AddTrigger(string name, bool looping)
        {
            bool old;
            // ORs across all attacks, so once any attack marks a trigger as looping it stays true.
            Triggers[name] = looping || (Triggers.TryGetValue(name, out old) && old);
        }
    }

    /// <summary>
    /// Reads Humanoid.m_currentAttack through a getter emitted once when the type is initialized.
    /// </summary>
    internal static class MobAttackAccess
    {
        /// <summary>
        /// An exception from Bind surfaces as a type initializer failure on first use of this
        /// class, for example when Validate is called.
        /// </summary>
        private static readonly Func<Humanoid, Attack> current = Bind();
        private static Func<Humanoid, Attack> Bind()
        {
            var field = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
            // The field must be an instance field of type Attack, because the emitted IL loads it
            // with ldfld from the first argument.
            if (field == null || field.FieldType != typeof(Attack) || field.IsStatic)
                throw new NotSupportedException("Native mob Attack state changed.");
            // Attaching the method to this type with skipVisibility true allows it to read the
            // non-public field.
            var method = new DynamicMethod("TML_CurrentMobAttack", typeof(Attack), new[] { typeof(Humanoid) },
                                           typeof(MobAttackAccess), true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, field); il.Emit(OpCodes.Ret);
            return (Func<Humanoid, Attack>)method.CreateDelegate(typeof(Func<Humanoid, Attack>));
        }
        internal static void Validate()
        {
            if (current == null) throw new NotSupportedException("Native mob Attack reader unavailable.");
        }
        internal static Attack Current(Humanoid actor) { return current(actor); }
    }
    /// <summary>
    /// Forwards each trigger RPC, with sender __0 and trigger name __1, to the controller for the
    /// animated object's ZDO, only while the controller has mob nodes.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    internal static class MobAnimationTrigger
    {
        [HarmonyPrefix]
        private static void Prefix(ZSyncAnimation __instance, long __0, string __1)
        {
            try {
                var controller = Plugin.Current;
                if (controller == null || !controller.HasMobNodes) return;
                var view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid()) controller.MobTrigger(view.GetZDO(), __0, __1);
            } catch (Exception e) { Plugin.Fault(e); }
        }
    }

    /// <summary>
    /// Records which peer sent the RPC_ZDOData call being processed, so that SourceObject can
    /// attribute each deserialized ZDO to that peer.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    internal static class SourceReceive
    {
        /// <summary>
        /// Thread-static, so a receive on one thread never reports the sender of another.
        /// </summary>
        [ThreadStatic] internal static long Peer;

        [HarmonyPrefix]
        private static void Prefix(ZRpc __0, out long __state)
        {
            // The previous value is saved in __state and restored by the finalizer, so nested or
            // failing calls never leak attribution. The peer lookup is skipped when no transfers
            // are pending, leaving Peer at 0.
            __state = Peer; Peer = 0;
            var controller = Plugin.Current;
            if (controller == null || controller.PendingTransfers == 0) return;
            // Matches by ZRpc reference identity; when no peer matches, Peer stays 0.
            foreach (var peer in ZNet.instance.GetPeers())
                if (object.ReferenceEquals(peer.m_rpc, __0)) { Peer = peer.m_uid; break; }
        }
        /// <summary>
        /// Finalizers run whether or not the original throws, so the restore always happens.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(long __state) { Peer = __state; }
    }
    /// <summary>
    /// The prefix captures forecast state before Deserialize overwrites the ZDO; the postfix
    /// reports the new data with the sending peer and the captured state.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class SourceObject
    {
        [HarmonyPrefix]
        private static void Prefix(ZDO __instance, out ForecastReceiveState __state)
        {
            // Stays default when there is no controller or the capture throws.
            __state = default(ForecastReceiveState);
            try { if (Plugin.Current != null) __state = Plugin.Current.CaptureForecastReceive(__instance); }
            catch (Exception e) { Plugin.Fault(e); }
        }
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, ForecastReceiveState __state)
        {
            try {
                if (Plugin.Current != null) {
                    // Peer is 0 outside RPC_ZDOData or when no transfers were pending.
                    Plugin.Current.DataReceived(__instance, SourceReceive.Peer);
                    Plugin.Current.ForecastReceived(__instance, __state);
                }
            } catch (Exception e) { Plugin.Fault(e); }
        }
    }
    internal static class NativeSnapshot
    {
        /// <summary>
        /// Send writes packages that RPC_ZDOData must read, so the sequence of ZPackage Read calls
        /// in its original IL must match the write order exactly. The pickup field is checked here
        /// as well.
        /// </summary>
        internal static void Validate()
        {
            var reads = new List<string>();
            foreach (var instruction in PatchProcessor.GetOriginalInstructions(
                AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData")))
            {
                var method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(ZPackage) &&
                    method.Name.StartsWith("Read", StringComparison.Ordinal)) reads.Add(method.Name);
            }
            // Matches Send's writes: the int 0, the id, the owner and data revisions, the owner,
            // the position, the body, then ZDOID.None.
            if (string.Join(",", reads.ToArray()) != "ReadInt,ReadZDOID,ReadZDOID,ReadUShort,ReadUInt,ReadLong,ReadVector3,ReadPackage")
                throw new NotSupportedException("Native ZDO receive envelope changed; targeted routing was not installed.");
            var picked = AccessTools.Field(typeof(PickableItem), "m_picked");
            if (picked == null || picked.FieldType != typeof(bool))
                throw new NotSupportedException("Native pickup completion contract changed.");
        }
        /// <summary>
        /// Pushes the ZDO to its owner. The revisions are captured before serializing and compared
        /// afterwards, so the header matches the body. It returns true only when, after the invoke,
        /// the connection holds and the owner and both revisions are unchanged.
        /// </summary>
        internal static bool Send(ZDO data, long owner)
        {
            var peer = ZNet.instance.GetPeer(owner);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected()) return false;
            // The header uses these captured values rather than rereading them, so it cannot
            // disagree with the body checked below.
            ushort revision = data.OwnerRevision; uint dataRevision = data.DataRevision;
            ZPackage body = new ZPackage(); data.Serialize(body);
            if (!data.IsValid() || data.GetOwner() != owner || data.OwnerRevision != revision ||
                data.DataRevision != dataRevision) return false;
            ZPackage package = new ZPackage();
            package.Write(0); package.Write(data.m_uid); package.Write(revision); package.Write(dataRevision);
            package.Write(owner); package.Write(data.GetPosition()); package.Write(body);
            package.Write(ZDOID.None);
            peer.m_rpc.Invoke("ZDOData", new object[] { package });
            return peer.m_rpc.IsConnected() && data.IsValid() &&
                data.GetOwner() == owner && data.OwnerRevision == revision && data.DataRevision == dataRevision;
        }

        /// <summary>
        /// Builds the same package for any recipient, taking the owner from the ZDO itself. Its
        /// result reflects only whether the connection is still up after the invoke.
        /// </summary>
        internal static bool SendOwnerChange(ZDO data, long recipient)
        {
            var peer = ZNet.instance.GetPeer(recipient);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected()) return false;
            long owner = data.GetOwner(); ushort revision = data.OwnerRevision; uint dataRevision = data.DataRevision;
            ZPackage body = new ZPackage(); data.Serialize(body);
            if (!data.IsValid() || data.GetOwner() != owner || data.OwnerRevision != revision ||
                data.DataRevision != dataRevision) return false;
            ZPackage package = new ZPackage();
            package.Write(0); package.Write(data.m_uid); package.Write(revision); package.Write(dataRevision);
            package.Write(owner); package.Write(data.GetPosition()); package.Write(body);
            package.Write(ZDOID.None);
            peer.m_rpc.Invoke("ZDOData", new object[] { package });
            return peer.m_rpc.IsConnected();
        }
    }
    /// <summary>
    /// Schedules a status update after the character ID RPC has run.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
    internal static class CharacterArrived
    { [HarmonyPostfix] private static void Postfix() { Plugin.ScheduleStatus(); } }
    /// <summary>
    /// When no controller exists, EnsureWorld is tried, and Add runs only if it returns true.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
    internal static class Added
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __0, ZNetView __1)
        {
            try { if (Plugin.Current != null || Plugin.EnsureWorld()) Plugin.Current.Add(__0, __1); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }
    /// <summary>
    /// Runs before ResetZDO, so GetZDO is read before the original runs.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
    internal static class Unloaded
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetView __instance)
        {
            try { if (Plugin.Current != null) Plugin.Current.Remove(__instance.GetZDO()); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }
    /// <summary>
    /// Runs as a prefix, so the controller removes the ZDO before the view's own destroy logic.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    internal static class Destroyed
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetView __instance)
        {
            try { if (Plugin.Current != null) Plugin.Current.Remove(__instance.GetZDO()); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }
    /// <summary>
    /// Resets plugin state before ZNet shuts down.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class Shutdown
    { [HarmonyPrefix] private static void Prefix() { Plugin.Reset(); } }

    /// <summary>
    /// Reports the new owner to the controller after each internal owner change.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal))]
    internal static class OwnershipChanged
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, long __0)
        {
            try { if (Plugin.Current != null) Plugin.Current.OwnerAssigned(__instance, __0); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }

    /// <summary>
    /// Reports every position change, and additionally a forecast target change when the position
    /// actually moved.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.InternalSetPosition))]
    internal static class ObjectMoved
    {
        [HarmonyPrefix]
        private static void Prefix(ZDO __instance, out Vector3? __state)
        {
            // The old position is captured only while a forecast is waiting; otherwise the state
            // stays null and the postfix skips the comparison.
            __state = Plugin.Current == null || !Plugin.Current.HasWaitingForecast ? default(Vector3?) : __instance.GetPosition();
        }
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, Vector3? __state)
        {
            try {
                if (Plugin.Current == null) return;
                Plugin.Current.PositionChanged(__instance);
                if (__state.HasValue && !__state.Value.Equals(__instance.GetPosition()))
                    Plugin.Current.ForecastTargetChanged(__instance, __state, false);
            } catch (Exception error) { Plugin.Fault(error); }
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(bool) })]
    internal static class AnimalFlagChanged
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, int __0)
        {
            // Only these bool keys are relevant; other keys return before the controller is
            // touched.
            if (__0 != ZDOVars.s_tamed && __0 != ZDOVars.s_alert &&
                __0 != ZDOVars.s_haveTargetHash && __0 != ZDOVars.s_piece &&
                __0 != ZDOVars.s_attachJointHash) return;
            try { if (Plugin.Current != null) Plugin.Current.StateChanged(__instance); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(long) })]
    internal static class AnimalUserChanged
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, int __0)
        {
            // Only the user key of the long overload triggers a state update.
            if (__0 != ZDOVars.s_user) return;
            try { if (Plugin.Current != null) Plugin.Current.StateChanged(__instance); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(string) })]
    internal static class AnimalFollowChanged
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance, int __0)
        {
            // Only the follow and attach-joint keys of the string overload trigger a state update.
            if (__0 != ZDOVars.s_follow && __0 != ZDOVars.s_attachJointHash) return;
            try { if (Plugin.Current != null) Plugin.Current.StateChanged(__instance); }
            catch (Exception error) { Plugin.Fault(error); }
        }
    }
    /// <summary>
    /// Pins the hooked fish's object for pickup with owner 0 before the native hook runs.
    /// </summary>
    [HarmonyPatch(typeof(Fish), nameof(Fish.OnHooked))]
    internal static class FishHooked
    {
        [HarmonyPrefix]
        private static void Prefix(Fish __instance)
        {
            try {
                var view = __instance.GetComponent<ZNetView>();
                if (Plugin.Current != null && view && view.IsValid())
                    Plugin.Current.PinPickup(view.GetZDO(), 0L);
            } catch (Exception e) { Plugin.Fault(e); }
        }
    }
    /// <summary>
    /// RequestRouter.Handle's result decides whether the original RouteRPC runs. A thrown exception
    /// returns false, so the original is skipped.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
    internal static class Routed
    {
        [HarmonyPrefix]
        private static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0)
        {
            try { return RequestRouter.Handle(__instance, __0); }
            catch (Exception error) { Plugin.Fault(error); return false; }
        }
    }
    /// <summary>
    /// Applies the same routing decision to incoming routed RPCs; on an exception the native
    /// handler is skipped.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
    internal static class Dispatched
    {
        [HarmonyPrefix]
        private static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0)
        {
            try { return RequestRouter.Handle(__instance, __0); }
            catch (Exception error) { Plugin.Fault(error); return false; }
        }
    }
}
