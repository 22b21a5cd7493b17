namespace NorvoNo.Core.Sync;

/// <summary>HResult values emitted by the sync engine (CF API / FSP).</summary>
public static class HResults
{
    /// <summary>
    /// Values above int.MaxValue need unchecked casts, so failure codes are stored as negative
    /// ints.
    /// </summary>
    public const int S_OK                                = 0;
    public const int E_FAIL                              = unchecked((int)0x80004005);
    public const int E_ABORT                              = unchecked((int)0x80004004);
    public const int E_PENDING                            = unchecked((int)0x8000000A);
    /// <summary>
    /// Win32-derived HRESULTs carry 0x8007 in the high word and the Win32 code in the low word.
    /// </summary>
    public const int ERROR_IO_PENDING                     = unchecked((int)0x800703E5);
    public const int ERROR_OPERATION_ABORTED              = unchecked((int)0x800703E3);
    public const int ERROR_CLOUD_FILE_NETWORK_UNAVAILABLE = unchecked((int)0x8007018B);
    public const int ERROR_ACCESS_DENIED                  = unchecked((int)0x80070005);
    public const int ERROR_FILE_EXISTS                    = unchecked((int)0x80070050);
    /// <summary>
    /// These agree with FromWin32. For example, FromWin32(0x05) gives 0x80070005 and
    /// FromWin32(0x50) gives 0x80070050. Only the low 16 bits of the input are kept.
    /// </summary>
    public const int ERROR_NOT_SUPPORTED                  = unchecked((int)0x80070032);

    /// <summary>Win32 error code surfaced verbatim as an HRESULT.</summary>
    public const int WIN32_ACCESS_DENIED    = 0x00000005;
    /// <summary>Win32 error code surfaced verbatim as an HRESULT.</summary>
    public const int WIN32_FILE_EXISTS      = 0x00000050;
    /// <summary>Win32 error code surfaced verbatim as an HRESULT.</summary>
    public const int WIN32_NOT_SUPPORTED    = 0x00000032;
    /// <summary>0xC000CF01 NTSTATUS value used for STATUS_CLOUD_FILE_IN_USE.</summary>
    public const int STATUS_CLOUD_FILE_IN_USE             = unchecked((int)0xC000CF01);
    /// <summary>0xC000CF03 NTSTATUS value used for STATUS_CLOUD_FILE_NOT_IN_SYNC.</summary>
    public const int STATUS_CLOUD_FILE_NOT_IN_SYNC        = unchecked((int)0xC000CF03);
    /// <summary>0xC000CF17 NTSTATUS value used for STATUS_CLOUD_FILE_UNSUCCESSFUL.</summary>
    public const int STATUS_CLOUD_FILE_UNSUCCESSFUL       = unchecked((int)0xC000CF17);
    /// <summary>0xC000CF16 NTSTATUS value used for STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE.</summary>
    public const int STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE= unchecked((int)0xC000CF16);
    /// <summary>0xC000CF10 NTSTATUS value used for STATUS_CLOUD_FILE_REQUEST_ABORTED.</summary>
    public const int STATUS_CLOUD_FILE_REQUEST_ABORTED    = unchecked((int)0xC000CF10);

    /// <summary>Maps a Win32 error code to the equivalent MAKE_HRESULT(1, FACILITY_WIN32, code) value.</summary>
    public static int FromWin32(int win32Code) => unchecked((int)0x80070000) | (win32Code & 0xFFFF);
}
