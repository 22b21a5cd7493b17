using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Text;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Storage.CloudFilters
{
	/// <summary>
	/// <para>A cloud provider connection identifier, received as an out parameter from CfConnectSyncRoot.</para>
	/// </summary>

	[DebuggerDisplay("{Value}")]
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	public readonly struct CF_CONNECTION_KEY : IEquatable<CF_CONNECTION_KEY>
	{
		/// <summary>
		/// <para>A cloud provider connection identifier, received as an out parameter from CfConnectSyncRoot.</para>
		/// </summary>

		public readonly long Value;

		/// <summary>
		/// Initializes a new instance of the <see cref="CF_CONNECTION_KEY"/> struct.
		/// </summary>
		/// <param name="value">
		/// <para>A cloud provider connection identifier, received as an out parameter from CfConnectSyncRoot.</para>
		/// </param>
		public CF_CONNECTION_KEY(long value) => Value = value;

		/// <summary>
		/// Returns the value of the <see cref="CF_CONNECTION_KEY"/> struct.
		/// </summary>
		/// <param name="value"><see cref="CF_CONNECTION_KEY"/> struct to get the value of.</param>
		public static implicit operator long(CF_CONNECTION_KEY value) => value.Value;

		/// <summary>
		/// Returns a new instance of <see cref="CF_CONNECTION_KEY"/> struct.
		/// </summary>
		/// <param name="value">Value to create the struct from.</param>
		public static explicit operator CF_CONNECTION_KEY(long value) => new CF_CONNECTION_KEY(value);

		/// <summary>
		/// Implements the operator ==.
		/// </summary>
		/// <param name="left">Left hand side of the comparison.</param>
		/// <param name="right">Right hand side of the comparison.</param>
		/// <returns>The result of the operator.</returns>
		public static bool operator ==(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => left.Value == right.Value;

		/// <summary>
		/// Implements the operator !=.
		/// </summary>
		/// <param name="left">Left hand side of the comparison.</param>
		/// <param name="right">Right hand side of the comparison.</param>
		/// <returns>The result of the operator.</returns>
		public static bool operator !=(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => !(left == right);

		/// <inheritdoc/>
		public bool Equals(CF_CONNECTION_KEY other) => Value == other.Value;

		public override bool Equals(object? obj) => obj is CF_CONNECTION_KEY other && Equals(other);

		public override int GetHashCode() => Value.GetHashCode();

		/// <inheritdoc/>
		public override string ToString() => $"0x{Value:x}";
	}
}
