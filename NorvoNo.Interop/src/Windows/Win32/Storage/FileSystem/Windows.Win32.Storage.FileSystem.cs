using global::System;
using global::System.Runtime.InteropServices;

// File system types from winbase.h/fileapi.h/winnt.h, in the generator's names.
namespace Windows.Win32.Storage.FileSystem
{
	/// <summary>FILE_BASIC_INFO (40 bytes): times as FILETIME ticks, then the attribute bits.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FILE_BASIC_INFO
	{
		public long CreationTime;
		public long LastAccessTime;
		public long LastWriteTime;
		public long ChangeTime;
		public uint FileAttributes;
	}

	[Flags]
	public enum FILE_FLAGS_AND_ATTRIBUTES : uint
	{
		FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
		FILE_ATTRIBUTE_NORMAL = 0x00000080,
		FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
	}

	[Flags]
	public enum FILE_ACCESS_RIGHTS : uint
	{
		FILE_READ_ATTRIBUTES = 0x00000080,
	}

	[Flags]
	public enum FILE_SHARE_MODE : uint
	{
		FILE_SHARE_NONE = 0,
		FILE_SHARE_READ = 0x00000001,
		FILE_SHARE_WRITE = 0x00000002,
		FILE_SHARE_DELETE = 0x00000004,
	}

	public enum FILE_CREATION_DISPOSITION : uint
	{
		OPEN_EXISTING = 3,
	}
}
