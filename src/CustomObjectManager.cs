/*
 * Tracks every custom object design and which design fills each block slot, and keeps that state
 * in step with disk and network. Buildable slots map cube types from 32512 upward to design IDs in
 * mBuildableSlots, while mNonBuildableSlots is indexed by slot number; mFile holds a parallel
 * array of file names per slot that PopulateSlots turns into IDs and UpdateSlotsFile turns back
 * into names. On the server, QueueDesignLoadJob queues loads and DiskUpdate drains them, after
 * saving dirty designs and the slot file. UnityUpdate rebuilds dirty dynamic meshes on the main
 * thread and hands new ones to mDynamicManager.
 */
using System;
using System.Collections.Generic;
using Ionic.Zip;
using UnityEngine;

public class CustomObjectManager
{
	/// <summary>
	/// Next design ID to hand out. Only GetNewDesignID advances it, under mIdLock, so IDs start at
	/// 1 and each call gets a distinct value.
	/// </summary>
	public int mnNextID = 1;
	public const int OBJECT_DIM = 8;
	public const int OBJECT_SIZE = 512;
	/// <summary>
	/// Stored in a slot array when the slot is empty, and returned by GetDesignIDFromName for an
	/// unknown file.
	/// </summary>
	public const int NO_DESIGN = -1;
	
	private System.Random mRand;
	
	/// <summary>
	/// Set once by Instantiate; other classes reach the manager through it.
	/// </summary>
	public static CustomObjectManager instance;
	
	public WorkshopManager mWorkshopManager;
	
	public object mIdLock;
	
	public CustomObjectParser mParser;
	public CustomObjectFile mFile;
	public DynamicCustomObjectManager mDynamicManager;
	
	public List<CustomObjectDesign> mObjectDesigns;
	public Dictionary<int,CustomObjectDesign> mObjectDesignDict;
	/// <summary>
	/// Design ID per buildable cube type, indexed by cubeType - 32512, so the 16385 entries cover
	/// cube types 32512 to 48896. NO_DESIGN marks a free slot.
	/// </summary>
	public int[] mBuildableSlots;
	/// <summary>
	/// Design ID per non-buildable slot, indexed by the slot number itself (0 to 20).
	/// </summary>
	public int[] mNonBuildableSlots;
	/// <summary>
	/// Cube type of the lowest free buildable slot as found by GetFirstFreeSlot, or 0 when every
	/// slot is taken. It is refreshed after each buildable assignment made here.
	/// </summary>
	public ushort mnFreeBuildableSlot;
	
	/// <summary>
	/// Maps a file name to its design ID. DiskUpdate writes -1 for a file that has vanished. Client
	/// designs from AddClientDesign are not entered here.
	/// </summary>
	private Dictionary<string,int> mFileIdDic;
	
	/// <summary>
	/// Load orders, drained by DiskUpdate.
	/// </summary>
	public ConcurrentQueue<CustomObjectLoadOrder> mLoadQueue;
	
	public Queue<CustomObjectDesign> mGenerateMeshQueue;
	
	public bool mbDirty;
	public bool mbSlotsDirty;
	/// <summary>
	/// Guards InitServer so the slot file is read and applied only once.
	/// </summary>
	private bool mbInited;

	protected CustomObjectManager ()
	{
		mWorkshopManager = new WorkshopManager();
		mDynamicManager = new DynamicCustomObjectManager();
		
		mRand = new System.Random();
		
		mFile = new CustomObjectFile(this);
		mObjectDesigns = new List<CustomObjectDesign>();
		mObjectDesignDict = new Dictionary<int, CustomObjectDesign>();
		mFileIdDic = new Dictionary<string, int>();
		mParser = new CustomObjectParser(this);
		// Every slot starts empty (NO_DESIGN) until InitServer or a network assignment fills it.
		mBuildableSlots = new int[16385];
		for (int i = 0; i < 16385; i++)
		{
			mBuildableSlots[i] = -1;
		}
		mNonBuildableSlots = new int[21];
		for (int i = 0; i < 21; i++)
		{
			mNonBuildableSlots[i] = -1;
		}
		mbDirty = false;
		mbSlotsDirty = false;
		
		mIdLock = new object();
		mLoadQueue = new ConcurrentQueue<CustomObjectLoadOrder>();
		
		mGenerateMeshQueue = new Queue<CustomObjectDesign>();
	}
	
