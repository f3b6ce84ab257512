/*
 * Progress reporting with cancellation for long operations, arranged as a tree. Bind creates child
 * states that share the token and the interval. Every status or progress value set on a child is
 * passed up, with progress scaled into the child's slice, so the root reflects the current step.
 * Completed is raised only by an explicit MarkCompleted on that same object, and a child's
 * completion is not passed up.
 */
using System;
using System.Threading;

namespace Modest.Modularity
{
    /// <summary>
    /// The status and progress of a cancellable operation. Bind splits it into steps whose progress
    /// fills their shares of this one.
    /// </summary>
    public sealed class OperationState
    {
        private readonly CancellationToken cancellationToken;
        private readonly int interval;
        private readonly OperationState parent;
        /// <summary>
        /// Where this step's range starts within the parent, and how wide it is, both as fractions
        /// of the parent's progress from 0 to 1.
        /// </summary>
        private readonly float offset;
        private readonly float share;
        private string status;
        private float progress;

        public OperationState(CancellationToken cancellationToken, int interval)
        {
            this.cancellationToken = cancellationToken;
            this.interval = interval;
        }

        private OperationState(OperationState parent, float offset, float share)
            : this(parent.cancellationToken, parent.interval)
        {
            this.parent = parent;
            this.offset = offset;
            this.share = share;
        }

        public event Action Completed;

        public CancellationToken CancellationToken
        {
            get { return cancellationToken; }
        }

        /// <summary>
        /// How often, in milliseconds, the state is to be shown.
        /// </summary>
        public int Interval
        {
            get { return interval; }
        }

        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                if (parent != null)
                    parent.Status = value;
            }
        }

        public float Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                if (parent != null)
                    parent.Progress = offset + share * value;
            }
        }

        public OperationState[] Bind(params int[] shares)
        {
            var total = 0f;
            foreach (var part in shares)
                total += part;
            var steps = new OperationState[shares.Length];
            var start = 0f;
            for (var i = 0; i < shares.Length; i++)
            {
                steps[i] = new OperationState(this, start, shares[i] / total);
                // Offsets accumulate the earlier shares, so the steps cover 0 to 1 in order.
                start += steps[i].share;
            }
            return steps;
        }

        public void MarkCompleted()
        {
            // Handlers run on the calling thread. If none are attached, nothing happens.
            Completed?.Invoke();
        }
    }
}
