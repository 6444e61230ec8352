/*
 * Pairs a segment entity with its visual objects and an update flag.
 */
using UnityEngine;


public class HoloMachineEntity
{
	public SegmentEntity mEntity;

	public bool RequiresUpdates;

	public GameObject[] VisualisationObjects;
}
