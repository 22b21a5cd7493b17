using global::System;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

// Cloud Files API types from cfapi.h, in the generator's names. Structures keep the native x64
// layout (sizes noted per type); union members the code never touches are declared only so the
// union has its full native size. CORRELATION_VECTOR, CF_SYNC_STATUS and CF_PROCESS_INFO are only
// ever passed by pointer here, so those fields are plain void*.
namespace Windows.Win32.Storage.CloudFilters
{
	/// <summary>CF_CALLBACK: the provider callback cldapi calls for each registered callback type.</summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public unsafe delegate void CF_CALLBACK(CF_CALLBACK_INFO* CallbackInfo, CF_CALLBACK_PARAMETERS* CallbackParameters);

	/// <summary>CF_CALLBACK_REGISTRATION (16 bytes): one entry of the table passed to CfConnectSyncRoot.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CF_CALLBACK_REGISTRATION
	{
		public CF_CALLBACK_TYPE Type;
		/// <summary>
		/// This field is marshalled as a native function pointer that does not keep the delegate
		/// alive. The delegate instance must stay referenced for as long as the sync root is
		/// connected.
		/// </summary>
		public CF_CALLBACK Callback;
	}

	/// <summary>CF_CALLBACK_INFO (152 bytes): written by cldapi, common to every callback.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct CF_CALLBACK_INFO
	{
		public uint StructSize;
		public CF_CONNECTION_KEY ConnectionKey;
		public void* CallbackContext;
		/// <summary>
		/// The strings and identity buffers belong to cldapi, so anything needed after the callback
		/// returns has to be copied first.
		/// </summary>
		public PCWSTR VolumeGuidName;
		public PCWSTR VolumeDosName;
		public uint VolumeSerialNumber;
		public long SyncRootFileId;
		public void* SyncRootIdentity;
		public uint SyncRootIdentityLength;
		public long FileId;
		public long FileSize;
		/// <summary>
		/// These bytes are the FileIdentity that was stored with the placeholder when it was
		/// created.
		/// </summary>
		public void* FileIdentity;
		public uint FileIdentityLength;
		/// <summary>
		/// This path on the volume has no drive part; joined to VolumeDosName (for example "C:") it
		/// gives the full path.
		/// </summary>
		public PCWSTR NormalizedPath;
		public long TransferKey;
		/// <summary>
		/// PriorityHint is one byte followed by seven padding bytes, which puts CorrelationVector
		/// at offset 128.
		/// </summary>
		public byte PriorityHint;
		/// <summary>CORRELATION_VECTOR*</summary>
		public void* CorrelationVector;
		/// <summary>CF_PROCESS_INFO*</summary>
		public void* ProcessInfo;
		public long RequestKey;
	}

