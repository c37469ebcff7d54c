/*
 * A queue capped at a fixed size: adding past the cap drops the oldest item, and Dequeue is
 * disabled.
 */
using System.Collections.Generic;

namespace CyvoLor
{
    public class FixedSizedQueue<T> : Queue<T>
    {
        private readonly int _maxQueueSize;
        private readonly object _syncRoot = new object();

        public FixedSizedQueue(int maxQueueSize)
        {
            _maxQueueSize = maxQueueSize;
        }

        public new FixedSizedQueue<T> Dequeue()
        {
            throw new System.NotImplementedException("The queue is a fixed length, dequeue is not allowed and is carried out internally. There is no need to call dequeue.");
        }

        public new void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                base.Enqueue(item);

                // With a cap of 3, a fourth Enqueue brings Count to 4, so the oldest item is
                // removed.
                if (Count > _maxQueueSize)
                {
                    base.Dequeue();
                }
            }
        }
    }
}
