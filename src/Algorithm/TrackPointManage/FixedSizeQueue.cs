/*
 * Bounded FIFO of samples with times supplied by the caller. When the queue is full, each enqueue
 * drops the oldest item. If the gap since the last enqueue is longer than the timeout, the queue
 * is cleared first, so it only holds a recent unbroken run.
 */
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    public class FixedSizeQueue<T>
    {
        private readonly Queue<T> _queue;
        private readonly int _capacity;
        private readonly int _timeoutMs;
        private long _lastEnqueueTime;

        public FixedSizeQueue(int capacity, int timeoutMs = 1000)
        {
            _capacity = capacity;
            _timeoutMs = timeoutMs;
            _queue = new Queue<T>(capacity);
        }

        public void Enqueue(T item, long time)
        {
            // Because _lastEnqueueTime starts at 0, the first enqueue also clears the queue if its
            // time is past the timeout, which is harmless on an empty queue.
            if (time - _lastEnqueueTime > _timeoutMs)
            {
                _queue.Clear();
            }

            if (_queue.Count == _capacity)
            {
                _queue.Dequeue();
            }

            _queue.Enqueue(item);
            _lastEnqueueTime = time;
        }

        public IEnumerable<T> GetElements()
        {
            return _queue.AsEnumerable();
        }

        public bool IsFull()
        {
            return _queue.Count == _capacity;
        }

        public void Clear()
        {
            _queue.Clear();
            _lastEnqueueTime = 0;
        }
    }
}
