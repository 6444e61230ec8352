/*
 * Keeps a player's list of named, coloured waypoints, saves and loads it as XML, and draws each
 * one in the world and as a screen label. On the server the list is a managed file on the disk
 * thread: edits mark it dirty, the disk thread calls WriteFileData and ReadFileData, and
 * CheckReady polls until loading has finished. LowFrequencyUpdate spawns or clears a world object
 * for each waypoint every few seconds, depending on whether it lies in the local player's frustum.
 * UnityUpdate creates labels, destroys queued ones, places every label on screen, and shows a
 * marker for the location stored in a held location item.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
#pragma warning disable 0184

//This class creates and manages waypoints for the player.
//It handles waypoint creation, storage, and updating

public class Waypoint
{
	/// <summary>
	/// Only name, position and colour are written to the XML; the three XmlIgnore members below are
	/// display state that is rebuilt at run time.
	/// </summary>
	public string name;
	public long x;
	public long y;
	public long z;
	public float r;
	public float g;
	public float b;

	/// <summary>
	/// Set by CalculateWaypointVisibility while the waypoint lies inside the local frustum, and
	/// cleared when it leaves or the waypoint is removed.
	/// </summary>
	[System.Xml.Serialization.XmlIgnore]
	public GameObjectWrapper mWrapper;
	
	/// <summary>
	/// Set as soon as GenerateWaypointLabel starts and cleared together with mLabel by DeleteLabel,
	/// so it tells UnityUpdate whether mLabel can be used.
	/// </summary>
	[System.Xml.Serialization.XmlIgnore]
	public bool mbHasLabel;
	
	[System.Xml.Serialization.XmlIgnore]
	public UILabel mLabel;
}

public class WaypointManager
{
	public const string WAYPOINT_FILE = "Waypoints.xml";
	/// <summary>
	/// Seconds between visibility passes in LowFrequencyUpdate, and the height above the block at
	/// which labels are placed.
	/// </summary>
	public const float CHECK_TIME = 3f;
	public const float WAYPOINT_HEIGHT_OFFSET = 0.8f;
	public List<Waypoint> mWaypoints;
	/// <summary>
	/// RemoveWaypoint puts waypoints here whose labels still exist, and UnityUpdate destroys them,
	/// at most one per call.
	/// </summary>
	public ConcurrentQueue<Waypoint> mDeleteLabelQueue;

	private float checkTimer;

	public Player mPlayer;
	public Waypoint mLocationMarkerWaypoint;
	public GameObjectWrapper mLocationMarkerWrapper;
	public UILabel mLocationMarkerLabel;

	/// <summary>
	/// Assigned only on the server, so on clients it stays null and MarkDirty, MarkDirtyDelayed and
	/// CleanUp do nothing with it.
	/// </summary>
	private IFCFileHandler mFile;

	public bool mbReady;

	public WaypointManager(Player player)
	{
		mPlayer = player;
		mWaypoints = new List<Waypoint>();
		mDeleteLabelQueue = new ConcurrentQueue<Waypoint>();
		// Only the server backs the list with a file in the player directory; the disk thread
		// receives the write, read and directory callbacks registered here.
		if (WorldScript.mbIsServer)
		{
			string fullPath = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + WAYPOINT_FILE;
			mFile = WorldScript.instance.mDiskThread.RegisterManagedFile(WriteFileData,ReadFileData,ConvertPlayerDirectory,fullPath);
		}
    }
	
	// marks this managed file as dirty so that it shall be written
	public void MarkDirty()
	{
		if(mFile != null)	// if game is loading mFile will be null
			mFile.MarkDirty();
	}
	
	// mark the file dirty but wait x amount of time before attempting to write
	public void MarkDirtyDelayed( int delaySeconds )
	{
		if(mFile != null)	// if game is loading mFile will be null
			mFile.MarkDirty(delaySeconds);
	}
	
	public void MarkClientReady()
	{
		if(WorldScript.mbIsServer)
			throw new AssertException("PlayerWaypoints MarkClientReady should not be called on the server!");
		// On clients readiness is never polled from a file; it only becomes true through this
		// call.
		mbReady = true;	
	}
	
	private void ConvertPlayerDirectory()
	{
		mPlayer.mSettings.CheckAndCreatePlayerDirectory();
	}
	
	public void RequestLoad()
	{
		if(!WorldScript.mbIsServer)
			throw new AssertException("WaypointManager RequestLoad should not be called on a client!");
		// Requires the server, where the constructor has set mFile.
		mFile.RequestLoad();		
	}
	
	// since CleanUp exists after CheckReady has already been called it does a final check to see if the file has loaded & then lets the main app know
	// that it exists
	public bool CheckReady()
	{
		if(!WorldScript.mbIsServer)
			return mbReady;
		
		if(mbReady)	// it's already been flagged
			return true;
		
		// Any status other than NotLoaded counts as finished, and once mbReady is true it stays
		// true, so MarkReady is called on just one pass.
		mbReady = mFile.LoadStatus != FCFileLoadStatus.NotLoaded;
		
		// always load
		if(mbReady)
			mFile.MarkReady();
		
		return mbReady;
	}
	
	// player is no longer using this object, agressively clean up all its resources
	public void CleanUp()
	{
		// Clients never registered a file, so there is nothing to deregister.
		if(!WorldScript.mbIsServer)
			return;
		
		if( mFile != null )
		{
			mFile.FlagForDeregistration();
		}		
	}
	
	private FCFileLoadAttemptResult ReadFileData( BinaryReader reader, bool isBackup )
	{
		// The whole stream is read as UTF-8 XML and replaces mWaypoints outright, so waypoints
		// added before the load are dropped.
		byte[] readBytes = reader.ReadBytes( (int)reader.BaseStream.Length );
		string sWaypointData = XMLParser.UTF8ByteArrayToString( readBytes );
		
		mWaypoints = (List<Waypoint>)XMLParser.DeserializeObject(sWaypointData, typeof(List<Waypoint>));
		
		return FCFileLoadAttemptResult.Successful;
    }
	
	private bool WriteFileData( BinaryWriter writer )
	{
		// Serializes the current list, including any empty slots, into the UTF-8 bytes that
		// ReadFileData expects.
		string sWaypointData = XMLParser.SerializeObject(mWaypoints, typeof(List<Waypoint>));
		byte[] bytes = XMLParser.StringToUTF8ByteArray(sWaypointData);
		
		writer.Write( bytes );
		
		return true;
	}

	//Adds a waypoint at the given location
	public void AddWaypoint(long x, long y, long z, string name, float r, float g, float b)
	{

		Waypoint waypoint = new Waypoint ();
		waypoint.x = x;
		waypoint.y = y;
		waypoint.z = z;
		waypoint.name = name;
		waypoint.r = r;
		waypoint.g = g;
		waypoint.b = b;

		// Reuses the first null slot that RemoveWaypoint left behind and appends only when there
		// is none; for example [A, null, C] plus D becomes [A, D, C].
		for (int i = 0; i < mWaypoints.Count; i++)
		{
			if (mWaypoints[i] == null) // some kind of empty slot, filling it!
			{
				mWaypoints[i] = waypoint;
				MarkDirty();
				return; // exit this method
			}
		}
		mWaypoints.Add(waypoint);
		MarkDirty();
	}

	//Removes a waypoint with the specified name
	//return true iff a waypoint was removed
	public bool RemoveWaypoint(string removeName)
	{
		// Matches names without regard to case and removes just the first match, so with duplicate
		// names each call removes one.
		for (int i = 0; i < mWaypoints.Count; i++)
		{
			Waypoint checking = mWaypoints[i];
			if(checking == null)
				continue;
			
			if (checking.name.Equals (removeName, StringComparison.CurrentCultureIgnoreCase))
			{
				// The label is not destroyed here; UnityUpdate destroys it later through
				// mDeleteLabelQueue.
				if(checking.mbHasLabel)
					mDeleteLabelQueue.Enqueue(checking);
				if(checking.mWrapper != null)
				{
					SpawnableObjectManagerScript.instance.ClearObject(checking.mWrapper);
					checking.mWrapper = null;
				}
				// The slot is set to null instead of being removed, so the other waypoints keep
				// their indices and AddWaypoint can fill the gap.
				mWaypoints[i] = null;
				MarkDirty();
				return true;
			}
		}
		return false;
	}

	public void LowFrequencyUpdate()
	{
		// The timer starts at zero, so the first call runs a pass at once; after that it counts
		// down by each step. With 0.1 s steps, about 30 calls pass before the next pass.
		if (checkTimer <= 0f)
		{
			CalculateWaypointVisibility ();
			checkTimer = CHECK_TIME;
		}
		else
		{
			checkTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
	}

	//This figures out which waypoints need to be spawned or cleared
	private void CalculateWaypointVisibility()
	{
		// Spawns a world object for each waypoint that has come into the local frustum and clears
		// it for each one that has left, so objects exist only near the player.
		for (int i = 0; i < mWaypoints.Count; i++)
		{
			Waypoint checking = mWaypoints[i];
			if(checking == null)
				continue;
			
			if (WorldScript.mLocalPlayer.mFrustrum.ContainsCoords (checking.x, checking.y, checking.z))
			{
				if(checking.mWrapper == null)
				{
					// The waypoint itself is passed along with its coordinates, which UnityUpdate
					// later compares against the wrapper's position.
					checking.mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel,SpawnableObjectEnum.WaypointObject,checking.x,checking.y,checking.z,65,checking);
				}
			}
			else 
			{
				if(checking.mWrapper != null)
				{
					SpawnableObjectManagerScript.instance.ClearObject(checking.mWrapper);
					checking.mWrapper = null;						
				}
			}
		}
	}

	private void UpdateLocationMarker()
	{
		// The marker waypoint, its object and its label are each created on the first call that
		// finds them missing and then reused on every frame.
		if (mLocationMarkerWaypoint == null) {
			mLocationMarkerWaypoint = new Waypoint ();
			mLocationMarkerWaypoint.r = 1f;
			mLocationMarkerWaypoint.g = 1f;
			mLocationMarkerWaypoint.b = 1f;
			// The marker starts at the frustum's origin offset until a held location item supplies
			// real coordinates.
			mLocationMarkerWaypoint.x = WorldScript.mLocalPlayer.mFrustrum.mArrayOffsetX;
			mLocationMarkerWaypoint.y = WorldScript.mLocalPlayer.mFrustrum.mArrayOffsetY;
			mLocationMarkerWaypoint.z = WorldScript.mLocalPlayer.mFrustrum.mArrayOffsetZ;
			
		}
		if (mLocationMarkerWrapper == null) {
			mLocationMarkerWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel,SpawnableObjectEnum.WaypointObject,mLocationMarkerWaypoint.x,mLocationMarkerWaypoint.y,mLocationMarkerWaypoint.z,65,mLocationMarkerWaypoint);
		}
		
		if(mLocationMarkerLabel == null)
		{
			UILabel newLabel = UnityEngine.Object.Instantiate( UIManager.instance.Waypoint_Name_Label ).GetComponent<UILabel>();
			
			
			newLabel.cachedTransform.parent = UIManager.instance.Waypoint_Label_Panel.transform;
			
			
			newLabel.cachedTransform.localScale = UIManager.Waypoint_Scale;
			newLabel.text = "Marked Location";
			newLabel.color = Color.white;
			
			mLocationMarkerLabel = newLabel;
		}
		
		//find out what item we're holding
		int heldItem = WorldScript.mLocalPlayer.mBuildItem;
		ItemLocation loc = null;
		// A value of -1 means nothing is held, and only an item of type ItemLocation can supply a
		// marker position.
		if(heldItem != -1)
		{
			ItemBase item = WorldScript.mLocalPlayer.mInventory.FindFirstItem(heldItem);
			if(item != null && item.mType == ItemType.ItemLocation)
			{
				loc = item as ItemLocation;
			}
		}
		
		
		// A stored X of zero is treated the same as having no location item, and both marker and
		// label are hidden.
		if(loc == null || loc.mLocX == 0)
		{
			if(mLocationMarkerWrapper.mbHasGameObject)
			{
				mLocationMarkerWrapper.mGameObjectList[0].SetActive(false);
			}
			if(mLocationMarkerLabel != null)
			{
				mLocationMarkerLabel.cachedGameObject.SetActive(false);
			}

		}
		else
		{
			mLocationMarkerWaypoint.x = loc.mLocX;
			mLocationMarkerWaypoint.y = loc.mLocY;
			mLocationMarkerWaypoint.z = loc.mLocZ;
			
			Vector3 unityPosition = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity(loc.mLocX, loc.mLocY, loc.mLocZ);
			// The object is moved only while the location lies inside the frustum; it is offset by
			// half a block on each axis so it sits in the centre of the block.
			if(WorldScript.mLocalPlayer.mFrustrum.ContainsCoords(loc.mLocX, loc.mLocY, loc.mLocZ) && mLocationMarkerWrapper.mbHasGameObject)
			{
				mLocationMarkerWrapper.mnX = loc.mLocX;
				mLocationMarkerWrapper.mnY = loc.mLocY;
				mLocationMarkerWrapper.mnZ = loc.mLocZ;
				mLocationMarkerWrapper.mGameObjectList[0].SetActive(true);
				mLocationMarkerWrapper.mGameObjectList[0].transform.position = unityPosition + new Vector3(.5f,.5f,.5f);
			}
			
			// The label anchor is the centre of the block on X and Z, raised by
			// WAYPOINT_HEIGHT_OFFSET.
			unityPosition.x += 0.5f;
			unityPosition.z += 0.5f;
			unityPosition.y += WAYPOINT_HEIGHT_OFFSET;
			
			
			Vector3 screenPosition = Vector3.zero;
			// While the Holobase is open the point is projected through its camera, otherwise
			// through the main camera.
			if(!Holobase.mbBaseActive)
			{
				screenPosition = Camera.main.WorldToViewportPoint(unityPosition);
			}
			else
			{
				screenPosition = Holobase.instance.HoloCamera.WorldToViewportPoint(unityPosition);
			}
			// A negative viewport depth means the point is behind the camera, so the label is
			// hidden instead of being drawn mirrored.
			if (screenPosition.z < 0)
			{
				mLocationMarkerLabel.cachedGameObject.SetActive(false);
			}
			else
			{
				mLocationMarkerLabel.cachedGameObject.SetActive (true);
				
				Vector3 viewPosition = UIManager.instance.mUICamera.cachedCamera.ViewportToWorldPoint (screenPosition);
				
				// The viewport point is turned into a position in the UI camera's space, and depth
				// is flattened to the UI plane.
				viewPosition.z = 0;
				
				mLocationMarkerLabel.cachedTransform.position = viewPosition;
			}
		}
	}

	/* Each frame we create a label for every waypoint that doesn't have one yet.
	 * We also update the positions of the labels so that
	 * they line up with the waypoints
	 */
	public void UnityUpdate()
	{
		Waypoint dequeuedWaypoint;
		
		// Only one queued label is destroyed per call, so a queue of three takes three frames to
		// empty.
		if(mDeleteLabelQueue.Count > 0 && mDeleteLabelQueue.TryDequeue(out dequeuedWaypoint))
		{
			DeleteLabel(dequeuedWaypoint);
		}
		
		// The location marker is updated before the waypoints, so it keeps working when the early
		// return for a missing main camera skips them.
		UpdateLocationMarker();
		
		for (int i = 0; i < mWaypoints.Count; i++)
		{
			Waypoint checking = mWaypoints[i];
			if(checking == null)
				continue;

			if (!checking.mbHasLabel)
			{
				//if we don't have a label for the waypoint, add one now
				GenerateWaypointLabel(checking);
			}

			//This should really never happen
			if(checking.mWrapper != null && checking.mWrapper.mbHasGameObject)
			{
				// Checks that the world object spawned for the waypoint is still at the waypoint's
				// coordinates.
				if(checking.x != checking.mWrapper.mnX || checking.y != checking.mWrapper.mnY || checking.z != checking.mWrapper.mnZ)
					throw new AssertException("wrapper positioning fuckup");
			}
			
			Vector3 unityPosition = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity (checking.x, checking.y, checking.z);
			unityPosition.x += 0.5f;
			unityPosition.z += 0.5f;
			unityPosition.y += WAYPOINT_HEIGHT_OFFSET;

			// Without a main camera the method returns, so the remaining waypoints are skipped on
			// this call.
			if (Camera.main == null)
			{
				return;
			}

                // Uses the holo camera while the Holobase is open, as the location marker does.
                Vector3 screenPosition = (Holobase.mbBaseActive ? Holobase.instance.HoloCamera : Camera.main).WorldToViewportPoint(unityPosition);

                // Labels of waypoints behind the camera are hidden; the others are shown and moved
                // to the projected point on the UI plane.
                if (screenPosition.z < 0)
			{
				if(checking.mbHasLabel)
					checking.mLabel.cachedGameObject.SetActive(false);
			}
			else
			{
				if(checking.mbHasLabel)
				{
					checking.mLabel.cachedGameObject.SetActive (true);
					Vector3 viewPosition = UIManager.instance.mUICamera.cachedCamera.ViewportToWorldPoint (screenPosition);
					viewPosition.z = 0;
					checking.mLabel.cachedTransform.position = viewPosition;
				}
			}
		}
	}
	
	/// <summary>
	/// Requires that the label still exists, which holds because RemoveWaypoint queues only
	/// waypoints whose mbHasLabel is set.
	/// </summary>
	private void DeleteLabel(Waypoint toDelete)
	{
		//delete the old label
		UnityEngine.Object.Destroy (toDelete.mLabel.cachedGameObject);
		toDelete.mLabel = null;
		toDelete.mbHasLabel = false;
	}

	private void GenerateWaypointLabel(Waypoint waypoint)
	{
		// The flag is set before the label is built, so UnityUpdate does not try again for this
		// waypoint on later frames.
		waypoint.mbHasLabel = true;
		UILabel newLabel = UnityEngine.Object.Instantiate( UIManager.instance.Waypoint_Name_Label ).GetComponent<UILabel>();
		
		
		newLabel.cachedTransform.parent = UIManager.instance.Waypoint_Label_Panel.transform;
		
		
		newLabel.cachedTransform.localScale = UIManager.Waypoint_Scale;
		newLabel.text = waypoint.name;
		// The label text and colour come from the waypoint, so the colours picked in
		// ConsoleCommand appear here.
		newLabel.color = new Color (waypoint.r, waypoint.g, waypoint.b);
		
		waypoint.mLabel = newLabel;

	}

	//modifies the waypoint list based on user input. Commands are add and remove
	public static void ConsoleCommand(string parameters)
	{
		// Splits on whitespace; only the first token picks the command, and the rest of the raw
		// text is the waypoint name.
		string[] splitString = parameters.Split();
		splitString = ConsoleHelper.Filter(splitString);
		
		if( splitString.Length == 0)
		{
			Console.LogTargetFunction("usage: waypoint <command>",ConsoleMessageType.Log);
			Console.LogTargetFunction("valid commands: add remove",ConsoleMessageType.Log);
			return;
		}

		// Lower-casing makes the command word case-insensitive, while the name keeps its case.
		splitString[0] = splitString[0].ToLower();
		
		if (splitString[0] == "add")
		{
			if( splitString.Length == 1)
			{
				Console.LogTargetFunction("usage: waypoint add <name> (<r> <g> <b>)",ConsoleMessageType.Log);
				return;
			}
			
			// Takes everything after the first space, so "add My Base" gives the name "My Base",
			// spaces included.
			string waypointName = parameters.Substring( parameters.IndexOf(' ') + 1 );
			
			long x = WorldScript.mLocalPlayer.mnWorldX;
			long y = WorldScript.mLocalPlayer.mnWorldY;
			long z = WorldScript.mLocalPlayer.mnWorldZ;

            System.Random random = new System.Random();
            // Each channel falls in [0.75, 1.0), because NextDouble returns a value in [0, 1) and
            // it is scaled by 0.25, giving light colours.
            float r = 0.75f + (float)random.NextDouble() * 0.25f;
            float g = 0.75f + (float)random.NextDouble() * 0.25f;
            float b = 0.75f + (float)random.NextDouble() * 0.25f;

            // The waypoint is placed at the local player's current world position and is added
            // through the local player's manager, not through a given instance.
            WorldScript.mLocalPlayer.mWaypointManager.AddWaypoint (x,y,z, waypointName, r, g, b);
			
			Console.LogTargetFunction("added waypoint '"+waypointName+"'",ConsoleMessageType.Log);
			
		}
		else if (splitString[0] == "remove")
		{
			if( splitString.Length == 1)
			{
				Console.LogTargetFunction("usage: waypoint remove <name>",ConsoleMessageType.Log);
				return;
			}
			
			string waypointName = parameters.Substring( parameters.IndexOf(' ') + 1 );
			
			
			// Uses the same rest-of-line name, matched without regard to case by RemoveWaypoint.
			if(WorldScript.mLocalPlayer.mWaypointManager.RemoveWaypoint(waypointName))
			{
				Console.LogTargetFunction("\""+waypointName+"\" removed from waypoint list",ConsoleMessageType.Log);
			}
			else
			{
				Console.LogTargetFunction("\""+waypointName+"\" not found in waypoint list",ConsoleMessageType.Error);	
			}
			
		}
		else
		{
			Console.LogTargetFunction("Unknown command: "+splitString[0],ConsoleMessageType.Error);
		}
	}
	
}
