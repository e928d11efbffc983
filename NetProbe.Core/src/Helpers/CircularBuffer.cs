/*
 * Fixed-size ring that keeps the newest items and overwrites the oldest once full. GetAll yields
 * them oldest first.
 */
namespace NetProbe.Core.Helpers;

public class CircularBuffer<T>
{
    private readonly T[] _buffer;
    private int _head;

    public int Count { get; private set; }
    public int Capacity => _buffer.Length;

    public CircularBuffer(int capacity) => _buffer = new T[capacity];

    public void Add(T item)
    {
        _buffer[_head] = item;
        // With capacity 3, head moves 0,1,2,0, so the fourth item replaces the first.
        _head = (_head + 1) % Capacity;
        if (Count < Capacity) Count++;
    }

    public void Clear()
    {
        _head = 0;
        Count = 0;
    }

    public IEnumerable<T> GetAll()
    {
        if (Count < Capacity)
        {
            for (int i = 0; i < Count; i++)
                yield return _buffer[i];
        }
        else
        {
            // Once full, head points at the oldest slot, so reading starts there.
            for (int i = 0; i < Capacity; i++)
                yield return _buffer[(_head + i) % Capacity];
        }
    }
}
