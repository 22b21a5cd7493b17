using global::System;
using global::System.Diagnostics;
using global::System.Runtime.InteropServices;

// Win32 handle, result and string types from minwindef.h, winnt.h and winerror.h, in the shape
// the CsWin32 generator gives them: blittable one-field structs that cross into native code as
// the plain Windows type (BOOL/HRESULT/NTSTATUS = 32-bit int, HANDLE and strings = pointer).
namespace Windows.Win32.Foundation
{
	/// <summary>Win32 BOOL: a 32-bit integer, nonzero meaning true.</summary>
	[DebuggerDisplay("{Value}")]
	public readonly struct BOOL
	{
		public readonly int Value;

		public BOOL(int value) => Value = value;

		public static implicit operator bool(BOOL value) => value.Value != 0;
	}

	/// <summary>A Win32 object handle (HANDLE, pointer-sized).</summary>
	[DebuggerDisplay("{Value}")]
	public readonly struct HANDLE
	{
		public readonly IntPtr Value;

		public HANDLE(IntPtr value) => Value = value;

		public static implicit operator IntPtr(HANDLE value) => value.Value;

		public static explicit operator HANDLE(IntPtr value) => new HANDLE(value);
	}

	/// <summary>A COM/Win32 HRESULT: negative values are failures.</summary>
	[DebuggerDisplay("{Value}")]
	public readonly struct HRESULT
	{
		public readonly int Value;

		public HRESULT(int value) => Value = value;

		public static explicit operator HRESULT(int value) => new HRESULT(value);
	}

	/// <summary>An NT status code (NTSTATUS, 32-bit).</summary>
	[DebuggerDisplay("{Value}")]
	public readonly struct NTSTATUS
	{
		public readonly int Value;

		public NTSTATUS(int value) => Value = value;

		public static explicit operator NTSTATUS(int value) => new NTSTATUS(value);
	}

	/// <summary>A pointer to a constant, null-terminated UTF-16 string (PCWSTR).</summary>
	[DebuggerDisplay("{ToString()}")]
	public readonly unsafe struct PCWSTR
	{
		public readonly char* Value;

		public PCWSTR(char* value) => Value = value;

		public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

		/// <summary>The string up to its terminating null, or null for a null pointer.</summary>
		public override string? ToString() => Value is null ? null : new string(Value);
	}

	/// <summary>A pointer to a null-terminated UTF-16 string (PWSTR).</summary>
	[DebuggerDisplay("{ToString()}")]
	public readonly unsafe struct PWSTR
	{
		public readonly char* Value;

		public PWSTR(char* value) => Value = value;

		public override string? ToString() => Value is null ? null : new string(Value);
	}
}
