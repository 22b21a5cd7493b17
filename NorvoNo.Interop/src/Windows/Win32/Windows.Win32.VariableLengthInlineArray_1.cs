using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Text;
using global::Windows.Win32;

namespace Windows.Win32
{
	/// <summary>
	/// <para>Defines a struct for inline array with variable length.</para>
	/// </summary>
	/// <typeparam name="T">Type of item in the array.</typeparam>
	public struct VariableLengthInlineArray<T>
		where T : unmanaged
	{
		/// <summary>
		/// Only e0 is declared; later elements lie past the struct in native memory.
		/// </summary>
		public T e0;

		/// <summary>
		/// No bounds check is made, so index must stay below the element count the native buffer
		/// actually holds.
		/// </summary>
		[UnscopedRef]
		public ref T this[int index]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ref Unsafe.Add(ref e0, index);
		}

		/// <summary>
		/// The length must not exceed the elements actually present after e0.
		/// </summary>
		[UnscopedRef]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Span<T> AsSpan(int length) => MemoryMarshal.CreateSpan(ref e0, length);
	}
}
