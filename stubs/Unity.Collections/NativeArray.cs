// Stand-in for the Unity engine: NativeArray over a managed array. No native memory here.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _array;
        private int _start;
        private int _length;

        // Managed memory is always cleared, whatever the options say.
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            _array = new T[length];
            _start = 0;
            _length = length;
        }

        public bool IsCreated => _array != null;
        public int Length => _length;

        public T this[int index]
        {
            get => _array[_start + Check(index)];
            set => _array[_start + Check(index)] = value;
        }

        private int Check(int index) { return (uint)index < (uint)_length ? index : throw new IndexOutOfRangeException(); }

        // A view onto the same memory.
        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (length > 0) Check(start + length - 1);
            return new NativeArray<T> { _array = _array, _start = _start + start, _length = length };
        }

        public void Dispose()
        {
            _array = null;
            _length = 0;
        }
    }
}
