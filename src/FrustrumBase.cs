/*
 * Holds the state shared by all frustrums: activity and load, generate and save flags, player
 * ownership, an ID, a priority and a lock object. Its segment lookup returns null unless a
 * subclass overrides it.
 */
using UnityEngine;

public class FrustrumBase
{
    public bool mbActive;
    public bool mbRequiresLoading;
    public bool mbRequiresGen;
    public bool mbRequiresSaving;

    public bool mbLocalPlayerFrustrum;
    public bool mbIsPlayerFrustrum;

    public int mnFrustrumID;
    public ulong mnFrustrumPriority;

    public object mArrayLock;

    public virtual Segment GetSegment(long worldX, long worldY, long worldZ)
    {
        return null;
    }
}
