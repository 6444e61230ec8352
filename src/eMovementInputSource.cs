/*
 * Movement input sources; eNotSet is zero, so it is this enum's default value.
 */
using UnityEngine;

public enum eMovementInputSource
{
  eNotSet,
  eMouse,
  ePad,
  eKeys,
}
