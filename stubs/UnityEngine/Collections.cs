// Stand-in for the Unity.Collections and Unity.Jobs packages (NativeArray, Allocator, ReadOnly, JobHandle), for
// building and running WeatherOverhaul off the engine. A NativeArray is backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            // Allocator and options are ignored: the managed array always starts cleared, even for
            // UninitializedMemory, which in Unity leaves the contents undefined.
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Array = (T[])array.Clone();
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            m_Array = (T[])array.Buffer.Clone();
        }

        T[] Buffer => m_Array ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public bool IsCreated => m_Array != null;

        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        public void Dispose()
        {
            if (m_Array == null) throw new ObjectDisposedException("The NativeArray has already been deallocated.");
            // Only this copy loses its array, so other copies of the struct keep working, unlike
            // Unity, where safety checks make every copy throw after Dispose.
            m_Array = null;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, Buffer, array.Length);
        }

        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.Buffer);

        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(Buffer, array, array.Length);
        }

        public T[] ToArray() => (T[])Buffer.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    // The plug-in imports this namespace; the stand-in needs nothing from it yet.
    public static class NativeArrayUnsafeUtility
    {
    }
}

namespace Unity.Jobs
{
    // A job's handle. Work handed in runs on Complete (at most once); default is an already finished job.
    public struct JobHandle
    {
        sealed class Work
        {
            public Action Run;
        }

        readonly Work m_Work;

        internal JobHandle(Action run)
        {
            m_Work = new Work { Run = run };
        }

        /// <summary>
        /// Work runs on the caller's thread only inside Complete, so this stays false until then;
        /// in Unity a scheduled job runs on worker threads and can finish by itself.
        /// </summary>
        public bool IsCompleted => m_Work?.Run == null;

        public void Complete()
        {
            if (m_Work?.Run == null) return;
            Action run = m_Work.Run;
            m_Work.Run = null;
            run();
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => new JobHandle(() =>
        {
            job0.Complete();
            job1.Complete();
        });
    }
}