	/// <summary>
	/// Creates the singleton on the first call; later calls keep the existing instance.
	/// </summary>
	public static void Instantiate()
	{
		if (instance == null)
		{
			instance = new CustomObjectManager();
		}
	}
	
	/// <summary>
	/// Dedicated servers skip creating the local library directory.
	/// </summary>
	public void InitLibrary()
	{
		if (WorldScript.mbDedicated)
		{
			return;
		}
		mFile.CreateLibraryDirectory();
		return;
	}
	
	/// <summary>
	/// Runs once, and only on the server. It reads the slot file into mFile's name arrays, then
	/// resolves those names to IDs. Slots just read from disk need no saving, so the dirty flag is
	/// cleared before PopulateSlots.
	/// </summary>
	public void InitServer()
	{
		if (mbInited || !WorldScript.mbIsServer)
		{
			return;
		}
		mFile.CreateServerDirectory();
		
		mFile.LoadSlotFile();
		mbSlotsDirty = false;
		
		PopulateSlots();
		mbInited = true;
		return;
	}
	
	public void CleanUp()
	{
		for (int i=0; i < this.mObjectDesigns.Count; i++)
		{
			CustomObjectDesign design = this.mObjectDesigns[i];
			design.CleanUp();
		}
	}

	public void LowFrequencyUpdate()
	{
		mWorkshopManager.LowFrequencyUpdate();
	}

	/// <summary>
	/// Saves dirty designs, then the slot file, then drains the load queue. Slot changes made while
	/// draining set mbSlotsDirty again, and they are written on a later call.
	/// </summary>
	public void DiskUpdate()
	{
		if (this.mbDirty)
		{
			SaveDesigns();
		}
		
		if (this.mbSlotsDirty)
		{
			if (!WorldScript.mbIsServer)
			{
				// Only the server writes the slot file, so reaching this point on a client is
				// treated as a fatal state error.
				throw new AssertException("Can't save slots file on a client! mbSlotsDirty wrongly set to true!");
			}
			// Slot IDs are converted back to file names before the file is written.
			UpdateSlotsFile();
			mFile.SaveSlotFile();
			this.mbSlotsDirty = false;
		}
		
		if (this.mLoadQueue.Count > 0)
		{
			// Drains until the queue is empty or TryDequeue fails. The outer Count check keeps the
			// refresh work below from running when nothing was queued.
			while (this.mLoadQueue.Count > 0)
			{
				CustomObjectLoadOrder nextLoad;
				if (this.mLoadQueue.TryDequeue(out nextLoad))
				{
					CustomObjectDesign nextDesign = nextLoad.mDesign;
					
					// An already loaded design only needs its slot or import target updated. For
					// example, a Buildable order for cube type 32520 writes the ID to index 8.
					if (nextDesign.mbInited)
					{
						if (nextLoad.mType == eCustomObjectLoadOrderType.Buildable)
						{
							this.mBuildableSlots[nextLoad.mSlot - 32512] = nextDesign.mId;
							this.mbSlotsDirty = true;
						}
						else if (nextLoad.mType == eCustomObjectLoadOrderType.NonBuildable)
						{
							this.mNonBuildableSlots[nextLoad.mSlot] = nextDesign.mId;
							this.mbSlotsDirty = true;
						}
						else if (nextLoad.mType == eCustomObjectLoadOrderType.Import)
						{
							this.mWorkshopManager.HandleImportDesign(nextLoad.mSlot, nextDesign);
						}
						else if (nextLoad.mType == eCustomObjectLoadOrderType.Interface)
						{
							//interface already has the design reference it needs, nothing to do here
						}
					}
					else
					{
						// When the file is missing, the design is removed from the slot arrays,
						// the name lookup and the design list. Its file name is then nulled, so
						// QueueLoadBuildableSlot skips it later.
						if (!mFile.CheckDesignFile(nextDesign.mFileName))
						{
							// file vanished clean up
							FindAndClearSlot(nextDesign.mFileName);
							// Keeps the name as a key but maps it to -1, so GetDesignIDFromName
							// reports NO_DESIGN for it.
							this.mFileIdDic[nextDesign.mFileName] = -1;
							this.mObjectDesignDict.Remove(nextDesign.mId);
							this.mObjectDesigns.Remove(nextDesign);
							
							if (nextLoad.mType == eCustomObjectLoadOrderType.Import)
							{
								// The workshop still gets a reply, with null to signal the failed
								// import.
								this.mWorkshopManager.HandleImportDesign(nextLoad.mSlot, null);
							}
							
							Debug.LogWarning("Detail block " + nextDesign.mFileName + " does not exist");
							nextDesign.mFileName = null;
						}
						else
						{
							// Imports and ordinary loads read the file through different calls;
							// either way, the network layer is told that the design is now loaded.
							if (nextLoad.mType == eCustomObjectLoadOrderType.Import)
							{
								this.mFile.ImportDesign(nextDesign);
							}
							else
							{
								this.mFile.LoadDesign(nextDesign);
							}
							
							if (nextLoad.mType == eCustomObjectLoadOrderType.Import)
							{
								this.mWorkshopManager.HandleImportDesign(nextLoad.mSlot, nextDesign);
								Debug.Log("Imported custom " + nextDesign.mFileName);
							}
							else if (nextLoad.mType == eCustomObjectLoadOrderType.Interface)
							{
								//interface already has the design reference it needs, nothing to do here
							}
							NetworkManager.instance.HandleLoadedCustom(nextDesign);
						}
					}
				}
				else
				{
					break;
				}
			}
			
			// The frustum customs are rebuilt, and the workshop, previews and entity check are
			// notified, only once the whole queue is drained and a local player exists. A burst of
			// loads therefore triggers a single refresh.
			if (WorldScript.mbHasPlayer && this.mLoadQueue.Count == 0)
			{
				WorldScript.instance.mPlayerFrustrum.RebuildStaticCustoms();
				
				this.mWorkshopManager.HandleNewDesignsLoaded();
				CustomObjectPreviewManager.instance.HandleNewDesignsLoaded();
				
				GameManager.instance.mbDoFullEntityCheck = true;
			}
		}
	}
	
