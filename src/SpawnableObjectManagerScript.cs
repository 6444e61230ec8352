using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnableObjectManagerScript : MonoBehaviour
{
	public static SpawnableObjectManagerScript instance;
	[HideInInspector]
	public GameObject[] maSpawnableObjects;

	// a queue of objects to spawn
	private ConcurrentQueue<GameObjectWrapper> mSpawnQueue;

	// a queue of objects to delete
	private ConcurrentQueue<GameObjectWrapper> mDeleteQueue;

	// a queue of objects to rotate
	private ConcurrentQueue<GameObjectWrapper> mRotateQueue;

	void Awake() {
		instance = this;

		mSpawnQueue		= new ConcurrentQueue<GameObjectWrapper>();
		mDeleteQueue	= new ConcurrentQueue<GameObjectWrapper>();
		mRotateQueue	= new ConcurrentQueue<GameObjectWrapper>();
	}

	void Start()
	{
		// allocate array
		maSpawnableObjects = new GameObject[401];

		// search for existing spawnable objects
		var spawnableObjectList = FindObjectsOfType(typeof(SpawnableObjectScript)) as SpawnableObjectScript[];
		for (int i = 0; i < spawnableObjectList.Length; ++i) {
			SpawnableObjectScript obj = spawnableObjectList [i];
			int type = (int)(obj.spawnableObjectID);
			// Scene instances act as hidden templates for cloning.
			obj.gameObject.SetActive (false);
			maSpawnableObjects [type] = obj.gameObject;
		}

		Debug.Log ("cached " + spawnableObjectList.Length + " spawnable object types!");
	}

	/// <summary>
	/// Drains all three queues completely each frame, in order: spawns first, then deletes, then
	/// rotations.
	/// </summary>
	void Update ()
	{
		// spawn queued static models
		if (mSpawnQueue.Count > 0) {
			while (mSpawnQueue.Count > 0) {
				GameObjectWrapper nextItem;
				if (!mSpawnQueue.TryDequeue (out nextItem))
					break;

				// Skips entries that were already spawned. The order is read once, as ClearObject may
				// cancel it from another thread.
				GameObjectSpawnOrder order = nextItem.mSpawnOrder;
				if (order != null)
					this.InstantiateObject (nextItem, order);
			}
		}
		// remove objects
		if (mDeleteQueue.Count > 0) {
			while (mDeleteQueue.Count > 0) {
				GameObjectWrapper nextItem;
				if (!mDeleteQueue.TryDequeue (out nextItem))
					break;

                if (nextItem.mbHasGameObject)
                    this.DropObject(nextItem);
			}
		}
		// rotate existing objects that request it
		if (mRotateQueue.Count > 0) {
			while (mRotateQueue.Count > 0) {
				GameObjectWrapper nextItem;
				if (!mRotateQueue.TryDequeue (out nextItem))
					break;

                if (nextItem.mbHasGameObject)
                    this.RotateObject(nextItem);
			}
		}
	}

	void InstantiateObject(GameObjectWrapper wrapper, GameObjectSpawnOrder order)
    {
		// get the proper rotation for our given flags
		Quaternion rot = SegmentCustomRenderer.GetRotationQuaternion (wrapper.mFlags);

		// get the world position based on our original wrapper position
		// directly construct the value from our original wrapper
		Vector3 worldPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (wrapper.mnX, wrapper.mnY, wrapper.mnZ);
		// Offset to the centre of the cube.
		worldPos += new Vector3 (0.5f,0.5f,0.5f);

		// spawn a prefab
		if (order.mnSpawnTypeID >= maSpawnableObjects.Length) {
			Debug.LogError ("Error, cannot spawn ID " + order.mnSpawnTypeID + " max is " + maSpawnableObjects.Length + ".\nDid you forget to assign the ObjectEnum in the constructor?");
		}
		GameObject original = maSpawnableObjects [order.mnSpawnTypeID];
		if (original == null) {
			Debug.LogError ("Missing " + (SpawnableObjectEnum)order.mnSpawnTypeID + " prefab on Spawnable Objects!");
		}
		if (wrapper.mGameObjectList == null) {
			wrapper.mGameObjectList = new List<GameObject> ();
		}

		// instantiate
		GameObject newObj = (GameObject)GameObject.Instantiate (original, worldPos, rot);
		newObj.SetActive (true);
		wrapper.mGameObjectList.Add (newObj);
		// Clearing the order marks it done so it won't be spawned twice.
		wrapper.mSpawnOrder = null;

		// cache needed information in the game object that represents this wrapper
		wrapper.mUnityPosition = worldPos;
		wrapper.mbHasGameObject = true;

		// inject wrapper into new object
		newObj.GetComponent<SpawnableObjectScript> ().wrapper = wrapper;

		// if this is a mob add collision detection
		if (wrapper.mType == eGameObjectWrapperType.Mob && newObj.GetComponent<GenericMobCollisionDetection> () == null) {
			newObj.AddComponent<GenericMobCollisionDetection> ();
		}

		// items get their own special treatment
		if (wrapper.mType == eGameObjectWrapperType.Item) {
			newObj.AddComponent<ItemScript> ().SetWrapper (wrapper);

			// Item IDs 107 to 109 lose their minecart script.
			if (wrapper.mItemData.mItem.mnItemID >= 107 &&
               wrapper.mItemData.mItem.mnItemID <= 109)
            {
				// remove the minecart script from on-surface minecart items
				GameObject.Destroy (newObj.GetComponent<Minecart_Unity> ());
			}
		}
	}

	void DropObject(GameObjectWrapper wrapper)
	{
		for (int i = 0; i < wrapper.mGameObjectList.Count; ++i) {
			GameObject gameObj = wrapper.mGameObjectList [i];
			if (gameObj != null) {
				GameObject.Destroy (gameObj);
			}
		}
		wrapper.mGameObjectList.Clear ();
		wrapper.mbHasGameObject = false;
	}

	void RotateObject(GameObjectWrapper wrapper)
	{
		// compute rotation
		Quaternion newQuat = SegmentCustomRenderer.GetRotationQuaternion (wrapper.mFlags);

		// apply to all
		for (int i = 0; i < wrapper.mGameObjectList.Count; ++i) {
			GameObject gameObj = wrapper.mGameObjectList [i];
			if (gameObj != null) {
				// apply rotation
				gameObj.transform.rotation = newQuat;
			}
		}
	}

	/// <summary>
	/// Returns null when the cube maps to Num; otherwise the wrapper is returned right away and its
	/// model appears on a later frame.
	/// </summary>
	public GameObjectWrapper SpawnObject(ushort cube, long x, long y, long z, byte flags, ushort Value) {
		SpawnableObjectEnum type = this.GetSpawnableType (cube, flags, Value);
		if (type == SpawnableObjectEnum.Num) {
			return null;
		}
		return this.SpawnObject (eGameObjectWrapperType.StaticModel,
								 type, x, y, z, flags, null);
	}

	public GameObjectWrapper SpawnObject (eGameObjectWrapperType wrapperType, SpawnableObjectEnum modelType,
									  	  long x, long y, long z, byte flags, object payload) {
		// generate spawn order
		GameObjectWrapper wrapper = new GameObjectWrapper ();
		wrapper.mType = wrapperType;
		wrapper.mnX = x;
		wrapper.mnY = y;
		wrapper.mnZ = z;
		wrapper.mFlags = flags;
		wrapper.mPayload = payload;
		// An item's data is in place before the queue can hand the wrapper to the main thread.
		wrapper.mItemData = payload as DroppedItemData;

		GameObjectSpawnOrder order = new GameObjectSpawnOrder ();
		order.mnSpawnTypeID = (int)modelType;
		wrapper.mSpawnOrder = order;

		// send it to the queue
		mSpawnQueue.Enqueue (wrapper);
		return wrapper;
	}

	/// <summary>
	/// Helper function to decode a cube and generate the proper enum value.
	/// Returns SpawnableObjectEnum.UnknownItem when no specific spawnable object exists for the cube type
	/// </summary>
	/// <returns>The spawnable type.</returns>
	/// <param name="cube">Cube.</param>
	/// <param name="flags">Flags.</param>
	/// <param name="Value">Value.</param>
	public SpawnableObjectEnum GetSpawnableType(ushort cube, byte flags, ushort Value) {

		switch (cube) {
		case eCubeTypes.PumpkinTorch:
			return SpawnableObjectEnum.Pumpkin_Torch;
		case eCubeTypes.SnowmanTorch:
			return SpawnableObjectEnum.Snowman_Torch;
		case eCubeTypes.SurfaceHiveSpawn:
			return SpawnableObjectEnum.SurfaceHive;
		case eCubeTypes.MinecartTrack:
			{
				// Track 538: Value 1 gives a corner, 2 a slope, anything else a straight piece.
				if (Value == 1)
					return SpawnableObjectEnum.Minecart_Track_Corner;
				else if (Value == 2)
					return SpawnableObjectEnum.Minecart_Track_Slope;
				else
					return SpawnableObjectEnum.Minecart_Track_Straight;
			}
		case eCubeTypes.MinecartControl:
			{
				Debug.LogWarning ("MinecartControl!");
				return SpawnableObjectEnum.Minecart_Track_Straight;
			}
		case eCubeTypes.Torch:
			{
				// Flag bit 1 gives a floor torch and bit 2 a roof torch; floor wins if both are
				// set, and neither gives a wall torch.
				if ((flags & 1) > 0)
					return SpawnableObjectEnum.TorchFloor;
				else if ((flags & 2) > 0)
					return SpawnableObjectEnum.TorchRoof;
				else
					return SpawnableObjectEnum.TorchWall;
			}
		case eCubeTypes.RocketComponent:
        {
                if (Value == 0)
                    return SpawnableObjectEnum.BasicRocketFramework;
                if (Value == 1)
                    return SpawnableObjectEnum.BasicRocketEngine;
                if (Value == 2)
                    return SpawnableObjectEnum.BasicRocketFuelTank;
                if (Value == 3)
                    return SpawnableObjectEnum.BasicRocketStabiliser;
                if (Value == 4)
                    return SpawnableObjectEnum.BasicRocketCargoHold;
                if (Value == 5)
                    return SpawnableObjectEnum.BasicRocketSRB;
                if (Value == 6)
                    return SpawnableObjectEnum.BasicRocketNoseCone;
                if (Value == 7)
                    return SpawnableObjectEnum.BasicRocketFin;
			// Unknown values break out and fall to UnknownItem at the end.
			break;
        }
		case eCubeTypes.CreativeWaterLarge: {
				switch (Value) {
				case 0:
					return SpawnableObjectEnum.CreativeWaterSmall;
				case 1:
					return SpawnableObjectEnum.CreativeWaterMed;
				case 2:
					return SpawnableObjectEnum.CreativeWaterLarge;
				case 3:
					return SpawnableObjectEnum.CreativeGreenScreen;
				}
				break;
			}
		case eCubeTypes.ArachnidRock:
			return SpawnableObjectEnum.Arachnid_Rock;
		case eCubeTypes.HeatConductingPipe:
			return SpawnableObjectEnum.HeatConductantPipe;
		case eCubeTypes.CastingPipe:
			{
				switch(Value)
				{
				case 0:
					return SpawnableObjectEnum.CastingPipe;
				case 1:
					return SpawnableObjectEnum.CastingPipeBend;
				}

				// Values other than 0 and 1 give LaserReciever.
				return SpawnableObjectEnum.LaserReciever;
			}
		case eCubeTypes.RackRail:
			return SpawnableObjectEnum.RackRail;
		default:
			return SpawnableObjectEnum.UnknownItem;
		}

		return SpawnableObjectEnum.UnknownItem;
	}

	public void ClearObject (GameObjectWrapper obj)
	{
		// A wrapper not yet spawned has its spawn order cancelled, so its model never appears.
		if (obj != null && obj.mbHasGameObject)
			this.mDeleteQueue.Enqueue (obj);
		else if (obj != null)
			obj.mSpawnOrder = null;
	}

	public void RotateObject (GameObjectWrapper obj, byte newFlags)
	{
		// Flags are stored even when the model isn't spawned yet, so the spawn will use the new
		// rotation.
		if (obj != null)
			obj.mFlags = newFlags;
		if (obj != null && obj.mbHasGameObject) {
			this.mRotateQueue.Enqueue (obj);
		}
	}
}
