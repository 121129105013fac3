/*
 * Assigns each grid cell an owning peer, chosen from the peers whose footprints cover it, and
 * delays each ownership change by a wait that depends on the footprint tier. The constructor
 * precomputes footprint tables. Each table is indexed by a slot number that encodes heading, turn
 * overlap, fast-forward promotion and large size. Update compares each peer's new cell and slot
 * with its previous ones, adjusts the per-cell Policy counters through Contribution and
 * Reclassify, and marks the cells it touched dirty. Evaluate then picks a candidate for each dirty
 * cell with Resolve and either commits it at once or queues it in pending with a deadline that
 * later Update calls check. Committed owner changes stay in Changes until the next Update clears
 * it, and a time smaller than the previous one is treated as a clock reset that rebases every
 * pending timer.
 */
using System;
using System.Collections.Generic;

namespace TooManyLagsDedicatedAddon
{
    internal sealed class AuthorityGrid
    {
        /// <summary>
        /// Normal slots: 0–7 are single headings, 8–15 a heading plus the next one, and 16–23 a
        /// heading plus the next two. Slots 24–55 are masks 0–15 widened by a neighbouring
        /// heading's cells. Slots CoverageCount to 2*CoverageCount-1 repeat all of these with
        /// Forward promoted to ImmediateForward.
        /// </summary>
        internal const int CoverageCount = 8 * 7;
        /// <summary>
        /// Large-peer slots follow both normal ranges: 112–119 by heading and 120–127 their
        /// promoted variants, which is why both tables hold LargeStart + 16 entries.
        /// </summary>
        private const int LargeStart = CoverageCount * 2;
        private readonly long server;
        /// <summary>
        /// Invoked with a cell whenever a peer adds coverage to it, and during a move for each cell
        /// the peer keeps covering.
        /// </summary>
        internal Action<Cell> Renewed;
        private readonly bool directional;
        private readonly bool discardVacant;
        private float innerDelay;
        private float outerDelay;
        private float forwardDelay;
        private float overlapCooldown;
        /// <summary>
        /// Number of policies with Deferred set, kept in step by SetDeferred so MoveContribution
        /// can skip the per-cell check when it is zero.
        /// </summary>
        private int deferredCells;
        /// <summary>
        /// Number of policies with a non-zero OverlapUntil, kept in step by HoldOverlap.
        /// </summary>
        private int coolingCells;
        /// <summary>
        /// Ranks contenders in Resolve; when null, the server receives every contested cell.
        /// </summary>
        private readonly Func<long, float> latency;
        /// <summary>
        /// How far above the best latency the current candidate may be and still keep a contested
        /// cell.
        /// </summary>
        private readonly float margin;
        private bool ranksDirty;
        /// <summary>
        /// Per-cell state. Count is the number of covering peers, and Uids is the XOR of their
        /// uids, so with exactly one participant it equals that uid. First plus Others hold one
        /// Request per participant, with First filled whenever Count is at least one. Owner is the
        /// committed holder and Candidate the one waiting for Deadline.
        /// </summary>
        private sealed class Policy
        {
            internal long Candidate;
            internal long Owner;
            internal long Uids;
            internal int Count;
            internal int InnerCount;
            internal int ForwardCount;
            internal int ImmediateCount;
            internal bool Shared;
            /// <summary>
            /// Start of the current candidate's transition; Evaluate derives Deadline from it.
            /// </summary>
            internal float Since;
            internal float Wait;
            internal float Deadline;
            /// <summary>
            /// Zero means no hold; otherwise the time until which the owner keeps a newly contested
            /// cell.
            /// </summary>
            internal float OverlapUntil;
            /// <summary>
            /// Set while a lone non-inner participant is kept from taking the cell until it moves.
            /// </summary>
            internal bool Deferred;
            internal Request First;
            internal List<Request> Others;
        }

        /// <summary>
        /// One participant's entry in a cell: its uid, the time it began covering the cell, and the
        /// tier its footprint gives that cell.
        /// </summary>
        private struct Request
        {
            internal long Uid;
            internal float Since;
            internal FieldTier Tier;

            internal Request(long uid, float since, FieldTier tier)
            {
                Uid = uid;
                Since = since;
                Tier = tier;
            }
        }

        /// <summary>
        /// The last accepted cell, yaw and slot of a peer. Refreshed is true only if the peer's
        /// cell or slot changed during the current Update.
        /// </summary>
        private sealed class PeerState
        {
            internal Cell Cell;
            internal float Yaw;
            internal int Heading;
            internal bool Refreshed;
        }

        private struct Offset
        {
            internal Cell Cell;
            internal FieldTier Tier;

            internal Offset(int x, int z, FieldTier tier)
            {
                Cell = new Cell(x, z);
                Tier = tier;
            }
        }

