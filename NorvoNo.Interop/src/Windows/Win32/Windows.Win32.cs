using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using global::System.Text;
using global::System.Threading;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;

namespace Windows.Win32
{
	[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
	public static unsafe class PInvoke
	{
		[SupportedOSPlatform("windows5.1.2600")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("ADVAPI32.dll", EntryPoint = "CredDeleteW", ExactSpelling = true, SetLastError = true)]
		public static extern BOOL CredDelete(PCWSTR TargetName, Security.Credentials.CRED_TYPE Type, uint Flags);

		[SupportedOSPlatform("windows5.1.2600")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("ADVAPI32.dll", ExactSpelling = true)]
		public static extern void CredFree(void* Buffer);

		[SupportedOSPlatform("windows5.1.2600")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("ADVAPI32.dll", EntryPoint = "CredReadW", ExactSpelling = true, SetLastError = true)]
		public static extern BOOL CredRead(PCWSTR TargetName, Security.Credentials.CRED_TYPE Type, uint Flags, Security.Credentials.CREDENTIALW** Credential);

		[SupportedOSPlatform("windows5.1.2600")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("ADVAPI32.dll", EntryPoint = "CredWriteW", ExactSpelling = true, SetLastError = true)]
		public static extern BOOL CredWrite(Security.Credentials.CREDENTIALW* Credential, uint Flags);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern void CfCloseHandle(HANDLE FileHandle);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfConnectSyncRoot(PCWSTR SyncRootPath, [MarshalAs(UnmanagedType.LPArray)] Storage.CloudFilters.CF_CALLBACK_REGISTRATION[] CallbackTable, [global::System.Runtime.InteropServices.Optional] void* CallbackContext, Storage.CloudFilters.CF_CONNECT_FLAGS ConnectFlags, Storage.CloudFilters.CF_CONNECTION_KEY* ConnectionKey);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfConvertToPlaceholder(HANDLE FileHandle, [global::System.Runtime.InteropServices.Optional] void* FileIdentity, uint FileIdentityLength, Storage.CloudFilters.CF_CONVERT_FLAGS ConvertFlags, [global::System.Runtime.InteropServices.Optional] long* ConvertUsn, [global::System.Runtime.InteropServices.Optional] NativeOverlapped* Overlapped);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfCreatePlaceholders(PCWSTR BaseDirectoryPath, Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray, uint PlaceholderCount, Storage.CloudFilters.CF_CREATE_FLAGS CreateFlags, [global::System.Runtime.InteropServices.Optional] uint* EntriesProcessed);

		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfDehydratePlaceholder(HANDLE FileHandle, long StartingOffset, long Length, Storage.CloudFilters.CF_DEHYDRATE_FLAGS DehydrateFlags, [global::System.Runtime.InteropServices.Optional] NativeOverlapped* Overlapped);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfDisconnectSyncRoot(Storage.CloudFilters.CF_CONNECTION_KEY ConnectionKey);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfExecute(Storage.CloudFilters.CF_OPERATION_INFO* OpInfo, Storage.CloudFilters.CF_OPERATION_PARAMETERS* OpParams);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfGetPlaceholderInfo(HANDLE FileHandle, Storage.CloudFilters.CF_PLACEHOLDER_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, [global::System.Runtime.InteropServices.Optional] uint* ReturnedLength);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfGetSyncRootInfoByPath(PCWSTR FilePath, Storage.CloudFilters.CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, [global::System.Runtime.InteropServices.Optional] uint* ReturnedLength);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfGetTransferKey(HANDLE FileHandle, long* TransferKey);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfHydratePlaceholder(HANDLE FileHandle, long StartingOffset, long Length, Storage.CloudFilters.CF_HYDRATE_FLAGS HydrateFlags, [global::System.Runtime.InteropServices.Optional] NativeOverlapped* Overlapped);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfOpenFileWithOplock(PCWSTR FilePath, Storage.CloudFilters.CF_OPEN_FILE_FLAGS Flags, HANDLE* ProtectedHandle);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern void CfReleaseTransferKey(HANDLE FileHandle, long* TransferKey);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfReportProviderProgress(Storage.CloudFilters.CF_CONNECTION_KEY ConnectionKey, long TransferKey, long ProviderProgressTotal, long ProviderProgressCompleted);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfSetInSyncState(HANDLE FileHandle, Storage.CloudFilters.CF_IN_SYNC_STATE InSyncState, Storage.CloudFilters.CF_SET_IN_SYNC_FLAGS InSyncFlags, [global::System.Runtime.InteropServices.Optional] long* InSyncUsn);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfSetPinState(HANDLE FileHandle, Storage.CloudFilters.CF_PIN_STATE PinState, Storage.CloudFilters.CF_SET_PIN_FLAGS PinFlags, [global::System.Runtime.InteropServices.Optional] NativeOverlapped* Overlapped);

		[SupportedOSPlatform("windows10.0.16299")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("cldapi.dll", ExactSpelling = true)]
		public static extern HRESULT CfUpdatePlaceholder(HANDLE FileHandle, [global::System.Runtime.InteropServices.Optional] Storage.CloudFilters.CF_FS_METADATA* FsMetadata, [global::System.Runtime.InteropServices.Optional] void* FileIdentity, uint FileIdentityLength, [global::System.Runtime.InteropServices.Optional] Storage.CloudFilters.CF_FILE_RANGE* DehydrateRangeArray, uint DehydrateRangeCount, Storage.CloudFilters.CF_UPDATE_FLAGS UpdateFlags, [global::System.Runtime.InteropServices.Optional] long* UpdateUsn, [global::System.Runtime.InteropServices.Optional] NativeOverlapped* Overlapped);

		[SupportedOSPlatform("windows5.0")]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
		public static extern BOOL CloseHandle(HANDLE hObject);

		[SupportedOSPlatform("windows5.1.2600")]
		public static BOOL CredRead(string TargetName, Security.Credentials.CRED_TYPE Type, out Security.Credentials.CREDENTIALW* Credential)
		{
			fixed (Security.Credentials.CREDENTIALW** pCredential = &Credential)
			fixed (char* pTargetName = TargetName)
			{
				return CredRead(TargetName is null ? (PCWSTR)null : pTargetName, Type, 0u, pCredential);
			}
		}

		[SupportedOSPlatform("windows5.1.2600")]
		public static BOOL CredWrite(in Security.Credentials.CREDENTIALW Credential, uint Flags)
		{
			fixed (Security.Credentials.CREDENTIALW* pCredential = &Credential)
			{
				return CredWrite(pCredential, Flags);
			}
		}

		[SupportedOSPlatform("windows5.1.2600")]
		public static BOOL CredDelete(string TargetName, Security.Credentials.CRED_TYPE Type)
		{
			fixed (char* pTargetName = TargetName)
			{
				return CredDelete(TargetName is null ? (PCWSTR)null : pTargetName, Type, 0u);
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfConnectSyncRoot(string SyncRootPath, Storage.CloudFilters.CF_CALLBACK_REGISTRATION[] CallbackTable, void* CallbackContext, Storage.CloudFilters.CF_CONNECT_FLAGS ConnectFlags, Storage.CloudFilters.CF_CONNECTION_KEY* ConnectionKey)
		{
			fixed (char* pSyncRootPath = SyncRootPath)
			{
				return CfConnectSyncRoot(SyncRootPath is null ? (PCWSTR)null : pSyncRootPath, CallbackTable, CallbackContext, ConnectFlags, ConnectionKey);
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfExecute(in Storage.CloudFilters.CF_OPERATION_INFO OpInfo, ref Storage.CloudFilters.CF_OPERATION_PARAMETERS OpParams)
		{
			fixed (Storage.CloudFilters.CF_OPERATION_PARAMETERS* pOpParams = &OpParams)
			fixed (Storage.CloudFilters.CF_OPERATION_INFO* pOpInfo = &OpInfo)
			{
				return CfExecute(pOpInfo, pOpParams);
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfCreatePlaceholders(string BaseDirectoryPath, global::System.Span<Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO> PlaceholderArray, Storage.CloudFilters.CF_CREATE_FLAGS CreateFlags, uint* EntriesProcessed)
		{
			fixed (Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO* pPlaceholderArray = &PlaceholderArray.GetPinnableReference())
			fixed (char* pBaseDirectoryPath = BaseDirectoryPath)
			{
				return CfCreatePlaceholders(BaseDirectoryPath is null ? (PCWSTR)null : pBaseDirectoryPath, pPlaceholderArray, (uint)PlaceholderArray.Length, CreateFlags, EntriesProcessed);
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfHydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, Storage.CloudFilters.CF_HYDRATE_FLAGS HydrateFlags, NativeOverlapped* Overlapped)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfHydratePlaceholder((HANDLE)FileHandle.DangerousGetHandle(), StartingOffset, Length, HydrateFlags, Overlapped);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		public static HRESULT CfDehydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, Storage.CloudFilters.CF_DEHYDRATE_FLAGS DehydrateFlags, NativeOverlapped* Overlapped)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfDehydratePlaceholder((HANDLE)FileHandle.DangerousGetHandle(), StartingOffset, Length, DehydrateFlags, Overlapped);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfConvertToPlaceholder(SafeHandle FileHandle, void* FileIdentity, uint FileIdentityLength, Storage.CloudFilters.CF_CONVERT_FLAGS ConvertFlags, long* ConvertUsn, NativeOverlapped* Overlapped)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfConvertToPlaceholder((HANDLE)FileHandle.DangerousGetHandle(), FileIdentity, FileIdentityLength, ConvertFlags, ConvertUsn, Overlapped);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfSetInSyncState(SafeHandle FileHandle, Storage.CloudFilters.CF_IN_SYNC_STATE InSyncState, Storage.CloudFilters.CF_SET_IN_SYNC_FLAGS InSyncFlags, long* InSyncUsn)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfSetInSyncState((HANDLE)FileHandle.DangerousGetHandle(), InSyncState, InSyncFlags, InSyncUsn);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfGetPlaceholderInfo(SafeHandle FileHandle, Storage.CloudFilters.CF_PLACEHOLDER_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfGetPlaceholderInfo((HANDLE)FileHandle.DangerousGetHandle(), InfoClass, InfoBuffer, InfoBufferLength, ReturnedLength);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfGetSyncRootInfoByPath(string FilePath, Storage.CloudFilters.CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength)
		{
			fixed (char* pFilePath = FilePath)
			{
				return CfGetSyncRootInfoByPath(FilePath is null ? (PCWSTR)null : pFilePath, InfoClass, InfoBuffer, InfoBufferLength, ReturnedLength);
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfGetTransferKey(SafeHandle FileHandle, out long TransferKey)
		{
			bool FileHandle_addref = false;
			try
			{
				fixed (long* pTransferKey = &TransferKey)
				{
					if (FileHandle is null)
						throw new ArgumentNullException(nameof(FileHandle));
					FileHandle.DangerousAddRef(ref FileHandle_addref);
					var __result = CfGetTransferKey((HANDLE)FileHandle.DangerousGetHandle(), pTransferKey);
					return __result;
				}
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static void CfReleaseTransferKey(SafeHandle FileHandle, in long TransferKey)
		{
			bool FileHandle_addref = false;
			try
			{
				fixed (long* pTransferKey = &TransferKey)
				{
					if (FileHandle is null)
						throw new ArgumentNullException(nameof(FileHandle));
					FileHandle.DangerousAddRef(ref FileHandle_addref);
					CfReleaseTransferKey((HANDLE)FileHandle.DangerousGetHandle(), pTransferKey);
				}
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfOpenFileWithOplock(string FilePath, Storage.CloudFilters.CF_OPEN_FILE_FLAGS Flags, out Microsoft.Win32.SafeHandles.SafeFileHandle ProtectedHandle)
		{
			fixed (char* pFilePath = FilePath)
			{
				HANDLE tProtectedHandle = default;
				HRESULT __result = CfOpenFileWithOplock(FilePath is null ? (PCWSTR)null : pFilePath, Flags, &tProtectedHandle);
				ProtectedHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle((nint)tProtectedHandle, true);
				return __result;
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static void CfCloseHandle(SafeHandle FileHandle)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				CfCloseHandle((HANDLE)FileHandle.DangerousGetHandle());
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}

		[SupportedOSPlatform("windows10.0.16299")]
		public static HRESULT CfSetPinState(SafeHandle FileHandle, Storage.CloudFilters.CF_PIN_STATE PinState, Storage.CloudFilters.CF_SET_PIN_FLAGS PinFlags, NativeOverlapped* Overlapped)
		{
			bool FileHandle_addref = false;
			try
			{
				if (FileHandle is null)
					throw new ArgumentNullException(nameof(FileHandle));
				FileHandle.DangerousAddRef(ref FileHandle_addref);
				var __result = CfSetPinState((HANDLE)FileHandle.DangerousGetHandle(), PinState, PinFlags, Overlapped);
				return __result;
			}
			finally
			{
				if (FileHandle_addref)
					FileHandle.DangerousRelease();
			}
		}
	}
}
