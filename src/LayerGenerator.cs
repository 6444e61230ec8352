/*
 * Base for the terrain layer generators. SetLayer stores the BiomeLayer whose vertical bounds the
 * subclasses read, and the default GenerateCubes sets every cell of the 20×20×20 cache to cube 0
 * with value 0 while marking the cache as having content.
 */
using UnityEngine;

public abstract class LayerGenerator 
{
	virtual public void SetLayer(BiomeLayer layer)
	{
		mLayer = layer;
	}
	public BiomeLayer mLayer;

	#region Base Generation Function

	virtual public void GenerateCubes(Segment s, TerrainGenerator parent, PerlinCache cache)
	{
		cache.mbHasContent = true;

		ushort[,,] laCubes =  cache.maCubes;
		ushort[,,] laCubeValue = cache.maCubeValues;
		
		if(laCubes == null)
			Debug.Log("Missing laCubes in GenerateCubes");
		if(laCubeValue == null)
			Debug.Log("Missing laCubeValues in GenerateCubes");
		for(int i=0;i<20;i++) 
		{
			for(int j=0;j<20;j++) 
			{
				for(int k=0;k<20;k++) 
				{
					laCubes[i,k,j] = (ushort) 0;
					laCubeValue[i,k,j] = 0;
				}
			}
		}

	}
	#endregion
}
