using System.Collections.Generic;

namespace FlowVision.Helper
{
    /// <summary>
    /// A queue of at most len items: adding past it drops the oldest. Safe to add and read from
    /// different threads.
    /// </summary>
    class FixedLenQueueHelper<T>
    {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly int len;

        public FixedLenQueueHelper(int len)
        {
            this.len = len;
        }

        public void Add(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
                while (queue.Count > len)
                {
                    queue.Dequeue();
                }
            }
        }

        /// <summary>
        /// A snapshot, oldest first.
        /// </summary>
        public T[] GetData()
        {
            lock (queue)
            {
                return queue.ToArray();
            }
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }
    }
}