	/// <summary>
	/// Main-thread pass that renders every design flagged by MarkDesignDirty or by
	/// DynamicCustomObjectManager.AddObject.
	/// </summary>
	public void UnityUpdate()
	{
		for (int i=0; i<this.mObjectDesigns.Count; i++)
		{
			CustomObjectDesign design = this.mObjectDesigns[i];
			if (design != null)
			{
				if (design.mbDynamicMeshDirty)
				{
					// Captured before rendering, so only a design's first mesh triggers
					// HandleNewMesh, which attaches it to existing game objects.
					bool newMesh = !design.mbHasMesh;
					SegmentMeshCreator.instance.RenderCustomDesign(design, ref design.mDynamicMeshes, ref design.mDynamicMaterials);
					design.mbHasMesh = true;
					if (newMesh)
					{
						mDynamicManager.HandleNewMesh(design);
					}
					design.mbDynamicMeshDirty = false;
					Debug.Log("Updated dynamic mesh for " + design.mName);
				}
			}
		}
		
		mDynamicManager.UnityUpdate();
	}
	
	/// <summary>
	/// Releases a design's meshes; DynamicCustomObjectManager.RemoveObject calls this when a
	/// design's last dynamic object is removed.
	/// </summary>
	public void DropMesh(int designId)
	{
		CustomObjectDesign design = this.GetDesign(designId);
		if (design != null && design.mbHasMesh)
		{
			design.DropMeshes();
		}
	}
	
	/// <summary>
	/// Takes a cube type. A design whose file was found missing has a null name and is not queued
	/// again.
	/// </summary>
	public void QueueLoadBuildableSlot(int slot)
	{
		CustomObjectDesign design = GetDesignFromCube((ushort)slot);
		if (design == null)
		{
			return;
		}
		if (design.mFileName == null)
		{
			return;
		}
		
		QueueDesignLoadJob(design, slot, eCustomObjectLoadOrderType.Buildable);
	}
	
	public void QueueLoadNonBuildableSlot(int slot)
	{
		int designId = this.mNonBuildableSlots[slot];
		CustomObjectDesign design = this.GetDesign(designId);
		if (design == null)
		{
			return;
		}
		
		QueueDesignLoadJob(design, slot, eCustomObjectLoadOrderType.NonBuildable);
	}
	
	/// <summary>
	/// On the server, the order goes to mLoadQueue for DiskUpdate; a client asks the server for the
	/// design instead. The Contains check skips an order equal to one already waiting.
	/// </summary>
	public void QueueDesignLoadJob(CustomObjectDesign design, int slot, eCustomObjectLoadOrderType type)
	{
		if (WorldScript.mbIsServer)
		{
			CustomObjectLoadOrder nextOrder = new CustomObjectLoadOrder();
			nextOrder.mDesign = design;
			nextOrder.mSlot = slot;
			nextOrder.mType = type;
			
			if (mLoadQueue.Count > 0 && mLoadQueue.Contains(nextOrder))
			{
				return;
			}
			
			this.mLoadQueue.Enqueue(nextOrder);
			Debug.Log("Queued load job for: " + design.mFileName);
		}
		else
		{
			NetworkManager.instance.RequestCustomDesign(design);
		}
	}
	
