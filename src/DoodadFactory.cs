/*
 * Accumulates frame time in UnityUpdate and resets it to zero each time it reaches FACTORY_TIMER
 * seconds; no other state changes.
 */
using UnityEngine;
using Pumpkin.Collections;

public class DoodadFactory : SegmentEntity
{
	public const float FACTORY_TIMER = 2.0f;
	public bool mbBeamActive;
	public int mnBeamDistance;

	public float mrTimeSinceLastSpawn;

	public DoodadFactory(Segment segment, long x, long y, long z)
		: base(eSegmentEntity.InjectionEntity, x, y, z, Vector3.zero, segment)
	{
		mrTimeSinceLastSpawn = 0.0f;
		mbNeedsUnityUpdate = true;
	}

	public override void UnityUpdate()
	{
		mrTimeSinceLastSpawn += Time.deltaTime;
		if (mrTimeSinceLastSpawn >= FACTORY_TIMER)
		{
			// Any time past the two seconds is dropped rather than carried over.
			mrTimeSinceLastSpawn = 0.0f;
		}
	}
}
