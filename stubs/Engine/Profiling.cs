// Stand-in for UnityEngine.Profiling.Profiler: memory figures of this process (managed heap, working set) and
// the size of the data an engine object holds.
using System;
using System.Reflection;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Environment.WorkingSet;

        /// <summary>Nothing is drawn here, so the graphics driver holds nothing.</summary>
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;

        /// <summary>Bytes in the arrays the object holds (pixels, vertices...) plus a small header.</summary>
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o == null) return 0;
            long size = 64;
            for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.FieldType.IsArray) continue;
                    if (f.GetValue(o) is Array a)
                    {
                        Type et = a.GetType().GetElementType();
                        try { size += et.IsPrimitive ? Buffer.ByteLength(a) : (long)a.Length * (et.IsValueType ? System.Runtime.InteropServices.Marshal.SizeOf(et) : IntPtr.Size); }
                        catch (ArgumentException) { size += (long)a.Length * IntPtr.Size; }
                    }
                }
            return size;
        }
    }
}
