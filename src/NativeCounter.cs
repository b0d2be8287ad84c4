using System.Threading;
using Unity.Collections;

/// <summary>
/// A counter that jobs running in parallel can increment through its Concurrent view. Copies of a
/// counter, and their Concurrent views, share one count.
/// </summary>
public struct NativeCounter
{
    private int[] _count;

    public NativeCounter(Allocator allocator)
    {
        _count = new int[1];
    }

    public int Count
    {
        get => _count[0];
        set => _count[0] = value;
    }

    public void Dispose()
    {
        _count = null;
    }

    public static implicit operator Concurrent(NativeCounter counter)
    {
        return new Concurrent(counter._count);
    }

    public struct Concurrent
    {
        private readonly int[] _count;

        internal Concurrent(int[] count)
        {
            _count = count;
        }

        public void Increment()
        {
            Interlocked.Increment(ref _count[0]);
        }
    }
}