	/// <summary>
	/// Registers a design known only by its file name and not yet loaded. A second call with the
	/// same name is ignored, so one file never gets two IDs.
	/// </summary>
	public void AddStubDesign(string fileName)
	{
		if (mFileIdDic.ContainsKey(fileName))
		{
			Debug.LogWarning("CustomObjectManager: Identical design file name found. design assigned to multiple slots? skipping " + fileName);
			return;
		}
		
		int id = GetNewDesignID();
		
		CustomObjectDesign newDesign = new CustomObjectDesign(fileName, id);

		this.mObjectDesigns.Add(newDesign);
		this.mObjectDesignDict.Add(newDesign.mId, newDesign);
		this.mFileIdDic.Add(newDesign.mFileName, newDesign.mId);
	}
	
	/// <summary>
	/// Client-side placeholder under an ID supplied by the caller. It has no file name and is not
	/// added to mFileIdDic; Dictionary.Add throws if the ID is already present.
	/// </summary>
	public CustomObjectDesign AddClientDesign(int id)
	{
		CustomObjectDesign design = new CustomObjectDesign(null, id);
		this.mObjectDesigns.Add(design);
		this.mObjectDesignDict.Add(design.mId, design);
		return design;
	}
	
	/// <summary>
	/// Empties every buildable and non-buildable slot whose stored file name equals filename; null
	/// entries never match. It marks the slot file dirty even when nothing matched.
	/// </summary>
	private void FindAndClearSlot(string filename)
	{
		for (int i = 0; i < mBuildableSlots.Length; i++)
		{
			if (filename.Equals(mFile.mBuildableSlotFile[i]))
			{
				mFile.mBuildableSlotFile[i] = null;
				mBuildableSlots[i] = NO_DESIGN;
			}
		}
		for (int i = 0; i < mNonBuildableSlots.Length; i++)
		{
			if (filename.Equals(mFile.mNonBuildableSlotFile[i]))
			{
				mFile.mNonBuildableSlotFile[i] = null;
				mNonBuildableSlots[i] = NO_DESIGN;
			}
		}
		mbSlotsDirty = true;
	}
	
	public CustomObjectDesign GetDesign(int designID)
	{
		CustomObjectDesign result;
		if (mObjectDesignDict.TryGetValue(designID, out result))
		{
			return result;
		}
		return null;
	}
	
	/// <summary>
	/// Returns -1 for an unknown name, and also for a name that DiskUpdate marked as vanished.
	/// </summary>
	public int GetDesignIDFromName(string fileName)
	{
		int result;
		if (mFileIdDic.TryGetValue(fileName, out result))
		{
			return result;
		}
		return NO_DESIGN;
	}
	
	/// <summary>
	/// Takes a cube type, so slot 32512 reads entry 0.
	/// </summary>
	public string GetFileNameForBuildableSlot(int slot)
	{
		return this.mFile.mBuildableSlotFile[slot - 32512];
	}
	
	public string GetFileNameForNonBuildableSlot(int slot)
	{
		return this.mFile.mNonBuildableSlotFile[slot];
	}
	
	/// <summary>
	/// Points the design's current file name at its ID, then drops the old name when one is given,
	/// so a rename leaves a single entry.
	/// </summary>
	public void StoreFileName(CustomObjectDesign design, string oldName)
	{
		string name = design.mFileName;
		int designId;
		if (this.mFileIdDic.TryGetValue(name, out designId))
		{
			this.mFileIdDic[name] = design.mId;
		}
		else
		{
			this.mFileIdDic.Add(name, design.mId);
		}
		if (!string.IsNullOrEmpty(oldName))
		{
			this.mFileIdDic.Remove(oldName);
		}
	}
	
	public int GetDesignIDFromNonBuildableSlot(int slot)
	{
		return mNonBuildableSlots[slot];
	}
	
	public int GetDesignIDFromCube(ushort cubeType)
	{
		return mBuildableSlots[cubeType - 32512];
	}
	
	public CustomObjectDesign GetDesignFromCube(ushort cubeType)
	{
		return GetDesign(mBuildableSlots[cubeType - 32512]);
	}
	
