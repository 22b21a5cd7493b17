using global::System;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

// Credential Manager types from wincred.h, in the generator's names.
namespace Windows.Win32.Security.Credentials
{
	/// <summary>CREDENTIALW (80 bytes): read by CredWriteW, returned (and freed by CredFree) from CredReadW.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct CREDENTIALW
	{
		public CRED_FLAGS Flags;
		public CRED_TYPE Type;
		public PWSTR TargetName;
		public PWSTR Comment;
		public global::System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
		public uint CredentialBlobSize;
		public byte* CredentialBlob;
		public CRED_PERSIST Persist;
		public uint AttributeCount;
		public CREDENTIAL_ATTRIBUTEW* Attributes;
		public PWSTR TargetAlias;
		public PWSTR UserName;
	}

	/// <summary>CREDENTIAL_ATTRIBUTEW (24 bytes).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct CREDENTIAL_ATTRIBUTEW
	{
		public PWSTR Keyword;
		public uint Flags;
		public uint ValueSize;
		public byte* Value;
	}

	/// <summary>CRED_FLAG_* bits of CREDENTIALW.Flags; none are set here.</summary>
	[Flags]
	public enum CRED_FLAGS : uint
	{
	}

	public enum CRED_TYPE : uint
	{
		CRED_TYPE_GENERIC = 1,
	}

	public enum CRED_PERSIST : uint
	{
		CRED_PERSIST_NONE = 0,
		CRED_PERSIST_SESSION = 1,
		CRED_PERSIST_LOCAL_MACHINE = 2,
		CRED_PERSIST_ENTERPRISE = 3,
	}
}
