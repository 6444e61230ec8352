using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Links a cube position to its spawned models. mSpawnOrder is non-null only until the model is
/// made, and mbHasGameObject marks it as made.
/// </summary>
public class GameObjectWrapper
{
	public bool mbHasGameObject = false;

	public List<GameObject> mGameObjectList = default(List<GameObject>);

	public eGameObjectWrapperType mType = default(eGameObjectWrapperType);

	public long mnX = 0L;

	public long mnY = 0L;

	public long mnZ = 0L;

	public byte mFlags = 0;

	public Vector3 mUnityPosition = default(Vector3);

	public DroppedItemData mItemData = null;

	public object mPayload = null;

	public GameObjectSpawnOrder mSpawnOrder = null;
}