	/// <summary>
	/// Linear scan from the lowest cube type. For example, if indices 0 to 2 are used and 3 is
	/// free, it returns 32515. It returns 0 when every slot is full, and callers treat 0 as no
	/// slot.
	/// </summary>
	public ushort GetFirstFreeSlot()
	{
		for (int i = 0; i < mBuildableSlots.Length; i++)
		{
			if (mBuildableSlots[i] == NO_DESIGN)
			{
				return (ushort)(32512 + i);
			}
		}
		return 0;
	}
	
	/// <summary>
	/// Applies a slot assignment received over the network. Buildable slots arrive as cube types
	/// and NonBuildable slots as raw indices; any other type is logged and ignored.
	/// </summary>
	public void HandleNetworkSlotAssignment(int id, int slot, eCustomObjectLoadOrderType type)
	{
		if (type == eCustomObjectLoadOrderType.Buildable)
		{
			mBuildableSlots[slot - 32512] = id;
		}
		else if (type == eCustomObjectLoadOrderType.NonBuildable)
		{
			mNonBuildableSlots[slot] = id;
		}
		else
		{
			Debug.LogError("Can't assign slot for load order type: " + type.ToString());
		}
	}
	
	/// <summary>
	/// Produces names such as "Design " followed by a non-negative random int.
	/// </summary>
	private string GenerateRandomName()
	{
		return "Design " + mRand.Next();
	}
	
	/// <summary>
	/// The lock makes the read-and-increment atomic when this is called from more than one thread.
	/// </summary>
	public int GetNewDesignID()
	{
		lock (mIdLock)
		{
			return mnNextID++;
		}
	}
	
	/// <summary>
	/// Builds a blank design of the given dimension with a random name and a fresh ID. It is listed
	/// and indexed by ID but has no file name yet.
	/// </summary>
	private CustomObjectDesign CreateDummyDesign(int dim)
	{
		CustomObjectDesign design = new CustomObjectDesign(dim);
		design.mName = GenerateRandomName();
		design.mId = GetNewDesignID();
		design.mbNewDesign = true;
		
		this.mObjectDesigns.Add(design);
		this.mObjectDesignDict.Add(design.mId, design);
		
		return design;
	}
	
	/// <summary>
	/// Places a new blank design in the given cube-type slot, overwriting any ID already there,
	/// then refreshes the cached free slot.
	/// </summary>
	public int CreateBuildableDesign(ushort lSlotID, int dim)
	{
		CustomObjectDesign design = CreateDummyDesign(dim);
		
		mBuildableSlots[lSlotID - 32512] = design.mId;
		mnFreeBuildableSlot = GetFirstFreeSlot();
		
		return design.mId;
	}
	
	/// <summary>
	/// Uses the cached free slot instead of scanning. Returns 0 without assigning anything when no
	/// slot is left.
	/// </summary>
	public ushort AssignToFreeSlot(int designID)
	{
		ushort slot = mnFreeBuildableSlot;
		if (slot == 0)
		{
			Debug.Log("Player ran out of slots?");
			return 0;
		}
		mBuildableSlots[slot - 32512] = designID;
		mnFreeBuildableSlot = GetFirstFreeSlot();
		return slot;
	}
	
	public int CreateNonBuildableDesign(int lnNonBuildableSlot, int dim)
	{
		CustomObjectDesign design = CreateDummyDesign(dim);
		
		mNonBuildableSlots[lnNonBuildableSlot] = design.mId;
		
		return design.mId;
	}
	
	/// <summary>
	/// Sets both dirty flags so the next DiskUpdate saves the design. A dynamic design also gets
	/// its mesh rebuilt on the next UnityUpdate.
	/// </summary>
	public void MarkDesignDirty(CustomObjectDesign design)
	{
		design.mbDirty = true;
		this.mbDirty = true;
		if (design.mbIsDynamic)
		{
			design.mbDynamicMeshDirty = true;
		}
	}
	
	public bool HasDesign(ushort newBlock)
	{
		return !(this.mBuildableSlots[newBlock - 32512] == NO_DESIGN);
	}
	
