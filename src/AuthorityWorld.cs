using System;
using System.Collections.Generic;

namespace TooManyLagsDedicatedAddon
{
    /// <summary>
    /// One tracked object as the world sees it: the cell it is bucketed under and what the last
    /// offer left behind. The owner of the node decides what an offer does.
    /// </summary>
    internal abstract class AuthorityNode
    {
        internal Cell Cell;
        internal bool Managed;
        internal long ManagedOwner;
        internal bool Removed;
        internal abstract long CurrentOwner { get; }
        internal abstract ApplyResult Apply(long target);
    }

    /// <summary>
    /// Wraps one AuthorityGrid and the nodes bucketed by its cells. Nodes are offered their cell's
    /// owner only from Tick, after the grid has been evaluated, so an offer never sees a half
    /// updated field.
    /// </summary>
    internal sealed class AuthorityWorld
    {
        internal readonly AuthorityGrid Grid;
        /// <summary>
        /// Runs after the grid update and before the offers, so callers can queue more nodes for
        /// the same tick.
        /// </summary>
        internal Action AfterGridUpdate;
        internal int Attempts;
        private readonly Dictionary<Cell, HashSet<AuthorityNode>> buckets = new Dictionary<Cell, HashSet<AuthorityNode>>();
        /// <summary>
        /// The queue keeps arrival order in the list; the set answers membership. Nodes queued while
        /// offers run wait for the next tick.
        /// </summary>
        private readonly List<AuthorityNode> queue = new List<AuthorityNode>();
        private readonly HashSet<AuthorityNode> queued = new HashSet<AuthorityNode>();
        private readonly List<AuthorityNode> offering = new List<AuthorityNode>();
        private readonly HashSet<AuthorityNode> offered = new HashSet<AuthorityNode>();

        /// <summary>
        /// The arguments follow the grid's, except that keep stands for the grid's discardVacant:
        /// with keep an emptied cell has no owner at once, without it the cell retires after the
        /// outer delay.
        /// </summary>
        internal AuthorityWorld(long server, float delay, GridCoveragePattern pattern, bool keep, bool directional,
            float innerDelay, float outerDelay, bool forward, float forwardDelay, Func<long, float> latency, float margin,
            float overlapCooldown, bool fullRear, bool includeOuter)
        {
            Grid = new AuthorityGrid(server, delay, pattern, directional, innerDelay, outerDelay, keep, forward,
                forwardDelay, latency, margin, overlapCooldown, fullRear, includeOuter);
        }

        internal int BucketCount { get { return buckets.Count; } }

        internal void Add(AuthorityNode node, float now, bool offer)
        {
            if (!buckets.TryGetValue(node.Cell, out HashSet<AuthorityNode> bucket))
            {
                bucket = new HashSet<AuthorityNode>();
                buckets.Add(node.Cell, bucket);
            }
            bucket.Add(node);
            if (offer) Enqueue(node);
        }

        /// <summary>
        /// Sets the node's cell, so the bucket and the cell it is offered for always agree.
        /// </summary>
        internal void Move(AuthorityNode node, Cell cell, float now, bool offer)
        {
            Unbucket(node);
            node.Cell = cell;
            Add(node, now, offer);
        }

        internal void Remove(AuthorityNode node)
        {
            Unbucket(node);
            Dismiss(node);
        }

        /// <summary>
        /// Something about the node changed: it is offered its cell's owner at the next tick.
        /// </summary>
        internal void Received(AuthorityNode node, float now)
        {
            Enqueue(node);
        }

        /// <summary>
        /// Takes the node out of the queue only; it stays bucketed and is offered again when its
        /// cell changes owner or it is received.
        /// </summary>
        internal void Dismiss(AuthorityNode node)
        {
            if (queued.Remove(node)) queue.Remove(node);
            offered.Remove(node);
        }

        internal void Tick(List<GridPeer> peers, float now)
        {
            Grid.Update(peers, now);
            foreach (Cell cell in Grid.Changes)
            {
                if (!buckets.TryGetValue(cell, out HashSet<AuthorityNode> bucket)) continue;
                foreach (AuthorityNode node in bucket) Enqueue(node);
            }
            if (AfterGridUpdate != null) AfterGridUpdate();
            offering.Clear();
            offering.AddRange(queue);
            offered.Clear();
            offered.UnionWith(queue);
            queue.Clear();
            queued.Clear();
            foreach (AuthorityNode node in offering)
            {
                // A node removed or dismissed by an earlier offer of this pass is skipped.
                if (!offered.Remove(node) || node.Removed || !Bucketed(node)) continue;
                Attempts++;
                long target = Grid.Owner(node.Cell);
                // A node offered another owner, or whose owner changed behind the world, no longer
                // holds the owner it was managed for until an offer settles it again.
                if (target != node.ManagedOwner || node.CurrentOwner != node.ManagedOwner) node.Managed = false;
                if (node.Apply(target) == ApplyResult.Pending) Enqueue(node);
            }
            offering.Clear();
            offered.Clear();
        }

        private void Enqueue(AuthorityNode node)
        {
            if (queued.Add(node)) queue.Add(node);
        }

        private bool Bucketed(AuthorityNode node)
        {
            return buckets.TryGetValue(node.Cell, out HashSet<AuthorityNode> bucket) && bucket.Contains(node);
        }

        private void Unbucket(AuthorityNode node)
        {
            if (buckets.TryGetValue(node.Cell, out HashSet<AuthorityNode> bucket) && bucket.Remove(node) && bucket.Count == 0)
            {
                buckets.Remove(node.Cell);
            }
        }
    }
}
