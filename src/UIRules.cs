/*
 * Bit flags for UI rules, mostly in Allow/Restrict or Hide/Show pairs on adjacent bits, combined
 * with bitwise OR.
 */
using System;

[Flags]
public enum UIRules : int {
    None = 0,
    /// <summary>
    /// Each value is a single bit from 1 to 524288, so AllowMovement | AllowLooking gives 5, and
    /// each flag can be tested with a mask.
    /// </summary>
    AllowMovement = 1,
    RestrictMovement = 2,
    AllowLooking = 4,
    RestrictLooking = 8,
    AllowBuilding = 16,
    RestrictBuilding = 32,
    AllowInteracting = 64,
    RestrictInteracting = 128,
    AllowInventory = 256,
    RestrictInventory = 512,
    HideCursor = 1024,
    ShowCursor = 2048,
    HideHud = 4096,
    ShowHud = 8192,
    HideHotBar = 16384,
    ShowHotBar = 32768,
    HideCrossHair = 65536,
    ShowCrossHair = 131072,
    SetUIUpdateRate = 262144,
    SetGameUpdateRate = 524288,
}
