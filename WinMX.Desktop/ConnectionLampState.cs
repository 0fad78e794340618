/*
 * Declares the states a connection lamp can show.
 */
namespace WinMX.Desktop;

internal enum ConnectionLampState
{
    /// <summary>
    /// Zero value, so an unassigned lamp state reads Offline.
    /// </summary>
    Offline,
    Connecting,
    Ready
}
