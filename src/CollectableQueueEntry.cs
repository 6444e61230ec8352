/*
 * Holds one queued collectable: position, direction, speed, type and value.
 */
using UnityEngine;

public struct CollectableQueueEntry {
    public Vector3 lUnityPos;
    public ushort lType;
    public ushort lnValue;
    public Vector3 lForwards;
    public float lrSpeed;
}
