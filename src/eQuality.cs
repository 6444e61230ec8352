using System.Xml.Serialization;
using System.Security.Cryptography;
using UnityEngine;

/// <summary>
/// Values are not contiguous: Epic is 12, Legendary 20, Unique 64. default(eQuality) is 0, which
/// matches no member.
/// </summary>
public enum eQuality
{
  Poor = -1,      // poor (grey)
  Normal = 1,     // normal (white)
  Uncommon = 2,   // uncommon (green)
  Rare = 4,       // rare (blue)
  Epic = 8 + 4,   // epic (purple)
  Legendary = 16 + 4, // legendary (orange)
  Unique = 16 * 4, // unique (red)
}