	/// <summary>CF_CALLBACK_PARAMETERS (64 bytes): written by cldapi, the union member matches the callback type.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CF_CALLBACK_PARAMETERS
	{
		public uint ParamSize;
		/// <summary>
		/// The union starts at offset 8 after four padding bytes. Its 56-byte size comes from
		/// FetchData, the largest member, so 8 + 56 = 64.
		/// </summary>
		public _Anonymous_e__Union Anonymous;

		/// <summary>
		/// Every member overlays offset 0, and only the member matching the callback type carries
		/// meaning.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct _Anonymous_e__Union
		{
			[FieldOffset(0)] public _Cancel_e__Struct Cancel;
			[FieldOffset(0)] public _FetchData_e__Struct FetchData;
			[FieldOffset(0)] public _ValidateData_e__Struct ValidateData;
			[FieldOffset(0)] public _FetchPlaceholders_e__Struct FetchPlaceholders;
			[FieldOffset(0)] public _OpenCompletion_e__Struct OpenCompletion;
			[FieldOffset(0)] public _CloseCompletion_e__Struct CloseCompletion;
			[FieldOffset(0)] public _Dehydrate_e__Struct Dehydrate;
			[FieldOffset(0)] public _DehydrateCompletion_e__Struct DehydrateCompletion;
			[FieldOffset(0)] public _Delete_e__Struct Delete;
			[FieldOffset(0)] public _DeleteCompletion_e__Struct DeleteCompletion;
			[FieldOffset(0)] public _Rename_e__Struct Rename;
			[FieldOffset(0)] public _RenameCompletion_e__Struct RenameCompletion;

			[StructLayout(LayoutKind.Sequential)]
			public struct _Cancel_e__Struct
			{
				/// <summary>CF_CALLBACK_CANCEL_FLAGS</summary>
				public int Flags;
				public long FileOffset;
				public long Length;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _FetchData_e__Struct
			{
				/// <summary>CF_CALLBACK_FETCH_DATA_FLAGS</summary>
				public int Flags;
				/// <summary>
				/// The required range is what the blocked reader waits for. The optional range may
				/// be sent in the same answer.
				/// </summary>
				public long RequiredFileOffset;
				public long RequiredLength;
				public long OptionalFileOffset;
				public long OptionalLength;
				public long LastDehydrationTime;
				public CF_CALLBACK_DEHYDRATION_REASON LastDehydrationReason;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _ValidateData_e__Struct
			{
				/// <summary>CF_CALLBACK_VALIDATE_DATA_FLAGS</summary>
				public int Flags;
				public long RequiredFileOffset;
				public long RequiredLength;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _FetchPlaceholders_e__Struct
			{
				/// <summary>CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS</summary>
				public int Flags;
				public PCWSTR Pattern;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _OpenCompletion_e__Struct
			{
				/// <summary>CF_CALLBACK_OPEN_COMPLETION_FLAGS</summary>
				public int Flags;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _CloseCompletion_e__Struct
			{
				public CF_CALLBACK_CLOSE_COMPLETION_FLAGS Flags;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _Dehydrate_e__Struct
			{
				public CF_CALLBACK_DEHYDRATE_FLAGS Flags;
				public CF_CALLBACK_DEHYDRATION_REASON Reason;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _DehydrateCompletion_e__Struct
			{
				public CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS Flags;
				public CF_CALLBACK_DEHYDRATION_REASON Reason;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _Delete_e__Struct
			{
				public CF_CALLBACK_DELETE_FLAGS Flags;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _DeleteCompletion_e__Struct
			{
				/// <summary>CF_CALLBACK_DELETE_COMPLETION_FLAGS</summary>
				public int Flags;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _Rename_e__Struct
			{
				public CF_CALLBACK_RENAME_FLAGS Flags;
				public PCWSTR TargetPath;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _RenameCompletion_e__Struct
			{
				/// <summary>CF_CALLBACK_RENAME_COMPLETION_FLAGS</summary>
				public int Flags;
				public PCWSTR SourcePath;
			}
		}
	}

	/// <summary>CF_OPERATION_INFO (48 bytes): which request CfExecute answers.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct CF_OPERATION_INFO
	{
		/// <summary>
		/// StructSize is 48 here. ConnectionKey, TransferKey and RequestKey are copied from the
		/// CF_CALLBACK_INFO of the request being answered.
		/// </summary>
		public uint StructSize;
		public CF_OPERATION_TYPE Type;
		public CF_CONNECTION_KEY ConnectionKey;
		public long TransferKey;
		/// <summary>const CORRELATION_VECTOR*</summary>
		public void* CorrelationVector;
		/// <summary>const CF_SYNC_STATUS*</summary>
		public void* SyncStatus;
		public long RequestKey;
	}

	/// <summary>CF_OPERATION_PARAMETERS (48 bytes): the answer CfExecute sends, by operation type.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CF_OPERATION_PARAMETERS
	{
		/// <summary>
		/// cfapi's CF_SIZE_OF_OP_PARAM is the member's offset plus its size, for example 8 + 32 =
		/// 40 for TransferData. RetrieveData, at 40 bytes, sets the 48-byte total.
		/// </summary>
		public uint ParamSize;
		public _Anonymous_e__Union Anonymous;

		[StructLayout(LayoutKind.Explicit)]
		public struct _Anonymous_e__Union
		{
			[FieldOffset(0)] public _TransferData_e__Struct TransferData;
			[FieldOffset(0)] public _RetrieveData_e__Struct RetrieveData;
			[FieldOffset(0)] public _AckData_e__Struct AckData;
			[FieldOffset(0)] public _RestartHydration_e__Struct RestartHydration;
			[FieldOffset(0)] public _TransferPlaceholders_e__Struct TransferPlaceholders;
			[FieldOffset(0)] public _AckDehydrate_e__Struct AckDehydrate;
			[FieldOffset(0)] public _AckRename_e__Struct AckRename;
			[FieldOffset(0)] public _AckDelete_e__Struct AckDelete;

			[StructLayout(LayoutKind.Sequential)]
			public unsafe struct _TransferData_e__Struct
			{
				/// <summary>CF_OPERATION_TRANSFER_DATA_FLAGS</summary>
				public int Flags;
				/// <summary>
				/// A failure status here fails the pending read instead of supplying data.
				/// </summary>
				public NTSTATUS CompletionStatus;
				public void* Buffer;
				/// <summary>
				/// Offset must be a multiple of 4096. Length must be one too unless the range ends
				/// at end of file.
				/// </summary>
				public long Offset;
				public long Length;
			}

			[StructLayout(LayoutKind.Sequential)]
			public unsafe struct _RetrieveData_e__Struct
			{
				/// <summary>CF_OPERATION_RETRIEVE_DATA_FLAGS</summary>
				public int Flags;
				public void* Buffer;
				public long Offset;
				public long Length;
				/// <summary>
				/// CfExecute writes the number of bytes actually read into ReturnedLength.
				/// </summary>
				public long ReturnedLength;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _AckData_e__Struct
			{
				/// <summary>CF_OPERATION_ACK_DATA_FLAGS</summary>
				public int Flags;
				public NTSTATUS CompletionStatus;
				public long Offset;
				public long Length;
			}

			[StructLayout(LayoutKind.Sequential)]
			public unsafe struct _RestartHydration_e__Struct
			{
				/// <summary>CF_OPERATION_RESTART_HYDRATION_FLAGS</summary>
				public int Flags;
				public CF_FS_METADATA* FsMetadata;
				public void* FileIdentity;
				public uint FileIdentityLength;
			}

			[StructLayout(LayoutKind.Sequential)]
			public unsafe struct _TransferPlaceholders_e__Struct
			{
				public CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS Flags;
				public NTSTATUS CompletionStatus;
				public long PlaceholderTotalCount;
				public CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray;
				public uint PlaceholderCount;
				/// <summary>
				/// CfExecute writes back how many entries of PlaceholderArray were processed.
				/// </summary>
				public uint EntriesProcessed;
			}

			[StructLayout(LayoutKind.Sequential)]
			public unsafe struct _AckDehydrate_e__Struct
			{
				public CF_OPERATION_ACK_DEHYDRATE_FLAGS Flags;
				public NTSTATUS CompletionStatus;
				public void* FileIdentity;
				public uint FileIdentityLength;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _AckRename_e__Struct
			{
				/// <summary>CF_OPERATION_ACK_RENAME_FLAGS</summary>
				public int Flags;
				public NTSTATUS CompletionStatus;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct _AckDelete_e__Struct
			{
				/// <summary>CF_OPERATION_ACK_DELETE_FLAGS</summary>
				public int Flags;
				public NTSTATUS CompletionStatus;
			}
		}
	}

	/// <summary>CF_PLACEHOLDER_CREATE_INFO (88 bytes): one entry of the CfCreatePlaceholders array.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct CF_PLACEHOLDER_CREATE_INFO
	{
		/// <summary>
		/// On x64, FsMetadata occupies offsets 8 to 56 and four padding bytes follow Result, which
		/// gives 88 bytes.
		/// </summary>
		public PCWSTR RelativeFileName;
		public CF_FS_METADATA FsMetadata;
		/// <summary>
		/// A FileIdentity blob may be at most 4096 bytes.
		/// </summary>
		public void* FileIdentity;
		public uint FileIdentityLength;
		public CF_PLACEHOLDER_CREATE_FLAGS Flags;
		/// <summary>
		/// Result and CreateUsn are written back for each entry, so a failure of one entry shows up
		/// in that entry.
		/// </summary>
		public HRESULT Result;
		public long CreateUsn;
	}

	/// <summary>CF_FS_METADATA (48 bytes): a placeholder's basic information and logical size.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CF_FS_METADATA
	{
		/// <summary>
		/// FILE_BASIC_INFO is four 8-byte times plus 4-byte attributes padded to 40 bytes, so 40 +
		/// 8 = 48.
		/// </summary>
		public FileSystem.FILE_BASIC_INFO BasicInfo;
		/// <summary>
		/// FileSize is the logical size shown before any data is hydrated.
		/// </summary>
		public long FileSize;
	}

	/// <summary>CF_FILE_RANGE (16 bytes).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CF_FILE_RANGE
	{
		public long StartingOffset;
		public long Length;
	}

	public enum CF_CALLBACK_TYPE
	{
		CF_CALLBACK_TYPE_FETCH_DATA = 0,
		CF_CALLBACK_TYPE_VALIDATE_DATA = 1,
		/// <summary>
		/// A cancel callback names its request by the same TransferKey as the FETCH_DATA it
		/// cancels.
		/// </summary>
		CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
		CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
		CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS = 4,
		CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5,
		CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION = 6,
		CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7,
		CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8,
		CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
		CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10,
		CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
		CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION = 12,
		/// <summary>
		/// NONE (-1) marks the last entry of a callback registration table.
		/// </summary>
		CF_CALLBACK_TYPE_NONE = -1,
	}

	public enum CF_OPERATION_TYPE
	{
		CF_OPERATION_TYPE_TRANSFER_DATA = 0,
		CF_OPERATION_TYPE_RETRIEVE_DATA = 1,
		CF_OPERATION_TYPE_ACK_DATA = 2,
		CF_OPERATION_TYPE_RESTART_HYDRATION = 3,
		CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4,
		CF_OPERATION_TYPE_ACK_DEHYDRATE = 5,
		CF_OPERATION_TYPE_ACK_DELETE = 6,
		CF_OPERATION_TYPE_ACK_RENAME = 7,
	}

	public enum CF_CALLBACK_DEHYDRATION_REASON
	{
		CF_CALLBACK_DEHYDRATION_REASON_NONE = 0,
		CF_CALLBACK_DEHYDRATION_REASON_USER_MANUAL = 1,
		CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_LOW_SPACE = 2,
		CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_INACTIVITY = 3,
		CF_CALLBACK_DEHYDRATION_REASON_SYSTEM_OS_UPGRADE = 4,
	}

	[Flags]
	public enum CF_CALLBACK_CLOSE_COMPLETION_FLAGS
	{
		CF_CALLBACK_CLOSE_COMPLETION_FLAG_DELETED = 1,
	}

	[Flags]
	public enum CF_CALLBACK_DELETE_FLAGS
	{
		CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 1,
		CF_CALLBACK_DELETE_FLAG_IS_UNDELETE = 2,
	}

	[Flags]
	public enum CF_CALLBACK_RENAME_FLAGS
	{
		CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 1,
	}

	[Flags]
	public enum CF_CALLBACK_DEHYDRATE_FLAGS
	{
		CF_CALLBACK_DEHYDRATE_FLAG_BACKGROUND = 1,
	}

	[Flags]
	public enum CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS
	{
		CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_BACKGROUND = 1,
		CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_DEHYDRATED = 2,
	}

	[Flags]
	public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS
	{
		CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE = 0,
		/// <summary>
		/// This flag marks the directory as fully populated, so FETCH_PLACEHOLDERS is not raised
		/// for it again.
		/// </summary>
		CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION = 2,
	}

	[Flags]
	public enum CF_OPERATION_ACK_DEHYDRATE_FLAGS
	{
		CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE = 0,
	}

	[Flags]
	public enum CF_PLACEHOLDER_CREATE_FLAGS
	{
		/// <summary>
		/// Placeholders created with this flag are already in sync and need no later
		/// CfSetInSyncState.
		/// </summary>
		CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2,
	}

	[Flags]
	public enum CF_CREATE_FLAGS
	{
		CF_CREATE_FLAG_NONE = 0,
	}

	[Flags]
	public enum CF_CONNECT_FLAGS
	{
		/// <summary>
		/// ProcessInfo in CF_CALLBACK_INFO is filled only when this flag is set at connect time.
		/// </summary>
		CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 2,
		CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4,
		/// <summary>
		/// With this flag, the provider's own reads of placeholders do not trigger hydration.
		/// </summary>
		CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 8,
	}

	[Flags]
	public enum CF_HYDRATE_FLAGS
	{
		CF_HYDRATE_FLAG_NONE = 0,
	}

	[Flags]
	public enum CF_DEHYDRATE_FLAGS
	{
		CF_DEHYDRATE_FLAG_BACKGROUND = 1,
	}

	[Flags]
	public enum CF_OPEN_FILE_FLAGS
	{
		CF_OPEN_FILE_FLAG_NONE = 0,
		CF_OPEN_FILE_FLAG_EXCLUSIVE = 1,
	}

	[Flags]
	public enum CF_CONVERT_FLAGS
	{
		CF_CONVERT_FLAG_MARK_IN_SYNC = 1,
	}

	[Flags]
	public enum CF_UPDATE_FLAGS
	{
		CF_UPDATE_FLAG_MARK_IN_SYNC = 0x2,
	}

	public enum CF_IN_SYNC_STATE
	{
		CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
		CF_IN_SYNC_STATE_IN_SYNC = 1,
	}

	[Flags]
	public enum CF_SET_IN_SYNC_FLAGS
	{
		CF_SET_IN_SYNC_FLAG_NONE = 0,
	}

	public enum CF_PIN_STATE
	{
		CF_PIN_STATE_UNSPECIFIED = 0,
		CF_PIN_STATE_PINNED = 1,
		CF_PIN_STATE_UNPINNED = 2,
		CF_PIN_STATE_EXCLUDED = 3,
		CF_PIN_STATE_INHERIT = 4,
	}

	[Flags]
	public enum CF_SET_PIN_FLAGS
	{
		CF_SET_PIN_FLAG_NONE = 0,
	}

	public enum CF_PLACEHOLDER_INFO_CLASS
	{
		CF_PLACEHOLDER_INFO_BASIC = 0,
		CF_PLACEHOLDER_INFO_STANDARD = 1,
	}

	public enum CF_SYNC_ROOT_INFO_CLASS
	{
		CF_SYNC_ROOT_INFO_BASIC = 0,
		CF_SYNC_ROOT_INFO_STANDARD = 1,
		CF_SYNC_ROOT_INFO_PROVIDER = 2,
	}
}
