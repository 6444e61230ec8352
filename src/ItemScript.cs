using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Drives one dropped item's GameObject each frame from its wrapper's DroppedItemData: shows or
/// hides it by segment view state, spins it near the player and eases it toward its world position.
/// </summary>
public class ItemScript : MonoBehaviour {
	public GameObjectWrapper mWrapper;
	public ItemBase mItem;
	public Vector3 mVel;
	Renderer mRenderer;
	
	public ItemScript ()
	{


	}


	/// <summary>
	/// The renderer may sit on this object or on a child; a null result is allowed and every
	/// renderer use below checks for it.
	/// </summary>
	void Awake() {
		if(mRenderer == null) {
			mRenderer = GetComponent<Renderer>();
		}
		if(mRenderer == null) {
			mRenderer = GetComponentInChildren<Renderer>();
		}
	}
	
	// Use this for initialization
	void Start () {
	
	}

	// Update is called once per frame
	void Update ()
	{
		// Check we have a wrapper!
		if (mWrapper == null) {
			// Without a wrapper there is no position data to follow, so the object removes itself.
			Debug.LogWarning ("Dropping item that did not have its wrapper set!");
			Destroy (gameObject);
			return;
		}

		// The rest of this frame still runs; from the next frame Update is no longer called.
		if( PersistentSettings.mbHeadlessServer ) {
			
			// Disable all dropped items if we're a headless server
			enabled = false;

		}

		// Work out distance from the player.
		DroppedItemData dataEntry = mWrapper.mItemData;
		float rDistance = 0f;
		
		// With no segment the distance stays 0, so the item counts as near and is always shown.
		if (dataEntry.mSegment != null) {
			rDistance = dataEntry.mSegment.mrApproxDistanceToLocalPlayer;

			// Set out of view.
			if (dataEntry.mSegment.mbOutOfView) {
				if( mRenderer != null ) {
					mRenderer.enabled = false;
				}
			}
			else {
				if (mRenderer != null) {
					mRenderer.enabled = true;
				}
			}

		} else {
			if( mRenderer != null ) {
				mRenderer.enabled = true;
			}
		}

		// Check for dust effect
		if(dataEntry.mbDoDust) {

			// The flag is only cleared here, so a dust request is taken once and produces no
			// effect.
			dataEntry.mbDoDust = false;

		}

		// Check for renderer - rotate if needed
		if (mRenderer != null) {
			// Rotation is set only when visible and under 32 units away, so far or hidden items
			// keep their last rotation.
			if (dataEntry.mItem.mType == ItemType.ItemCubeStack) {
				// Rotate terrain blocks slightly based on position, since they're placed oddly on the terrain tiles.
				if (mRenderer.isVisible && rDistance < 32f) {
					// Cube stacks get a fixed tilt from their height, e.g. y = 2 gives 180 degrees
					// about X and 90 about Z, so they do not spin over time.
					transform.rotation = Quaternion.AngleAxis (transform.position.y * 90f, Vector3.right) * Quaternion.AngleAxis (transform.position.y * 45f, Vector3.forward);
				}
			} else {
				// Rotate everything else!
				if (mRenderer.isVisible && rDistance < 32f) {
					// Other items turn 90 degrees per second about the vertical axis, starting 45
					// degrees ahead.
					transform.rotation = Quaternion.AngleAxis ((0.5f + Time.time) * 90f, Vector3.up);
				}
			}
		}

		// Offset for position update
		Vector3 vecOffset = Vector3.zero;
		
		if (dataEntry.mItem.mType == ItemType.ItemCubeStack) {
			vecOffset.y = 0.1f; // To sit nicely on the ground?
		}
		
		// Check ground stuff.
		if (dataEntry.mbOnGround) {
			// Damping of 0.85 per frame is frame-rate dependent, not scaled by deltaTime.
			mVel *= 0.85f; // Slow item down.
		}
		
		Vector3 vecPlannedPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity (dataEntry.mWorldX, dataEntry.mWorldY, dataEntry.mWorldZ) + dataEntry.mBlockInternalOffset;            

		// Check for renderer. If on screen - lerp. If not, warp.
		Vector3 vecNewPos;
		if (mRenderer != null) {
			if (mRenderer.isVisible) {
				vecNewPos = transform.position;
				
				Vector3 vecGoal = vecPlannedPos + vecOffset - vecNewPos;
				// Velocity moves a twentieth of the way toward the remaining offset each frame,
				// giving a springy ease instead of a snap.
				mVel += (vecGoal - mVel) / 20f;			
				vecNewPos += mVel * Time.deltaTime * 15f;
			} else {
				// Off-screen items jump straight to their target, since no smoothing would be
				// seen.
				vecNewPos = vecPlannedPos + vecOffset;
			}
		} else {
			vecNewPos = vecPlannedPos + vecOffset; // For items without a RENDERER
		}
		
		// Write it to the wrapper & transform if they're different.
		if (mWrapper.mUnityPosition != vecNewPos) {
			transform.position = vecNewPos;
			mWrapper.mUnityPosition = vecNewPos;
		}

	}

	/// <summary>
	/// Must be called before the first Update, which destroys the object while mWrapper is null.
	/// </summary>
	public void SetWrapper(GameObjectWrapper wrapper) {

		mWrapper = wrapper;
		mItem = wrapper.mItemData.mItem;

		// Try and create an object for it now.
		SpawnableObjectEnum spawnID = GetComponent<SpawnableObjectScript>().spawnableObjectID;

		if (mItem.mType == ItemType.ItemCubeStack) {

			// A cube stack must use the ItemCube prefab; any other spawn type throws.
			if( spawnID == SpawnableObjectEnum.ItemCube ) {
				// Dropped cube, set up the mesh/handler
				ItemCubeStack itemCubeStack = mItem as ItemCubeStack;
				SetUVOnCubeToTerrainIndex.SetUVAndMaterialBlock( itemCubeStack.mCubeType, itemCubeStack.mCubeValue, gameObject );

			}
			else {
				// ERROR! We have the wrong SpawnableObject for the ItemType specified.! Or the wrong ItemType!
				throw new AssertException("ItemCubeStack spawned a non ItemCube object?");
			}
		}
		else {
			
			if (spawnID == SpawnableObjectEnum.UnknownItem) {
				// The prefab must have an "UnknownItem" child holding "Storage Text", or this line
				// throws.
				TextMesh _textMesh = gameObject.transform.FindChild( "UnknownItem" ).transform.FindChild( "Storage Text" ).GetComponent<TextMesh>();
				ItemEntry entry = ItemEntry.mEntries[mItem.mnItemID];
				if( entry != null ) {
					// Spaces become line breaks so long names stack on the label.
					string name = entry.Name.Replace(" ", "\n");
					_textMesh.text = name;
				}
				else {
					_textMesh.text = "Error";
				}
			}
		}

	}

}
