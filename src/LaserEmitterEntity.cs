/*
 * Spawns the LaserEmitter static model at the entity's block position with its construction flags,
 * and clears the wrapper on drop. mbBeamActive and mnBeamDistance are public fields that this
 * class itself never assigns.
 */
using UnityEngine;

public class LaserEmitterEntity : SegmentEntity
{
	
	byte flags;
	public bool mbBeamActive;
        
	public int mnBeamDistance = 0;
	
	public LaserEmitterEntity( Segment segment, long x, long y, long z, byte flags )
		: base( eSegmentEntity.LaserEmitter, x, y, z, Vector3.zero, segment )
	{        
		this.flags = flags;
	}

	public override void SpawnGameObject()
	{
		mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.LaserEmitter, mnX, mnY, mnZ, flags, null );    
	}

	public override void DropGameObject()
	{
		SpawnableObjectManagerScript.instance.ClearObject( mWrapper );
		mWrapper = null;
	}
	
	public override void LowFrequencyUpdate()
	{
		if (mbBeamActive == true)
		{
			
		}
	}	
}