        private readonly Dictionary<Cell, Policy> policies = new Dictionary<Cell, Policy>();
        /// <summary>
        /// Cleared policies for reuse; Commit fills it only when discardVacant is set, up to 1024
        /// entries.
        /// </summary>
        private readonly Stack<Policy> reusable = new Stack<Policy>();
        private readonly Dictionary<long, PeerState> previous = new Dictionary<long, PeerState>();
        /// <summary>
        /// Maps a cell to a uid that may retake it without waiting for a deadline.
        /// </summary>
        private readonly Dictionary<Cell, long> remembered = new Dictionary<Cell, long>();
        /// <summary>
        /// Uids processed in the current Update; Evaluate's overlap hold uses it to check that the
        /// owner is still present.
        /// </summary>
        private readonly HashSet<long> seen = new HashSet<long>();
        private readonly List<long> departed = new List<long>();
        private readonly HashSet<Cell> dirty = new HashSet<Cell>();
        /// <summary>
        /// Cells whose candidate is waiting for its deadline.
        /// </summary>
        private readonly HashSet<Cell> pending = new HashSet<Cell>();
        /// <summary>
        /// Snapshot of pending, needed because Commit removes cells from pending during the sweep.
        /// </summary>
        private readonly List<Cell> due = new List<Cell>();
        internal readonly List<Cell> Changes = new List<Cell>();
        /// <summary>
        /// Footprints and maskTypes share slot indices: the array serves iteration and the
        /// dictionary serves lookups by relative cell.
        /// </summary>
        private readonly Offset[][] footprints = new Offset[LargeStart + 16][];
        private readonly Dictionary<Cell, FieldTier>[] maskTypes = new Dictionary<Cell, FieldTier>[LargeStart + 16];
        /// <summary>
        /// Cells whose wait got shorter in the current Update while a candidate exists.
        /// </summary>
        internal readonly HashSet<Cell> Accelerations = new HashSet<Cell>();
        internal float Delay;
        private float lastTime;
        /// <summary>
        /// Earliest pending deadline, or infinity when nothing is pending, so Update can skip the
        /// timer sweep.
        /// </summary>
        private float nextDue = float.PositiveInfinity;
        /// <summary>
        /// Diagnostic counters that only ever increase.
        /// </summary>
        internal int Rebuilds;
        internal int NeighborReads;
        internal int PlayerUpdates;
        internal int TimerVisits;
        internal int PolicyAllocations;

