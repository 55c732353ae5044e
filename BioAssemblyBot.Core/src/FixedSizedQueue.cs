/*
 * A concurrent FIFO queue that holds at most Size items: after each Enqueue through this type, the
 * oldest items are dequeued until Count is no more than Size.
 */
using System.Collections.Concurrent;

namespace BioAssemblyBot.Core
{
    public class FixedSizedQueue<T> : ConcurrentQueue<T>
    {
        private readonly int _size;
        public FixedSizedQueue(int size)
        {
            _size = size;
        }

        public int Size => _size;

        /// <summary>
        /// This hides the base method rather than overriding it, so an enqueue made through a
        /// ConcurrentQueue&lt;T&gt; reference skips the trimming.
        /// </summary>
        public new void Enqueue(T obj)
        {
            base.Enqueue(obj);
            lock (this)
            {
                while (Count > Size)
                {
                    T outObj;
                    TryDequeue(out outObj);
                }
            }
        }
    }
}
