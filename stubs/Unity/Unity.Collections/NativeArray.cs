// Stand-in for the Unity engine (Unity.Collections): NativeArray<T> over a managed array, allocator enums,
// job-safety attributes and UnsafeUtility.SizeOf.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
	public enum Allocator
	{
		Invalid = 0,
		None = 1,
		Temp = 2,
		TempJob = 3,
		Persistent = 4,
	}

	public enum NativeArrayOptions
	{
		UninitializedMemory = 0,
		ClearMemory = 1,
	}

	public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
	{
		T[] m_Buffer;

		/// <summary>
		/// The allocator and options are ignored here, so the buffer is always cleared and Invalid
		/// or None raise no error, whereas Unity rejects Invalid and None.
		/// </summary>
		public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
		{
			if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
			m_Buffer = new T[length];
		}
		public NativeArray(T[] array, Allocator allocator)
		{
			if (array == null) throw new ArgumentNullException(nameof(array));
			m_Buffer = (T[])array.Clone();
		}
		public NativeArray(NativeArray<T> array, Allocator allocator)
		{
			m_Buffer = array.ToArray();
		}

		public int Length => m_Buffer?.Length ?? 0;
		public bool IsCreated => m_Buffer != null;

		public T this[int index]
		{
			get
			{
				if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
				return m_Buffer[index];
			}
			set
			{
				if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
				m_Buffer[index] = value;
			}
		}

		public void Dispose()
		{
			if (m_Buffer == null) throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
			m_Buffer = null;
		}

		public void CopyFrom(T[] array)
		{
			if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
			Array.Copy(array, m_Buffer, array.Length);
		}
		public void CopyFrom(NativeArray<T> array) => CopyFrom(array.m_Buffer);
		public void CopyTo(T[] array) => Array.Copy(m_Buffer, array, Length);
		public T[] ToArray() => m_Buffer == null ? new T[0] : (T[])m_Buffer.Clone();

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? new T[0])).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
		public override bool Equals(object obj) => obj is NativeArray<T> a && Equals(a);
		public override int GetHashCode() => m_Buffer?.GetHashCode() ?? 0;
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class ReadOnlyAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
	public sealed class WriteOnlyAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
	{
	}
}

namespace Unity.Collections.LowLevel.Unsafe
{
	public static class UnsafeUtility
	{
		/// <summary>
		/// Marshal.SizeOf gives the marshaled size, so bool counts 4 bytes here against 1 byte in
		/// Unity's UnsafeUtility.SizeOf.
		/// </summary>
		public static int SizeOf<T>() where T : struct => Marshal.SizeOf(typeof(T));
		public static int SizeOf(Type type) => Marshal.SizeOf(type);
	}
}