        /// <summary>
        /// Delay is stored as given here, while the tier delays pass through SafeDelay, which
        /// clamps them to 0–30 and substitutes a fallback for NaN or infinity.
        /// </summary>
        internal AuthorityGrid(long server, float delay, GridCoveragePattern pattern = GridCoveragePattern.Square3x3,
            bool directional = false, float innerDelay = 0f, float outerDelay = 3f, bool discardVacant = false,
            bool forward = false, float forwardDelay = .2f, Func<long, float> latency = null, float margin = 30f,
            float overlapCooldown = 0f, bool fullRear = false, bool includeOuter = true)
        {
            this.latency = latency;
            this.margin = margin;
            this.server = server;
            Delay = delay;
            this.directional = directional;
            this.discardVacant = discardVacant;
            this.innerDelay = SafeDelay(innerDelay, 0f);
            this.outerDelay = SafeDelay(outerDelay, 3f);
            this.forwardDelay = SafeDelay(forwardDelay, .2f);
            this.overlapCooldown = SafeDelay(overlapCooldown, 1f);
            // Half-width of the square: 3, 2 or 1 for 7x7, 5x5 or 3x3.
            int limit = pattern == GridCoveragePattern.Rounded7x7 ? 3
                : pattern == GridCoveragePattern.Rounded5x5 ? 2 : 1;
            // Forward cells exist only for directional grids with a rounded pattern.
            forward = directional && forward && limit > 1;
            // Unit steps for headings 0–7, clockwise from +Z: 0 is +Z, 2 is +X, 4 is -Z, 6 is -X,
            // and odd headings are diagonals.
            int[] dx = new[] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int[] dz = new[] { 1, 1, 0, -1, -1, -1, 0, 1 };
            for (int heading = 0; heading < 8; heading++)
            {
                List<Offset> offsets = new List<Offset>(37);
                for (int right = -limit; right <= limit; right++)
                {
                    for (int forwardCell = -limit; forwardCell <= limit; forwardCell++)
                    {
                        // Dot product of the offset with the heading step, while side is the
                        // perpendicular component. Diagonal steps are not normalised, so under
                        // heading 1 the cell (1,1) has ahead 2.
                        int ahead = right * dx[heading] + forwardCell * dz[heading];
                        int side = (-right) * dz[heading] + forwardCell * dx[heading];
                        // A diagonal heading has both components non-zero.
                        bool diagonal = dx[heading] != 0 && dz[heading] != 0;
                        // For a cardinal heading these are the three cells two steps ahead. For a
                        // diagonal heading they are the corner cells (2dx,dz), (2dx,2dz) and
                        // (dx,2dz).
                        bool immediateCell = forward && (diagonal
                            ? (right == 2 * dx[heading] && (forwardCell == dz[heading] || forwardCell == 2 * dz[heading]))
                                || (right == dx[heading] && forwardCell == 2 * dz[heading])
                            : ahead == 2 && Math.Abs(side) <= 1);
                        // Worked example: for limit 3 the threshold 12 drops (3,3) at 18 and (3,2)
                        // at 13 but keeps (3,1) at 10 and (2,2) at 8, leaving 37 of 49 cells. For
                        // limit 2 the threshold 6 drops only the four corners, leaving 21.
                        if (limit > 1 && right * right + forwardCell * forwardCell > limit * (limit + 1) && !immediateCell)
                        {
                            continue;
                        }
                        // Behind the peer, only cells with ahead -1 and a side distance of two or
                        // more survive. Under a 3x3 heading 0 every z = -1 cell has a side
                        // distance of at most one, so six cells remain.
                        if (directional && !fullRear && ahead < 0 && (ahead < -1 || Math.Abs(side) <= 1))
                        {
                            continue;
                        }
                        bool inner = false;
                        if (directional)
                        {
                            if (fullRear)
                            {
                                // With fullRear, the central 3x3 around the peer is inner whatever
                                // the heading.
                                inner = Math.Abs(right) <= 1 && Math.Abs(forwardCell) <= 1;
                            }
                            else if (dx[heading] == 0 || dz[heading] == 0)
                            {
                                // Cardinal: the peer's row and the row ahead, one cell to each
                                // side.
                                inner = ahead >= 0 && ahead <= 1 && Math.Abs(side) <= 1;
                            }
                            else
                            {
                                // Diagonal: the centre, the two corners perpendicular to the
                                // heading (ahead 0), and the three cells toward the heading.
                                inner = (right == 0 && forwardCell == 0)
                                    || (ahead == 0 && Math.Abs(right) == 1 && Math.Abs(forwardCell) == 1)
                                    || (right == dx[heading] && forwardCell == dz[heading]) || (right == dx[heading] && forwardCell == 0)
                                    || (right == 0 && forwardCell == dz[heading]);
                            }
                        }
                        // Non-directional footprints keep every cell and tag it Outer, since inner
                        // and immediateCell are false there.
                        if (!directional || includeOuter || inner || immediateCell)
                        {
                            offsets.Add(new Offset(right, forwardCell, inner ? FieldTier.Inner : immediateCell ? FieldTier.Forward : FieldTier.Outer));
                        }
                    }
                }
                footprints[heading] = offsets.ToArray();
                Dictionary<Cell, FieldTier> types = new Dictionary<Cell, FieldTier>(offsets.Count);
                foreach (Offset offset in offsets) types.Add(offset.Cell, offset.Tier);
                maskTypes[heading] = types;
            }
            // Slots 8–15 add the cells of heading+1 to the single-heading mask, and slots 16–23
            // add those of heading+2 to slot 8+heading, giving masks that span two and three
            // adjacent headings.
            for (int phase = 2; phase <= 3; phase++)
            {
                for (int heading = 0; heading < 8; heading++)
                {
                    int target = (phase - 1) * 8 + heading;
                    if (!directional)
                    {
                        footprints[target] = footprints[heading];
                        maskTypes[target] = maskTypes[heading];
                        continue;
                    }
                    int previousHeading = (phase - 2) * 8 + heading;
                    Dictionary<Cell, FieldTier> types = new Dictionary<Cell, FieldTier>(maskTypes[previousHeading]);
                    foreach (Offset offset in footprints[(heading + phase - 1) & 7])
                    {
                        // Tier precedence is Inner over Forward over Outer; an existing Inner or
                        // Forward entry is never lowered.
                        if (!types.TryGetValue(offset.Cell, out FieldTier existing) || (offset.Tier == FieldTier.Inner) || (existing == FieldTier.Outer && offset.Tier == FieldTier.Forward))
                        {
                            types[offset.Cell] = offset.Tier;
                        }
                    }
                    List<Offset> offsets = new List<Offset>(types.Count);
                    foreach (KeyValuePair<Cell, FieldTier> entry in types)
                    {
                        offsets.Add(new Offset(entry.Key.X, entry.Key.Z, entry.Value));
                    }
                    footprints[target] = offsets.ToArray();
                    maskTypes[target] = types;
                }
            }
            // Slots 24–39 widen masks 0–15 with the next heading, or with the heading two ahead
            // for the two-heading masks 8–15. Slots 40–55 widen them with the previous heading.
            // Added cells are always Outer, and existing tiers are kept.
            for (int group = 0; group < 16; group++)
            {
                for (int parity = 0; parity < 2; parity++)
                {
                    int target = 24 + parity * 16 + group;
                    if (!directional)
                    {
                        footprints[target] = footprints[group];
                        maskTypes[target] = maskTypes[group];
                        continue;
                    }
                    int baseHeading = group & 7;
                    int safeTangent = parity == 0 ? (baseHeading + (group < 8 ? 1 : 2)) & 7 : (baseHeading + 7) & 7;
                    Dictionary<Cell, FieldTier> types = new Dictionary<Cell, FieldTier>(maskTypes[group]);
                    foreach (Offset offset in footprints[safeTangent])
                    {
                        if (!types.ContainsKey(offset.Cell))
                        {
                            types.Add(offset.Cell, FieldTier.Outer);
                        }
                    }
                    List<Offset> offsets = new List<Offset>(types.Count);
                    foreach (KeyValuePair<Cell, FieldTier> entry in types)
                    {
                        offsets.Add(new Offset(entry.Key.X, entry.Key.Z, entry.Value));
                    }
                    footprints[target] = offsets.ToArray();
                    maskTypes[target] = types;
                }
            }
            // Masks without any Forward cell are shared between the two ranges rather than copied.
            for (int slot = 0; slot < CoverageCount; slot++)
            {
                bool hasForward = false;
                foreach (Offset offset in footprints[slot])
                {
                    if (offset.Tier == FieldTier.Forward)
                    {
                        hasForward = true;
                        break;
                    }
                }
                if (!hasForward)
                {
                    footprints[slot + CoverageCount] = footprints[slot];
                    maskTypes[slot + CoverageCount] = maskTypes[slot];
                    continue;
                }
                Offset[] promoted = new Offset[footprints[slot].Length];
                Dictionary<Cell, FieldTier> types = new Dictionary<Cell, FieldTier>(promoted.Length);
                for (int index = 0; index < promoted.Length; index++)
                {
                    Offset offset = footprints[slot][index];
                    if (offset.Tier == FieldTier.Forward)
                    {
                        offset.Tier = FieldTier.ImmediateForward;
                    }
                    promoted[index] = offset;
                    types.Add(offset.Cell, offset.Tier);
                }
                footprints[slot + CoverageCount] = promoted;
                maskTypes[slot + CoverageCount] = types;
            }
            // The large body is 16 Inner cells, five wide over rows z = -1 to 2 without the four
            // corners, plus three Forward cells one row beyond. For diagonals it is merged with
            // its quarter-turned copy and (2,2) so it spans both sides of the diagonal. Everything
            // is then turned by group/2 quarter turns.
            for (int group = 0; group < 8; group++)
            {
                Dictionary<Cell, FieldTier> types = includeOuter
                    ? new Dictionary<Cell, FieldTier>(maskTypes[group])
                    : new Dictionary<Cell, FieldTier>();
                for (int x = -2; x <= 2; x++)
                {
                    for (int z = -1; z <= 2; z++)
                    {
                        if ((z == -1 || z == 2) && Math.Abs(x) == 2) continue;
                        LargeCell(types, x, z, group / 2, FieldTier.Inner);
                        if ((group & 1) != 0) LargeCell(types, z, -x, group / 2, FieldTier.Inner);
                    }
                }
                if ((group & 1) != 0) LargeCell(types, 2, 2, group / 2, FieldTier.Inner);
                for (int right = -1; right <= 1; right++)
                {
                    if ((group & 1) == 0) LargeCell(types, right, 3, group / 2, FieldTier.Forward);
                    else LargeCell(types, right == -1 ? 2 : 3, right == 1 ? 2 : 3, group / 2, FieldTier.Forward);
                }
                // Phase 0 fills slot LargeStart+group, and phase 1 fills LargeStart+8+group with
                // Forward promoted to ImmediateForward.
                for (int phase = 0; phase < 2; phase++)
                {
                    int target = LargeStart + phase * 8 + group;
                    Dictionary<Cell, FieldTier> promoted = new Dictionary<Cell, FieldTier>(types.Count);
                    List<Offset> offsets = new List<Offset>(types.Count);
                    foreach (KeyValuePair<Cell, FieldTier> entry in types)
                    {
                        FieldTier tier = phase != 0 && entry.Value == FieldTier.Forward ? FieldTier.ImmediateForward : entry.Value;
                        promoted.Add(entry.Key, tier);
                        offsets.Add(new Offset(entry.Key.X, entry.Key.Z, tier));
                    }
                    footprints[target] = offsets.ToArray();
                    maskTypes[target] = promoted;
                }
            }
        }

