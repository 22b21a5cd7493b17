/*
 * Three connectivity levels used by network monitoring and pause toasts: offline, metered,
 * unrestricted.
 */
namespace NorvoNo.Core.Network;

public enum NetworkStatus { Offline, Metered, Unrestricted }

