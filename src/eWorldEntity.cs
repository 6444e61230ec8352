using UnityEngine;

/// <summary>
/// All types of network entity that can be sent. See NetBase
/// </summary>
public enum eWorldEntity
{
  /// <summary>
  /// Num is the only member and is 0, so this enum currently names no entity kinds.
  /// </summary>
  Num,
}
