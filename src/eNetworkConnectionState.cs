/// <summary>
/// Enum for the different states a connection will go through.
/// </summary>
///
/// This is public so I can put this in GUI.
public enum eNetworkConnectionState
{
  /// <summary>
  /// Not conected. Should be our initial state.
  /// </summary>
  NotConnected,

  /// <summary>
  /// We are attempting to connect.
  /// </summary>
  Connecting,

  /// <summary>
  /// We are now performing game specific handshake.
  /// </summary>
  Handshake,
  /// <summary>
  /// These states take implicit values in declaration order, so inserting or reordering any member
  /// renumbers every later state, Playing and Error included. NotConnected stays 0, which makes it
  /// the default of an unset field. Anything that stores or sends these as numbers depends on that
  /// order.
  /// </summary>
  LoadFromDisk,
  Loading,
  ReceivedHello,
  ReceivedHandshake,
  RequestingInitialWorldData,
  SentInitialWorldData,
  SentInitialPlayerData,
  SentInitialResearchData,
  WaitingOnWorldData,

  /// <summary>
  /// We are now setup with the server and should be sending / receiving data from it.
  /// </summary>
  Playing,

     // We are disconnection from the server - should quit.
  Closing,

  /// <summary>
  /// We tried to connect to the server but failed. This is used to avoid us retrying connections each new 'server' case.
  /// </summary>
  FailedToConnect,

  /// <summary>
  /// Something obviously went wrong. Display a pop up and then none the less bail out.
  /// </summary>
  Error,
}