	/// <summary>
	/// Gives the design a random name if it has none, then builds a file name from it: cleaned by
	/// Util.MakeDiskSafe, cut to 24 characters, and given the extension. For example, a
	/// 30-character name keeps only its first 24. The result is passed by ref so
	/// CheckDesignFilename can change it.
	/// </summary>
	public string GetDesignFilename(CustomObjectDesign design)
	{
		if (string.IsNullOrEmpty(design.mName))
		{
			design.mName = GenerateRandomName();
		}
		
		string fileName = Util.MakeDiskSafe(design.mName);
		if (fileName.Length > 24)
			fileName = fileName.Substring(0, 24);
		
		fileName = fileName + CustomObjectFile.CUSTOM_EXTENSION;
		this.mFile.CheckDesignFilename(ref fileName);
		return fileName;
	}
	
	/// <summary>
	/// Resolves mFile's slot file names to IDs through mFileIdDic. A name with no matching entry is
	/// cleared from both arrays. Finally, the first free buildable slot is cached.
	/// </summary>
	private void PopulateSlots()
	{
		for (int i = 0; i < this.mBuildableSlots.Length; i++)
		{
			if (mFile.mBuildableSlotFile[i] != null)
			{
				int id;
				if (this.mFileIdDic.TryGetValue(mFile.mBuildableSlotFile[i], out id))
				{
					this.mBuildableSlots[i] = id;
				}
				else
				{
					this.mBuildableSlots[i] = NO_DESIGN;
					this.mFile.mBuildableSlotFile[i] = null;
				}
			}
			else
			{
				this.mBuildableSlots[i] = -1;
			}
		}
		for (int i = 0; i < this.mNonBuildableSlots.Length; i++)
		{
			if (mFile.mNonBuildableSlotFile[i] != null)
			{
				int id;
				if (this.mFileIdDic.TryGetValue(mFile.mNonBuildableSlotFile[i], out id))
				{
					this.mNonBuildableSlots[i] = id;
				}
				else
				{
					this.mNonBuildableSlots[i] = NO_DESIGN;
					this.mFile.mNonBuildableSlotFile[i] = null;
				}
			}
			else
			{
				this.mNonBuildableSlots[i] = NO_DESIGN;
			}
		}
		mnFreeBuildableSlot = GetFirstFreeSlot();
	}
	
	/// <summary>
	/// The reverse of PopulateSlots: writes the current file name for each ID before the slot file
	/// is saved. An ID with no matching design is cleared.
	/// </summary>
	private void UpdateSlotsFile()
	{
		for (int i = 0; i < this.mBuildableSlots.Length; i++)
		{
			int id = this.mBuildableSlots[i];
			if ( id == NO_DESIGN)
			{
				if (mFile.mBuildableSlotFile[i] != null)
				{
					this.mFile.mBuildableSlotFile[i] = null;
				}
			}
			else
			{
				CustomObjectDesign design = this.GetDesign(id);
				if (design == null)
				{
					this.mFile.mBuildableSlotFile[i] = null;
					this.mBuildableSlots[i] = NO_DESIGN;
					continue;
				}
				this.mFile.mBuildableSlotFile[i] = design.mFileName;
			}
		}
		for (int i = 0; i < this.mNonBuildableSlots.Length; i++)
		{
			int id = this.mNonBuildableSlots[i];
			if (id == NO_DESIGN)
			{
				if (mFile.mNonBuildableSlotFile[i] != null)
				{
					this.mFile.mNonBuildableSlotFile[i] = null;
				}
			}
			else
			{
				CustomObjectDesign design = this.GetDesign(id);
				if (design == null)
				{
					this.mFile.mNonBuildableSlotFile[i] = null;
					this.mNonBuildableSlots[i] = NO_DESIGN;
					continue;
				}
				this.mFile.mNonBuildableSlotFile[i] = design.mFileName;
			}
		}
	}
	
	/// <summary>
	/// Writes each design flagged dirty. Only the manager's flag is cleared here.
	/// </summary>
	public void SaveDesigns()
	{
		for (int i = 0; i < this.mObjectDesigns.Count; i++)
		{
			CustomObjectDesign design = mObjectDesigns[i];
			if (design.mbDirty)
			{
				this.mFile.SaveDesign(design);
			}
		}
		this.mbDirty = false;
	}
	
	/// <summary>
	/// Copies the design's entity flag into CubeHelper's table, which is indexed by cube type. Cube
	/// types 0 and 65535 are skipped.
	/// </summary>
	public static void UpdateCubeHelperBooleans(CustomObjectDesign design, ushort mSlotID)
	{
		if (mSlotID == 0 || mSlotID == 65535)
		{
			return;
		}
		CubeHelper.mabHasEntity[mSlotID] = design.mbHasEntity;
		Debug.Log("Updated cube helper booleans for slot " + mSlotID);
	}
}
