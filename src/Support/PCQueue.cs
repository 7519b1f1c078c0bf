using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A producer-consumer queue: one worker thread hands the items, in the order they came, to
    /// onDequeued.
    /// </summary>
    public class PCQueue<T> : SOLNOTECBaseObject, IDisposable
    {
        private readonly Queue<T> _items = new Queue<T>();                                // the items waiting
        private readonly string _name;
        private readonly int _capacity;                                                   // how many may wait
        private bool _disposed;

        public Action<T> onDequeued;                                                      // the work done with each item

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            _name = name;
            _capacity = capacity;

            new Thread(Work) { Name = name, Priority = priority, IsBackground = true }.Start();
        }

        public bool TryEnqueue(T item)                                                    // false when full or disposed
        {
            lock (_items)
            {
                if (_disposed || _items.Count >= _capacity)
                    return false;

                _items.Enqueue(item);
                Monitor.Pulse(_items);
                return true;
            }
        }

        private void Work()
        {
            while (true)
            {
                T item;

                lock (_items)
                {
                    while (!_disposed && _items.Count == 0)
                        Monitor.Wait(_items);

                    if (_disposed)
                        return;

                    item = _items.Dequeue();
                }

                try { onDequeued?.Invoke(item); }
                catch (Exception e) { onException?.Invoke("while dequeuing in " + _name, e); }
            }
        }

        public void Dispose()                                                             // drop what is waiting and end the worker
        {
            lock (_items)
            {
                _disposed = true;
                _items.Clear();
                Monitor.PulseAll(_items);
            }
        }
    }
}
