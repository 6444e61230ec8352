/// <summary>
/// Enum for the different states a connection will go through.
/// </summary>
///
/// This is public so I can put this in GUI.
public enum eNetworkConnectionSteamState
{
  /// <summary>
  /// Not conected. Should be our initial state.
  /// </summary>
  NotConnected,

  /// <summary>
  /// We are waiting for authentication.
  /// </summary>
  PendingAuthentication,
  
  /// <summary>
  /// We are now authenticated and can start playing!
  /// </summary>
  Authenticated,
}