        /// <summary>
        /// Each turn maps (x,z) to (z,-x), a clockwise quarter turn: (0,3) turned once becomes
        /// (3,0), taking heading 0 to heading 2. The tier is then written unless the cell is
        /// already Inner.
        /// </summary>
        private static void LargeCell(Dictionary<Cell, FieldTier> types, int x, int z, int turns, FieldTier tier)
        {
            for (int i = 0; i < turns; i++)
            {
                int next = x;
                x = z;
                z = -next;
            }
            Cell cell = new Cell(x, z);
            if (!types.TryGetValue(cell, out FieldTier existing) || existing != FieldTier.Inner)
            {
                types[cell] = tier;
            }
        }

        /// <summary>
        /// Returns heading h for the sector centred on h*45°, 8+h inside a band of overlapDegrees
        /// centred on the boundary between h and h+1, or -1 for a non-finite yaw. Example with 30°:
        /// the band is local 7.5 to 37.5, so yaw 30 gives 8, yaw 40 gives 1, yaw 5 gives 0 and yaw
        /// 350 gives 15.
        /// </summary>
        internal static int HeadingCoverage(float yaw, float overlapDegrees = 30f)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return -1;
            }
            yaw %= 360f;
            if (yaw < 0f) yaw += 360f;
            int heading = (int)(yaw / 45f);
            float local = yaw - heading * 45f;
            if (float.IsNaN(overlapDegrees) || float.IsInfinity(overlapDegrees)) overlapDegrees = 30f;
            overlapDegrees = Math.Max(0f, Math.Min(45f, overlapDegrees));
            // Without overlap this is plain rounding to the nearest heading.
            if (overlapDegrees == 0f) return local < 22.5f ? heading : (heading + 1) & 7;
            float boundary = (45f - overlapDegrees) * 0.5f;
            float overlapEnd = (45f + overlapDegrees) * 0.5f;
            if (local < boundary) return heading;
            return local <= overlapEnd ? 8 + heading : (heading + 1) & 7;
        }

        /// <summary>
        /// Unlike the constructor, this clamps the full delay too, falling back to 2.
        /// </summary>
        internal void ConfigureDelays(float full, float inner, float forward, float outer)
        {
            Delay = SafeDelay(full, 2f);
            innerDelay = SafeDelay(inner, 0f);
            forwardDelay = SafeDelay(forward, .2f);
            outerDelay = SafeDelay(outer, 3f);
        }

        internal void ConfigureOverlapCooldown(float seconds) { overlapCooldown = SafeDelay(seconds, 1f); }

        private static float SafeDelay(float value, float fallback)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Max(0f, Math.Min(30f, value)) : fallback;
        }

        /// <summary>
        /// Normalises to [0, 360), substituting the fallback for NaN or infinity.
        /// </summary>
        private static float Yaw(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            value %= 360f;
            return value < 0f ? value + 360f : value;
        }

        /// <summary>
        /// Returns 0 for cells with no policy.
        /// </summary>
        internal long Owner(Cell cell) { return policies.TryGetValue(cell, out Policy p) ? p.Owner : 0L; }
        internal int Participants(Cell cell) { return policies.TryGetValue(cell, out Policy p) ? p.Count : 0; }
        /// <summary>
        /// Tests against the peer's last accepted slot and cell; returns false for an unknown uid.
        /// </summary>
        internal bool Covers(long uid, Cell cell)
        {
            return previous.TryGetValue(uid, out PeerState peer)
                && maskTypes[peer.Heading].ContainsKey(new Cell(cell.X - peer.Cell.X, cell.Z - peer.Cell.Z));
        }
        /// <summary>
        /// The start time is when this uid's request in the cell was created; moves that keep
        /// covering the cell do not reset it.
        /// </summary>
        internal bool CoverageStart(long uid, Cell cell, out float since)
        {
            since = 0f;
            if (!policies.TryGetValue(cell, out Policy policy) || policy.Count == 0) return false;
            if (policy.First.Uid == uid)
            {
                since = policy.First.Since;
                return true;
            }
            if (policy.Others != null)
            {
                foreach (Request request in policy.Others)
                {
                    if (request.Uid == uid)
                    {
                        since = request.Since;
                        return true;
                    }
                }
            }
            return false;
        }
        internal long Candidate(Cell cell) { return policies.TryGetValue(cell, out Policy p) ? p.Candidate : 0L; }
        /// <summary>
        /// Lower means more urgent: 0 for inner or immediate coverage, 1 for forward only, 2 for
        /// outer only or non-directional, and 3 for an empty or unknown cell.
        /// </summary>
        internal int WorkPriority(Cell cell)
        {
            if (!policies.TryGetValue(cell, out Policy policy) || policy.Count == 0) return 3;
            if (!directional) return 2;
            return policy.InnerCount != 0 || policy.ImmediateCount != 0 ? 0
                : policy.ForwardCount != 0 ? 1 : 2;
        }
        /// <summary>
        /// Returns the shortest delay among the tiers present. Any immediate participant makes it
        /// 0. Example: with forwardDelay .2 and innerDelay 0, one forward and one inner participant
        /// give 0.
        /// </summary>
        private float FieldWait(Policy policy)
        {
            if (!directional) return Delay;
            if (policy.ImmediateCount != 0) return 0f;
            if (policy.ForwardCount != 0)
            {
                float forwardWait = forwardDelay;
                if (policy.InnerCount != 0) forwardWait = Math.Min(forwardWait, innerDelay);
                // Participants not counted as inner or forward are outer here, because immediate
                // ones already returned.
                if (policy.Count > policy.InnerCount + policy.ForwardCount) forwardWait = Math.Min(forwardWait, outerDelay);
                return forwardWait;
            }
            return policy.InnerCount == 0 ? outerDelay
                : policy.InnerCount != policy.Count ? Math.Min(innerDelay, outerDelay) : innerDelay;
        }
        internal float Wait(Cell cell)
        {
            return policies.TryGetValue(cell, out Policy policy) ? FieldWait(policy)
                : directional ? outerDelay : Delay;
        }
        /// <summary>
        /// Zero once the candidate is committed; otherwise the time to the deadline, never
        /// negative.
        /// </summary>
        internal float Remaining(Cell cell, float now)
        {
            return policies.TryGetValue(cell, out Policy policy) && policy.Owner != policy.Candidate
                ? Math.Max(0f, policy.Deadline - now) : 0f;
        }
        internal bool IsRemembered(Cell cell, long uid)
        {
            return uid != 0L && uid != server && remembered.TryGetValue(cell, out long rememberedUid)
                && rememberedUid == uid;
        }
        /// <summary>
        /// Records only a non-server uid that is both committed owner and candidate. The entry is
        /// dropped when another uid joins the cell or the cell becomes contested.
        /// </summary>
        internal void Remember(Cell cell, long uid)
        {
            if (uid == 0L || uid == server || Owner(cell) != uid || Candidate(cell) != uid) return;
            remembered[cell] = uid;
        }
        internal void Forget(Cell cell) { remembered.Remove(cell); }
        internal int RememberedCells { get { return remembered.Count; } }
        /// <summary>
        /// True for slots 56–111 and 120–127, the promoted ranges.
        /// </summary>
        internal bool FastForward(long uid)
        {
            return previous.TryGetValue(uid, out PeerState peer) && (peer.Heading < LargeStart
                ? peer.Heading >= CoverageCount : peer.Heading >= LargeStart + 8);
        }
        internal bool LargeCoverage(long uid) { return previous.TryGetValue(uid, out PeerState peer) && peer.Heading >= LargeStart; }

        /// <summary>
        /// Applies or withdraws the whole footprint of the peer's current slot around its cell.
        /// </summary>
        private void Contribute(long uid, PeerState peer, bool add, float now)
        {
            foreach (Offset relative in footprints[peer.Heading])
            {
                Contribution(uid, new Cell(peer.Cell.X + relative.Cell.X, peer.Cell.Z + relative.Cell.Z),
                    relative.Tier, add, now);
            }
        }

        /// <summary>
        /// Creates the cell's policy on first touch, reusing a pooled one when available.
        /// Withdrawing the First request moves the last of Others into First, so First stays filled
        /// while Count is at least one.
        /// </summary>
        private void Contribution(long uid, Cell cell, FieldTier tier, bool add, float now)
        {
            NeighborReads++;
            if (!policies.TryGetValue(cell, out Policy policy))
            {
                if (reusable.Count != 0) policy = reusable.Pop();
                else
                {
                    policy = new Policy();
                    PolicyAllocations++;
                }
                policies.Add(cell, policy);
            }
            policy.Count += add ? 1 : -1;
            // XOR makes adding and removing the same step. With one participant left it yields
            // exactly that uid: 5^9, then removing 5, leaves 9.
            policy.Uids ^= uid;
            if (tier == FieldTier.Inner) policy.InnerCount += add ? 1 : -1;
            else if (tier == FieldTier.Forward) policy.ForwardCount += add ? 1 : -1;
            else if (tier == FieldTier.ImmediateForward) policy.ImmediateCount += add ? 1 : -1;
            if (add)
            {
                Request request = new Request(uid, now, tier);
                if (policy.Count == 1) policy.First = request;
                else
                {
                    if (policy.Others == null) policy.Others = new List<Request>(1);
                    policy.Others.Add(request);
                }
                if (remembered.Count != 0 && remembered.TryGetValue(cell, out long rememberedUid) && rememberedUid != uid) remembered.Remove(cell);
            }
            else if (policy.First.Uid == uid)
            {
                if (policy.Others != null && policy.Others.Count != 0)
                {
                    int last = policy.Others.Count - 1;
                    policy.First = policy.Others[last];
                    policy.Others.RemoveAt(last);
                }
                else policy.First = default(Request);
            }
            else if (policy.Others != null)
            {
                for (int index = 0; index < policy.Others.Count; index++)
                {
                    if (policy.Others[index].Uid == uid)
                    {
                        policy.Others.RemoveAt(index);
                        break;
                    }
                }
            }
            dirty.Add(cell);
            // Fires only on adds; withdrawals just mark the cell dirty.
            if (add && Renewed != null) Renewed(cell);
        }

        /// <summary>
        /// Handles a peer that keeps covering the cell with a new tier. The request keeps its
        /// Since, so its deadline counts from the original start.
        /// </summary>
        private void Reclassify(long uid, Cell cell, FieldTier before, FieldTier after)
        {
            Policy policy = policies[cell];
            NeighborReads += 2;
            if (before == FieldTier.Inner) policy.InnerCount--;
            else if (before == FieldTier.Forward) policy.ForwardCount--;
            else if (before == FieldTier.ImmediateForward) policy.ImmediateCount--;
            if (after == FieldTier.Inner) policy.InnerCount++;
            else if (after == FieldTier.Forward) policy.ForwardCount++;
            else if (after == FieldTier.ImmediateForward) policy.ImmediateCount++;
            if (policy.First.Uid == uid) policy.First.Tier = after;
            else if (policy.Others != null)
            {
                for (int index = 0; index < policy.Others.Count; index++)
                {
                    if (policy.Others[index].Uid == uid)
                    {
                        Request request = policy.Others[index];
                        request.Tier = after;
                        policy.Others[index] = request;
                        break;
                    }
                }
            }
            dirty.Add(cell);
        }
        /// <summary>
        /// Compares the old and new footprints in world cells. Cells in both get Renewed and a tier
        /// update, cells only in the old footprint are withdrawn, and cells only in the new one are
        /// added.
        /// </summary>
        private void MoveContribution(long uid, PeerState old, Cell next, int heading, float now)
        {
            foreach (Offset relative in footprints[old.Heading])
            {
                Cell cell = new Cell(old.Cell.X + relative.Cell.X, old.Cell.Z + relative.Cell.Z);
                if (maskTypes[heading].TryGetValue(new Cell(cell.X - next.X, cell.Z - next.Z), out FieldTier nextTier))
                {
                    if (Renewed != null) Renewed(cell);
                    if (nextTier != relative.Tier) Reclassify(uid, cell, relative.Tier, nextTier);
                    else if ((deferredCells != 0 && policies[cell].Deferred) || (coolingCells != 0 && policies[cell].OverlapUntil != 0f)) dirty.Add(cell);
                }
                else Contribution(uid, cell, relative.Tier, false, now);
            }
            foreach (Offset relative in footprints[heading])
            {
                Cell cell = new Cell(next.X + relative.Cell.X, next.Z + relative.Cell.Z);
                if (!maskTypes[old.Heading].ContainsKey(new Cell(cell.X - old.Cell.X, cell.Z - old.Cell.Z)))
                {
                    Contribution(uid, cell, relative.Tier, true, now);
                }
            }
        }

        /// <summary>
        /// Promotes Candidate to Owner and records the cell in Changes when they differ. A
        /// contested change starts the overlap hold from lastTime, the current Update's time.
        /// </summary>
        private void Commit(Cell cell, Policy policy)
        {
            pending.Remove(cell);
            if (policy.Owner != policy.Candidate)
            {
                policy.Owner = policy.Candidate;
                Changes.Add(cell);
                if (policy.Count > 1 && policy.Owner != 0L && overlapCooldown > 0f) HoldOverlap(policy, lastTime + overlapCooldown);
            }
            // An empty, unowned policy is always removed from policies, because Remove runs before
            // discardVacant is tested. Only with discardVacant is it cleared and pooled.
            if (policy.Count == 0 && policy.Owner == 0L && policies.Remove(cell) && discardVacant
                && reusable.Count < 1024)
            {
                policy.Candidate = policy.Owner = policy.Uids = 0L;
                policy.Count = policy.InnerCount = policy.ForwardCount = policy.ImmediateCount = 0;
                policy.Since = policy.Wait = policy.Deadline = policy.OverlapUntil = 0f;
                policy.Shared = false;
                policy.First = default(Request);
                if (policy.Others != null) policy.Others.Clear();
                reusable.Push(policy);
            }
        }

        /// <summary>
        /// Steps in order: immediate release of an empty cell, overlap hold, deferral, resolution,
        /// then immediate commit or a deadline in pending.
        /// </summary>
        private void Evaluate(Cell cell, float now)
        {
            Policy policy = policies[cell];
            // With discardVacant an empty cell loses its owner at once, with no delay.
            if (discardVacant && policy.Count == 0)
            {
                SetDeferred(policy, false);
                HoldOverlap(policy, 0f);
                policy.Candidate = 0L;
                Commit(cell, policy);
                return;
            }
            // While the hold lasts, and the owner is the server or a peer present in this Update,
            // the owner stays candidate whatever Resolve would pick, and the cell leaves pending.
            // Otherwise any hold is cleared.
            if (policy.OverlapUntil != 0f && (policy.Owner == server || seen.Contains(policy.Owner))
                && policy.Count != 0 && now < policy.OverlapUntil)
            {
                policy.Candidate = policy.Owner;
                policy.Shared = policy.Count > 1;
                pending.Remove(cell);
                return;
            }
            else if (policy.OverlapUntil != 0f) HoldOverlap(policy, 0f);
            // A lone outer or forward participant that did not move or turn this Update does not
            // take a cell that was deferred or previously shared; the current owner keeps it until
            // that peer moves.
            if (directional && discardVacant && policy.Count == 1 && policy.First.Tier != FieldTier.Inner
                && policy.First.Tier != FieldTier.ImmediateForward
                && (policy.Deferred || policy.Shared) && previous.TryGetValue(policy.Uids, out PeerState deferredPeer)
                && !deferredPeer.Refreshed)
            {
                SetDeferred(policy, true);
                policy.Candidate = policy.Owner;
                policy.Wait = FieldWait(policy);
                pending.Remove(cell);
                return;
            }
            SetDeferred(policy, false);
            // True only when the cell becomes contested now, so the cooldown starts once per
            // contest.
            bool holdContention = policy.Count > 1 && !policy.Shared;
            long resolved = Resolve(policy);
            policy.Shared = policy.Count > 1;
            if (holdContention && policy.Owner != 0L && policy.Owner == resolved && overlapCooldown > 0f) HoldOverlap(policy, now + overlapCooldown);
            if (policy.Candidate != resolved)
            {
                // Since restarts for a fresh transition from a settled cell, from no candidate, or
                // with a single participant. When contenders swap during a contested transition,
                // Since is kept so the wait is not restarted.
                if (policy.Owner == policy.Candidate || policy.Candidate == 0L || policy.Count <= 1) policy.Since = now;
                policy.Candidate = resolved;
            }
            float nextWait = FieldWait(policy);
            if (nextWait < policy.Wait && policy.Candidate != 0L) Accelerations.Add(cell);
            policy.Wait = nextWait;
            // Contested cells lose any remembered uid.
            if (policy.Count > 1 && remembered.Count != 0) Forget(cell);
            // No wait when the winner already owns the cell or is remembered for it.
            if (policy.Owner == resolved || (remembered.Count != 0 && IsRemembered(cell, resolved)))
            {
                Commit(cell, policy);
                return;
            }
            // Fallback deadline for an empty cell; with participants it is replaced below.
            policy.Deadline = policy.Since + nextWait;
            if (policy.Count != 0)
            {
                // Each request counts from the later of its own start (capped at now) and
                // policy.Since, plus its tier delay, and the earliest result wins. Example: Since
                // 10, an inner request from 12 with delay 0 and an outer request from 8 with delay
                // 3 give min(12, 13) = 12.
                policy.Deadline = RequestDeadline(policy.First, policy.Since, now);
                if (policy.Others != null)
                {
                    foreach (Request request in policy.Others)
                    {
                        policy.Deadline = Math.Min(policy.Deadline, RequestDeadline(request, policy.Since, now));
                    }
                }
            }
            if (now >= policy.Deadline) { Commit(cell, policy); return; }
            pending.Add(cell);
            nextDue = Math.Min(nextDue, policy.Deadline);
        }

        private float RequestDeadline(Request request, float since, float now)
        {
            float authorityDelay = !directional ? Delay : request.Tier == FieldTier.ImmediateForward ? 0f
                : request.Tier == FieldTier.Inner ? innerDelay : request.Tier == FieldTier.Forward ? forwardDelay : outerDelay;
            return Math.Max(Math.Min(request.Since, now), since) + authorityDelay;
        }
        /// <summary>
        /// Changes the flag and the deferredCells count together, so the count stays equal to the
        /// number of deferred policies.
        /// </summary>
        private void SetDeferred(Policy policy, bool value)
        {
            if (policy.Deferred == value) return;
            policy.Deferred = value;
            deferredCells += value ? 1 : -1;
        }
        /// <summary>
        /// Zero clears the hold; coolingCells changes only when the value moves between zero and
        /// non-zero.
        /// </summary>
        private void HoldOverlap(Policy policy, float until)
        {
            if ((policy.OverlapUntil == 0f) != (until == 0f)) coolingCells += until == 0f ? -1 : 1;
            policy.OverlapUntil = until;
        }

        /// <summary>
        /// With one participant the winner is that uid. With several it is the lowest latency, ties
        /// going to the smaller uid, but a current candidate that is still a participant keeps the
        /// cell within margin. Example with margin 30: candidate 80 against best 60 keeps it, since
        /// 80 ≤ 90, while at 100 it goes to the 60 peer.
        /// </summary>
        private long Resolve(Policy policy)
        {
            if (policy.Count == 0) return 0L;
            if (policy.Count == 1) return policy.Uids;
            if (latency == null) return server;
            long best = policy.First.Uid;
            float bestLatency = latency(best);
            bool candidateTied = policy.First.Uid == policy.Candidate;
            if (policy.Others != null)
            {
                foreach (Request request in policy.Others)
                {
                    float value = latency(request.Uid);
                    if (value < bestLatency || (value == bestLatency && request.Uid < best))
                    {
                        best = request.Uid;
                        bestLatency = value;
                    }
                    candidateTied |= request.Uid == policy.Candidate;
                }
            }
            return candidateTied && latency(policy.Candidate) <= bestLatency + margin ? policy.Candidate : best;
        }

        /// <summary>
        /// Yields lazily and skips policies with no participants, even if they still have an owner.
        /// </summary>
        internal IEnumerable<Cell> CoveredCells
        {
            get
            {
                foreach (KeyValuePair<Cell, Policy> entry in policies)
                {
                    if (entry.Value.Count != 0) yield return entry.Key;
                }
            }
        }

        /// <summary>
        /// Makes the next Update re-evaluate every contested cell, since Resolve's ranking depends
        /// on latency.
        /// </summary>
        internal void RanksChanged() { ranksDirty = true; }
        /// <summary>
        /// Expects the full current peer list on each call: a known uid missing from peers is
        /// treated as departed and its coverage withdrawn.
        /// </summary>
        internal void Update(List<GridPeer> peers, float now)
        {
            Changes.Clear();
            Accelerations.Clear();
            dirty.Clear();
            seen.Clear();
            departed.Clear();
            // A time earlier than the last call is treated as a clock reset.
            bool rewind = now < lastTime;
            lastTime = now;
            if (rewind)
            {
                if (coolingCells != 0)
                {
                    // Cooling holds restart a full cooldown from the new time.
                    foreach (Policy cooling in policies.Values)
                    {
                        if (cooling.OverlapUntil != 0f) cooling.OverlapUntil = now + overlapCooldown;
                    }
                }
                nextDue = float.PositiveInfinity;
                // Pending cells restart their transition from now with their current wait, so
                // their deadlines stay relative to the new clock.
                foreach (Cell cell in pending)
                {
                    Policy policy = policies[cell];
                    policy.Since = now;
                    policy.Deadline = now + policy.Wait;
                    policy.First.Since = now;
                    if (policy.Others != null)
                    {
                        for (int index = 0; index < policy.Others.Count; index++)
                        {
                            Request request = policy.Others[index];
                            request.Since = now;
                            policy.Others[index] = request;
                        }
                    }
                    nextDue = Math.Min(nextDue, policy.Deadline);
                }
            }
            bool changed = false;
            foreach (GridPeer peer in peers)
            {
                // Skips uid 0, the server and duplicates; only the first entry for a uid counts.
                if (peer.Uid == 0L || peer.Uid == server || !seen.Add(peer.Uid)) continue;
                bool known = previous.TryGetValue(peer.Uid, out PeerState old);
                // Reset here so Refreshed ends up true only if the peer moves or turns in this
                // Update.
                if (known) old.Refreshed = false;
                float yaw = Yaw(peer.Yaw, known ? old.Yaw : 0f);
                // A Coverage value inside [0, 56) is taken as-is. A known peer with a non-finite
                // yaw keeps its old base slot, with the large and fast-forward offsets stripped.
                // Otherwise yaw is rounded: yaw 100 gives (100+22.5)/45 = 2.72, so heading 2.
                int heading = !directional ? 0 : peer.Coverage >= 0 && peer.Coverage < CoverageCount ? peer.Coverage
                    : known && (float.IsNaN(peer.Yaw) || float.IsInfinity(peer.Yaw))
                    ? (old.Heading >= LargeStart ? (old.Heading - LargeStart) & 7 : old.Heading % CoverageCount)
                    : (int)((yaw + 22.5f) / 45f) & 7;
                // Large peers ignore Coverage. Example: yaw 90 with FastForward gives 112 + 2 + 8
                // = 122.
                if (directional && peer.Large) heading = LargeStart
                    + (((int)((yaw + 22.5f) / 45f) & 7) + (peer.FastForward ? 8 : 0));
                else if (directional && peer.FastForward) heading += CoverageCount;
                if (!known || !old.Cell.Equals(peer.Cell) || old.Heading != heading)
                {
                    if (known) MoveContribution(peer.Uid, old, peer.Cell, heading, now);
                    else
                    {
                        // The new state must be filled before Contribute, which reads the cell and
                        // slot from it.
                        old = new PeerState();
                        previous.Add(peer.Uid, old);
                    }
                    old.Cell = peer.Cell;
                    old.Yaw = yaw;
                    old.Heading = heading;
                    old.Refreshed = true;
                    if (!known) Contribute(peer.Uid, old, true, now);
                    changed = true;
                    PlayerUpdates++;
                }
            }
            // Departures are collected first because previous cannot change while it is being
            // enumerated.
            foreach (KeyValuePair<long, PeerState> entry in previous) if (!seen.Contains(entry.Key)) departed.Add(entry.Key);
            foreach (long uid in departed)
            {
                Contribute(uid, previous[uid], false, now);
                previous.Remove(uid);
                changed = true;
            }
            if (ranksDirty)
            {
                foreach (KeyValuePair<Cell, Policy> entry in policies)
                {
                    if (entry.Value.Count > 1) dirty.Add(entry.Key);
                }
                ranksDirty = false;
            }
            if (changed) Rebuilds++;
            foreach (Cell cell in dirty) Evaluate(cell, now);
            if (pending.Count == 0) { nextDue = float.PositiveInfinity; return; }
            // The sweep is skipped until the earliest deadline is reached.
            if (now < nextDue) return;
            due.Clear();
            foreach (Cell cell in pending) due.Add(cell);
            nextDue = float.PositiveInfinity;
            foreach (Cell cell in due)
            {
                TimerVisits++;
                // A queued cell may already have been removed by an earlier Commit.
                if (!policies.TryGetValue(cell, out Policy policy)) continue;
                if (now >= policy.Deadline) Commit(cell, policy);
                else nextDue = Math.Min(nextDue, policy.Deadline);
            }
            due.Clear();
        }

        internal bool Directional { get { return directional; } }
        internal bool HasPeers { get { return previous.Count != 0; } }
        internal int CachedCells { get { return policies.Count; } }
        internal int ReusablePolicies { get { return reusable.Count; } }
        internal int DeferredCells { get { return deferredCells; } }
        internal int CoolingCells { get { return coolingCells; } }
    }
}
