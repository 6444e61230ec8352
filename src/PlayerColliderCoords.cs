/*
 * Holds a player collider's world position as whole-number coordinates, plus float offset, size
 * and velocity. PlayerColliderInfo keeps three copies, Previous, Current and Next, and rotates
 * them. NextToCurrent promotes Next only when its mbUpdated flag is set, then clears the flag.
 * CurrentToPrevious copies Current into Previous and clears Current's flag.
 */
using UnityEngine;

public class PlayerColliderInfo
{
    public int mnIndex;
    public PlayerColliderCoords Current = new PlayerColliderCoords();
    public PlayerColliderCoords Previous = new PlayerColliderCoords();
    public PlayerColliderCoords Next = new PlayerColliderCoords();

    // Shift current into previous, and next into current
    public void CurrentToPrevious()
    {
        // Previous receives Current's mbUpdated value from before the flag is cleared.
        Previous.CopyFrom(Current);
        Current.mbUpdated = false;
    }

    public void NextToCurrent()
    {
        // When Next has not been updated, Current keeps its existing values.
        if (Next.mbUpdated)
        {
            Current.CopyFrom(Next);
            Next.mbUpdated = false;
        }
    }
}

public class PlayerColliderCoords {

    public bool mbUpdated;
    public long mnX;
    public long mnY;
    public long mnZ;
    public float mrOffsetX;
    public float mrOffsetY;
    public float mrOffsetZ;
    public float mrSizeX;
    public float mrSizeY;
    public float mrSizeZ;
    public float mrVelocityX;
    public float mrVelocityY;
    public float mrVelocityZ;

    /// <summary>
    /// Copies every field one by one, including mbUpdated, so each slot keeps its own object and no
    /// instances are shared.
    /// </summary>
    public void CopyFrom(PlayerColliderCoords source)
    {
        mbUpdated = source.mbUpdated;
        mnX = source.mnX;
        mnY = source.mnY;
        mnZ = source.mnZ;
        mrOffsetX = source.mrOffsetX;
        mrOffsetY = source.mrOffsetY;
        mrOffsetZ = source.mrOffsetZ;
        mrSizeX = source.mrSizeX;
        mrSizeY = source.mrSizeY;
        mrSizeZ = source.mrSizeZ;
        mrVelocityX = source.mrVelocityX;
        mrVelocityY = source.mrVelocityY;
        mrVelocityZ = source.mrVelocityZ;
    }
}
