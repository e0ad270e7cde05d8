using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>
    /// Reuses the big arrays across chunks. Avoiding the fresh allocation of each
    /// remesh avoids demanding uncommitted memory from the OS and page faults on touch.
    /// Unity's managed heap doesn't compact, old arrays accumulate and stay resident.
    /// The pool caps at 50MB, if full the arrays are left to the GC. It is a net effect
    /// since the large cache no longer accumulates pages.
    /// </summary>
    internal static class ArrayPool<T>
    {
        // Bins by capacity class: every 4 steps per doubling (256, 320, 384, 448,
        // 512, 640, ...), so up to 25% idle missing a capacity instead of 100%.
        const int MinShift = 8;
        const int Classes = 96;
        /// <summary>
        /// Class 0 holds everything up to 256 elements; each later class is one quarter-octave
        /// step, so 96 classes reach far past typical mesh sizes.
        /// </summary>
        static readonly Stack<T[]>[] _bins = new Stack<T[]>[Classes];
        /// <summary>
        /// Element size in bytes, used only for the byte budget and the statistics.
        /// </summary>
        static readonly int ElemBytes = Marshal.SizeOf(typeof(T));
        static long _kept;
        public static long KeptBytes => _kept * ElemBytes;

        static ArrayPool()
        {
            for (int i = 0; i < Classes; i++) _bins[i] = new Stack<T[]>();
        }

        public static readonly long[] Requests = new long[Classes];
        public static readonly long[] Misses = new long[Classes];
        public static long DroppedBytes;

        /// <summary>
        /// Inverse of Class: the exact capacity stored in bin c. Class 1 is 5&lt;&lt;6 = 320, class
        /// 4 is 8&lt;&lt;6 = 512, class 5 is 5&lt;&lt;7 = 640.
        /// </summary>
        static int SizeOfClass(int c)
        {
            if (c == 0) return 1 << MinShift;
            int k = c - 1, mag = MinShift + k / 4;
            return ((k % 4) + 5) << (mag - 2);
        }
        /// <summary>
        /// Lists the n classes with the most misses as "size misses/requests", then zeroes both
        /// counters, so each call covers the period since the last one.
        /// </summary>
        public static string TopMisses(int n)
        {
            var sb = new System.Text.StringBuilder();
            var used = new bool[Classes];
            for (int i = 0; i < n; i++)
            {
                int best = -1;
                for (int c = 0; c < Classes; c++)
                    if (!used[c] && Misses[c] > 0 && (best < 0 || Misses[c] > Misses[best])) best = c;
                if (best < 0) break;
                used[best] = true;
                long kb = (long)SizeOfClass(best) * ElemBytes / 1024;
                sb.Append(i > 0 ? ", " : "")
                    .Append(kb >= 1024 ? string.Format("{0:0.#} MB", kb / 1024.0) : string.Format("{0} KB", kb))
                    .Append(' ').Append(Misses[best]).Append('/').Append(Requests[best]);
            }
            Array.Clear(Requests, 0, Classes);
            Array.Clear(Misses, 0, Classes);
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// Rounds n up to a quarter of its power of two. For n = 300, mag = 8 and step = 64, so
        /// size is 320 in class 1. For n = 513, mag = 9 and step = 128, so size is 640 in class 5.
        /// </summary>
        static int Class(int n, out int size)
        {
            if (n <= (1 << MinShift)) { size = 1 << MinShift; return 0; }
            int mag = 31 - LeadingZeros((uint)(n - 1));
            int step = 1 << (mag - 2);
            int steps = (n + step - 1) / step;
            size = steps * step;
            return (mag - MinShift) * 4 + (steps - 4);
        }
        static int LeadingZeros(uint x) { int n = 0; if (x == 0) return 32; while ((x & 0x80000000u) == 0) { x <<= 1; n++; } return n; }

        public static T[] Rent(int n)
        {
            int c = Class(n, out int size);
            // Requests past the last class bypass the pool with an exact-length array. Return
            // later rejects it because its length is not a class size.
            if (c >= Classes) { PackedMesh.Count((long)n * ElemBytes); return new T[n]; }
            Interlocked.Increment(ref Requests[c]);
            var bin = _bins[c];
            lock (bin)
            {
                if (bin.Count > 0)
                {
                    var a = bin.Pop();
                    // _kept and PoolBudget.Kept must fall by the same amount that Return added, or
                    // the budget drifts.
                    Interlocked.Add(ref _kept, -a.Length);
                    Interlocked.Add(ref PoolBudget.Kept, -(long)a.Length * ElemBytes);
                    Interlocked.Increment(ref PackedMesh.PoolHits);
                    return a;
                }
            }
            PackedMesh.Count((long)size * ElemBytes);
            Interlocked.Increment(ref PackedMesh.PoolMisses);
            Interlocked.Increment(ref Misses[c]);
            // A miss allocates the full class size, not n, so the array can go back into the same
            // bin. Callers must expect Length >= n.
            return new T[size];
        }

        /// <summary>Gives the array back for reuse. Must not be used after the
        /// Mesh has consumed it (the Mesh is immutable).</summary>
        public static void Return(T[] a)
        {
            if (a == null) return;
            int c = Class(a.Length, out int size);
            // Only arrays whose length exactly equals a class size are pooled; any other length is
            // left to the GC.
            if (c >= Classes || size != a.Length) return;
            long bytes = (long)a.Length * ElemBytes;
            // Reserve first, then undo if over 48 MiB. This keeps the shared budget exact under
            // concurrent returns without a lock.
            if (Interlocked.Add(ref PoolBudget.Kept, bytes) > PoolBudget.MaxBytes)
            {
                Interlocked.Add(ref PoolBudget.Kept, -bytes);
                Interlocked.Add(ref DroppedBytes, bytes);
                return;
            }
            var bin = _bins[c];
            lock (bin) bin.Push(a);
            Interlocked.Add(ref _kept, a.Length);
        }
    }
}
