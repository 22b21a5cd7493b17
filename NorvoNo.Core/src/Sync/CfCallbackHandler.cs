/*
 * Delegate shape for callbacks: info and parameters in, nothing returned.
 */
namespace NorvoNo.Core.Sync;

public delegate void CfCallbackHandler(CfCallbackInfo info, CfCallbackParameters parameters);
