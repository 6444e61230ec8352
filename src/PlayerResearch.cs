/*
 * Tracks what one player, or in shared mode the whole server, has scanned, learned and researched:
 * pending block scans, known blocks, known recipe keys, finished research projects and a research
 * point balance. On the server this state is saved through two files registered with the world's
 * disk thread, and the read and write callbacks here turn the lists into binary data and back.
 * Where those files live depends on whether research is shared across the world or kept per
 * player. Every method that changes state follows one pattern: it updates the local lists, then a
 * client forwards the change to the server as an interface command, a hosting server in shared
 * mode queues it on the server thread, and the server marks the matching file dirty after a delay.
 * HandleNetworkCommand runs a client's command again on that player's server-side instance.
 * Scanning and granting knowledge are refused until mbReady is set, which CheckReady does on the
 * server and MarkClientReady does on a client.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// One instance belongs to each Player. Only the server registers file handlers, so on a client
/// mScansFile and mResearchFile stay null.
/// </summary>
public class PlayerResearch
{
    #region constants

    /// <summary>
    /// The scan file starts with this Int32, and ReadScanFileData throws on any other value, so
    /// changing it makes existing scan files unreadable.
    /// </summary>
    public const string SCAN_FILE = "scans.dat";
    public const int SCAN_VERSION = 0;

    public const string RESEARCH_FILE = "research.dat";
    /// <summary>
    /// Written first in the research file and checked by ReadResearchFileData in the same way as
    /// SCAN_VERSION.
    /// </summary>
    public const int RESEARCH_VERSION = 0;

    public const string UnknownSprite = "Unknown";
    public const string UnknownMaterial = "Unknown Material";

    #endregion

    #region network interface strings
    /// <summary>
    /// Sent with every command from this class. HandleNetworkCommand switches on the command
    /// strings below, so client and server must use these exact values.
    /// </summary>
    public const string InterfaceName = "PlayerResearch";
    public const string InterfaceScan = "Scan";
    public const string InterfaceGiveBlockKnowledge = "GiveBlockKnowledge";
    public const string InterfaceGiveRP = "GiveRP";
    public const string InterfaceResearchScan = "ResearchScan";
    public const string InterfaceResearchRecipe = "ResearchRecipe";
    public const string InterfaceResearchProject = "ResearchProject";
    #endregion

    #region fields

    // file containing scanned blocks (on host, this file can be shared)
    IFCFileHandler mScansFile;

    // file containing unlocked blocks and recipes (on host, this file can be shared)
    IFCFileHandler mResearchFile;

    // local shareresearch flag
    public static bool mbShareResearch;

    // singleton instance when in shared mode
    public static PlayerResearch mSharedResearch;

    // flag used to ensure that a newplayer is only granted release 1 starting equipment once
    private bool mbGivenStartingKnowledge;
    #endregion

    /// <summary>
    /// The owning player. It supplies the user name used in log messages and the per-player
    /// directory used in separate mode.
    /// </summary>
    private Player mPlayer;

    /// <summary>
    /// things players must scan to learn about their environment
    /// </summary>
    public int mnResearchPoints;
    /// <summary>
    /// Scanned blocks that have not been researched yet. Research and AddSharedBlock overwrite used
    /// entries with CubeType.Invalid instead of removing them, so the list keeps its length until
    /// the scan file is written and read again, because WriteScanFileData skips those entries.
    /// </summary>
    public List<CubeType> mBlockScans;

    /// <summary>
    /// things players must research to unlock eg: machines, blocks, recipes, researches
    /// </summary>
    public List<CubeType> mKnownBlocks;
    /// <summary>
    /// Researched recipe keys. They are saved in the research file together with mnResearchPoints.
    /// </summary>
    public List<string> mKnownRecipes;
    /// <summary>
    /// Finished projects. They are saved by Key and looked up again on load, and membership is
    /// tested with Contains.
    /// </summary>
    public List<ResearchDataEntry> mKnownProjects;


	/// <summary>
	/// Checked by Scan, GiveResearch, GiveResearchPoints and Research(CubeType), which do nothing
	/// while it is false.
	/// </summary>
	public bool mbReady = false;

	/// <summary>
	/// Creates empty lists, and on the server also picks shared or separate mode and registers the
	/// two managed files. The disk thread later calls the read, write and check callbacks passed
	/// here.
	/// </summary>
	public PlayerResearch( Player player)
	{
        mPlayer = player;

        mBlockScans = new List<CubeType>();
        mKnownBlocks = new List<CubeType>();
        mKnownRecipes = new List<string>();
        mKnownProjects = new List<ResearchDataEntry>();

        // only if serverside
        if (WorldScript.mbIsServer)
        {
			// A world mnSharedResearchMode of 0 means shared. The static mSharedResearch then
			// points at the server instance that was built most recently.
			mbShareResearch = WorldScript.instance.mWorldData.mnSharedResearchMode == 0;
            if (mbShareResearch)
                mSharedResearch = this;

            if (mbShareResearch)
            {
                // In shared mode both files sit in the world directory. The check callbacks
                // CheckSharedScans and CheckSharedResearch can seed them from this player's own
                // files.
                string scanPath = WorldScript.GetWorldPath()+Path.DirectorySeparatorChar+SCAN_FILE;
                string researchPath = WorldScript.GetWorldPath()+Path.DirectorySeparatorChar+RESEARCH_FILE;

                mScansFile = WorldScript.instance.mDiskThread.RegisterManagedFile(
                    WriteScanFileData, ReadScanFileData, CheckSharedScans, scanPath);

                mResearchFile = WorldScript.instance.mDiskThread.RegisterManagedFile(
                    WriteResearchFileData, ReadResearchFileData, CheckSharedResearch, researchPath);
            }
            else
            {
                // In separate mode the files sit in the player's own directory, and
                // ConvertPlayerDirectory makes sure that directory exists.
                string scanPath = mPlayer.mSettings.GetPlayerDirectory()+Path.DirectorySeparatorChar+SCAN_FILE;
                string researchPath = mPlayer.mSettings.GetPlayerDirectory()+Path.DirectorySeparatorChar+RESEARCH_FILE;

                mScansFile = WorldScript.instance.mDiskThread.RegisterManagedFile(
                    WriteScanFileData, ReadScanFileData, ConvertPlayerDirectory , scanPath);

                mResearchFile = WorldScript.instance.mDiskThread.RegisterManagedFile(
                    WriteResearchFileData, ReadResearchFileData, ConvertPlayerDirectory, researchPath);
            }

            Debug.Log("Initialising research in "+(mbShareResearch?"shared":"separate")+" mode.");
         }
	}

    public void MarkScansDirty()
    {
        // Server only, because a client never registers file handlers. The delayed variants pass
        // delaySeconds on to the handler's MarkDirty.
        if (!WorldScript.mbIsServer) throw new AssertException("PlayerResearch MarkScansDirty should not be called on a client!");

        if (mScansFile!=null)
            mScansFile.MarkDirty();
    }

    public void MarkScansDirtyDelayed(int delaySeconds)
    {
        if (!WorldScript.mbIsServer) throw new AssertException("PlayerResearch MarkScansDirtyDelayed should not be called on a client!");

        if (mScansFile!=null)
            mScansFile.MarkDirty(delaySeconds);
    }


    public void MarkResearchDirty()
    {
        if (!WorldScript.mbIsServer) throw new AssertException("PlayerResearch MarkResearchDirty should not be called on a client!");

        if (mResearchFile!=null)
            mResearchFile.MarkDirty();
    }

    public void MarkResearchDirtyDelayed(int delaySeconds)
    {
        if (!WorldScript.mbIsServer) throw new AssertException("PlayerResearch MarkResearchDirtyDelayed should not be called on a client!");

        if (mResearchFile!=null)
            mResearchFile.MarkDirty(delaySeconds);
    }

    public void MarkClientReady()
    {
        // Clients have no files to load, so they become ready only when this is called. CheckReady
        // on a client just returns the flag.
        if (WorldScript.mbIsServer) throw new AssertException("PlayerResearch MarkClientReady should not be called on the server!");

        mbReady = true;
    }
			
    /// <summary>
    /// Check callback for separate mode. It only makes sure the player directory is there.
    /// </summary>
    private void ConvertPlayerDirectory()
    {
        mPlayer.mSettings.CheckAndCreatePlayerDirectory();
    }
				
    /// <summary>
    /// If the shared research file is missing, this copies this player's personal file into the
    /// world directory so their existing progress becomes the shared starting point. An existing
    /// shared file is never overwritten here, and if neither file exists nothing is copied.
    /// </summary>
    private void CheckSharedResearch()
    {
        string shared = WorldScript.GetWorldPath()+Path.DirectorySeparatorChar+RESEARCH_FILE;
        if (!File.Exists(shared))
        {
            string sample = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + RESEARCH_FILE;
            if (File.Exists(sample))
            {
                File.Copy(sample, shared);
            }
        }
    }

    /// <summary>
    /// Same seeding as CheckSharedResearch, applied to the scan file.
    /// </summary>
    private void CheckSharedScans()
    {
        string shared = WorldScript.GetWorldPath()+Path.DirectorySeparatorChar+SCAN_FILE;
        if (!File.Exists(shared))
        {
            string sample = mPlayer.mSettings.GetPlayerDirectory() + Path.DirectorySeparatorChar + SCAN_FILE;
            if (File.Exists(sample))
            {
                File.Copy(sample, shared);
            }
        }
    }

    /// <summary>
    /// Server only. It asks both handlers to load, and CheckReady must then be polled until both
    /// have settled.
    /// </summary>
    public void RequestLoad()
    {
        if (!WorldScript.mbIsServer) throw new AssertException("PlayerResearch RequestLoad should not be called on a client!");

        mScansFile.RequestLoad();
        mResearchFile.RequestLoad();
    }

    /// <summary>
    /// On the server, readiness means both files have left the NotLoaded status, whether they
    /// loaded or were found missing. After the first true result, later calls return at once.
    /// </summary>
    public bool CheckReady()
    {
        if (!WorldScript.mbIsServer)
        {
            // just return the member field if a client
            return mbReady;
        }

        // already set ready
        if (mbReady) return true;

        // files have finished loading... some may not have existed though, so we need to check both!
        mbReady = mScansFile.LoadStatus != FCFileLoadStatus.NotLoaded && mResearchFile.LoadStatus != FCFileLoadStatus.NotLoaded;


        // check if the file doesnt exist
        if (mbReady && mScansFile.LoadStatus == FCFileLoadStatus.DoesNotExist && !mbGivenStartingKnowledge)
        {
            // mbReady is already true at this point, which matters because GiveResearch refuses to
            // run when not ready. Only a missing scan file marks a new player; a missing research
            // file alone does not. The flag limits the grant to once per instance.
            mbGivenStartingKnowledge = true;
            GiveStartingKnowledge();
        }

        // set ready
        if (mbReady)
        {
            // Both handlers are marked ready together, only after loading has settled and any
            // starting knowledge has been added.
            mScansFile.MarkReady();
            mResearchFile.MarkReady();
        }

        // return final outcome
        return mbReady;
    }

    /// <summary>
    /// Asks the disk thread to drop both handlers. On a client both are null and nothing happens.
    /// </summary>
    public void CleanUp()
    {
        if (mScansFile != null)
            mScansFile.FlagForDeregistration();
        if (mResearchFile != null)
            mResearchFile.FlagForDeregistration();
    }

	/// <summary>
	/// Layout: Int32 version, Int32 known-block count, then that many pairs of a UInt16 type and an
	/// Int32 value, then the same for pending scans. Known blocks are stored in this scan file, not
	/// in the research file. The lists are cleared first so a reload replaces the data instead of
	/// appending to it.
	/// </summary>
	private FCFileLoadAttemptResult ReadScanFileData(BinaryReader reader, bool isBackup)
    {
        mKnownBlocks.Clear();
        mBlockScans.Clear();

        int nVersion = reader.ReadInt32();
        if(nVersion != SCAN_VERSION)
        {
            throw new AssertException("Scan file version mismatch");
        }

        int nCount = reader.ReadInt32();

        for(int i = 0; i < nCount; i++)
        {
            // A value can be -1, which is how a block with no matching value entry is stored (see
            // IsKnown(ushort, ushort)).
            ushort cube = reader.ReadUInt16();
            int value = reader.ReadInt32();

            CubeType block = new CubeType(cube, value);
            mKnownBlocks.Add(block);
        }

        nCount = reader.ReadInt32();
        for (int i = 0; i < nCount; i++)
        {
            ushort cube = reader.ReadUInt16();
            int value = reader.ReadInt32();

            CubeType block = new CubeType(cube, value);
            mBlockScans.Add(block);
        }

        Debug.Log("Player knows " + mKnownBlocks.Count + " blocks and has " + mBlockScans.Count + " scans pending");

        return FCFileLoadAttemptResult.Successful;
    }

	/// <summary>
	/// Writes the same layout that ReadScanFileData reads. It always returns true.
	/// </summary>
	private bool WriteScanFileData(BinaryWriter writer)
    {
        writer.Write((Int32)SCAN_VERSION);

        // copying lists like this is rude but we need to modify our output without stepping on the toes of the main thread accessing these lists
        List<CubeType> knownBlocksCopy = new List<CubeType>();
        for (int i = 0; i < mKnownBlocks.Count;i++)
        {
            knownBlocksCopy.Add(mKnownBlocks[i]);
        }

        writer.Write((Int32)knownBlocksCopy.Count);
        for (int i = 0; i < knownBlocksCopy.Count; i++)
        {
            CubeType ct = knownBlocksCopy[i];
            writer.Write(ct.type);
            writer.Write(ct.value);
        }

        List<CubeType> scansCopy = new List<CubeType>();
        for (int i = 0; i < mBlockScans.Count;i++)
        {
            CubeType ct1 = mBlockScans[i];
            // Invalid entries left by Research are dropped here. For example, scans [A, Invalid,
            // B] are written with a count of 2, so after a reload the list is [A, B].
            if (ct1==CubeType.Invalid)
                continue;
            scansCopy.Add(ct1);
        }

        writer.Write((Int32)scansCopy.Count);
        for (int i = 0; i < scansCopy.Count; i++)
        {
            CubeType ct = scansCopy[i];
            writer.Write(ct.type);
            writer.Write(ct.value);
        }

        return true;
    }

    /// <summary>
    /// Layout: Int32 version, Int32 research points, Int32 recipe count and that many strings, then
    /// Int32 project count and that many project keys.
    /// </summary>
    private FCFileLoadAttemptResult ReadResearchFileData(BinaryReader reader, bool isBackup)
    {
        mKnownRecipes.Clear();
        mKnownProjects.Clear();

        int nVersion = reader.ReadInt32();
        if (nVersion != RESEARCH_VERSION)
        {
            throw new AssertException("Research file version mismatch");
        }

        // The point balance is restored as written. A negative balance is not rejected.
        mnResearchPoints = reader.ReadInt32();

        int ccRecipes = reader.ReadInt32();
        for (int i = 0; i < ccRecipes; i++)
        {
            string recipe = reader.ReadString();
            mKnownRecipes.Add(recipe);
        }
		
        int ccProjects = reader.ReadInt32();
        for (int i = 0; i < ccProjects; i++)
        {
            string key = reader.ReadString();
            // A key that no longer resolves to a project is logged and skipped, so the next write
            // leaves it out. The logged project count still includes skipped keys.
            ResearchDataEntry entry = ResearchDataEntry.GetResearchDataEntry(key);
            if (entry!=null)
                mKnownProjects.Add(entry);
            else
                Debug.Log("Found unknown research project: "+key+". old code?");
        }

        Debug.Log("Player researched " + ccRecipes + " recipes and " + ccProjects + " projects");

        return FCFileLoadAttemptResult.Successful;
    }

    /// <summary>
    /// Writes the layout that ReadResearchFileData reads. Projects are written by Key so they can
    /// be resolved again on load.
    /// </summary>
    private bool WriteResearchFileData(BinaryWriter writer)
    {
        writer.Write((Int32)RESEARCH_VERSION);

        writer.Write((Int32)mnResearchPoints);

        // copying lists like this is rude but we need to modify our output without stepping on the toes of the main thread accessing these lists
        List<string> knownBlocksCopy = new List<string>(mKnownRecipes.Count);
        for (int i = 0; i < mKnownRecipes.Count; i++)
        {
            string s = mKnownRecipes[i];
            knownBlocksCopy.Add(s);
        }
        writer.Write((Int32)knownBlocksCopy.Count);
        for (int i = 0; i < knownBlocksCopy.Count; i++)
        {
            writer.Write(knownBlocksCopy[i]);
        }
		
        // copying lists like this is rude but we need to modify our output without stepping on the toes of the main thread accessing these lists
        List<string> knownProject = new List<string>(mKnownProjects.Count);
        for (int i = 0; i < mKnownProjects.Count; i++)
        {
            string s = mKnownProjects[i].Key;
            knownProject.Add(s);
        }
        writer.Write((Int32)knownProject.Count);
        for (int i = 0; i < knownProject.Count; i++)
        {
            writer.Write(knownProject[i]);
        }
		
        return true;
    }
    
    #region knowledge
    /// <summary>
    /// Resolves a key in a fixed order: terrain entry first (checked at its DefaultValue), then
    /// terrain value entry, then item. The first match decides the result, and a key that matches
    /// none of them counts as not known.
    /// </summary>
    public bool IsKnown(string key)
    {
        TerrainDataEntry tdentry;
        if (TerrainData.mEntriesByKey.TryGetValue(key, out tdentry))
        {
            return IsKnown(tdentry.CubeType, tdentry.DefaultValue);
        }

        TerrainDataValueEntry tdvalue;
        if (TerrainData.mEntryValuesByKey.TryGetValue(key, out tdvalue))
        {
            return IsKnown(tdvalue.Parent.CubeType, tdvalue.Value);

        }

        ItemEntry item;
        if (ItemEntry.mEntriesByKey.TryGetValue(key, out item))
        {
            return IsKnown(item.ItemID);
        }

        return false;
    }

    /// <summary>
    /// Cube stacks are checked as blocks by type and value. Every other item goes through its item
    /// ID.
    /// </summary>
    public bool IsKnown(ItemBase item)
    {
        if (item.mType == ItemType.ItemCubeStack)
        {
            ItemCubeStack ics = item as ItemCubeStack;
            return IsKnown(ics.mCubeType, ics.mCubeValue);
        }
        else
        {
            return IsKnown(item.mnItemID);
        }
    }

    /// <summary>
    /// An ID outside ItemEntry.mEntries counts as known. Otherwise every scan requirement must be a
    /// known key and every research requirement a finished project. An item with neither list
    /// counts as known.
    /// </summary>
    public bool IsKnown(int itemId)
    {
        if (itemId<0 || itemId>=ItemEntry.mEntries.Length)
        {
            // invalid id
            return true;
        }
        ItemEntry entry = ItemEntry.mEntries[itemId];
		
        if (entry.ScanRequirements!=null)
        {
            for (int i=0;i<entry.ScanRequirements.Count;i++)
            {
                if (!IsKnown(entry.ScanRequirements[i]))
                    return false;
            }
        }
		
        if (entry.ResearchRequirements!=null)
        {
            for (int i=0;i<entry.ResearchRequirements.Count;i++)
            {
                ResearchDataEntry project = ResearchDataEntry.GetResearchDataEntry(entry.ResearchRequirements[i]);
                if (!IsKnown(project))
                    return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Turns the cube and value into the same CubeType key that Scan and GiveResearch store. An
    /// unknown cube type returns true. Paintable blocks always use DefaultValue. A value with no
    /// entry falls back to DefaultValue, and if that has no entry either the value becomes -1. For
    /// example, an unlisted value 7 on a type whose default 0 is listed is looked up as (type, 0).
    /// </summary>
    public bool IsKnown(ushort cube, ushort value)
    {
        TerrainDataEntry cubeEntry = TerrainData.mEntries[cube];
        if (cubeEntry==null)
        {
            return true;
        }
        if (cubeEntry.isPaintable)
            value = cubeEntry.DefaultValue;
        TerrainDataValueEntry vEntry = cubeEntry.GetValue(value);
        if (vEntry == null)
        {
            vEntry = cubeEntry.GetValue(cubeEntry.DefaultValue);
            if (vEntry != null)
            {
                value = cubeEntry.DefaultValue;
            }
        }

        CubeType ct;
        if (vEntry == null)
            ct = new CubeType(cube, -1);
        else
            ct = new CubeType(cube, value);

        // Looks only at fully known blocks. Pending scans don't count here; IsScanned includes
        // them.
        return mKnownBlocks.Contains(ct);
    }

    public bool IsRecipeKnown(string recipe)
    {
        return mKnownRecipes.Contains(recipe);
    }

    /// <summary>
    /// Uses the same normalisation as IsKnown(ushort, ushort), but is also true when the block is
    /// only waiting in mBlockScans.
    /// </summary>
    public bool IsScanned(ushort cube, ushort value)
    {
        TerrainDataEntry cubeEntry = TerrainData.mEntries[cube];
        if (cubeEntry==null)
        {
            return true;
        }
        if (cubeEntry.isPaintable)
            value = cubeEntry.DefaultValue;
        TerrainDataValueEntry vEntry = cubeEntry.GetValue(value);
        if (vEntry == null)
        {
            vEntry = cubeEntry.GetValue(cubeEntry.DefaultValue);
            if (vEntry != null)
            {
                value = cubeEntry.DefaultValue;
            }
        }

        CubeType ct;
        if (vEntry == null)
            ct = new CubeType(cube, -1);
        else
            ct = new CubeType(cube, value);

        return mKnownBlocks.Contains(ct) || mBlockScans.Contains(ct);
    }

    /// <summary>
    /// Unlike IsKnown, an unknown cube type is logged and ignored instead of treated as known.
    /// Otherwise the value is normalised as in IsKnown so the stored key matches later lookups.
    /// </summary>
    public void Scan(ushort cube, ushort value)
    {
        TerrainDataEntry cubeEntry = TerrainData.mEntries[cube];
        if (cubeEntry == null)
        {
            Debug.Log(mPlayer.mUserName + " attempted to scan invalid block: " + TerrainData.GetNameForValue(cube, value));
            return;
        }
        if (cubeEntry.isPaintable)
            value = cubeEntry.DefaultValue;
        TerrainDataValueEntry vEntry = cubeEntry.GetValue(value);
        if (vEntry == null)
        {
            vEntry = cubeEntry.GetValue(cubeEntry.DefaultValue);
            if (vEntry != null)
            {
                value = cubeEntry.DefaultValue;
            }
        }

        CubeType ct;
        if (vEntry == null)
            ct = new CubeType(cube, -1);
        else
            ct = new CubeType(cube, value);

        Scan(ct);
    }

    /// <summary>
    /// Adds the block to pending scans unless it is already pending or known, so duplicates never
    /// enter from here. When not ready the scan is silently dropped.
    /// </summary>
    public void Scan(CubeType cubeType)
    {
        if (!mbReady)
        {
            return;
        }
        if (!mBlockScans.Contains(cubeType) && !mKnownBlocks.Contains(cubeType))
        {
            mBlockScans.Add(cubeType);
            Debug.Log(mPlayer.mUserName + " scanned: " + cubeType.ToString() + " value: "+cubeType.value);
            // tell the server about the scan
            if (!WorldScript.mbIsServer)
            {
                // On a client the server is told through the Scan command, and the server repeats
                // this method for the player.
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceScan, cubeType.Serialise(), null, null);
            }
            else if (NetworkManager.mbHostingServer && mbShareResearch)
            {
                // When hosting in shared mode, the server thread is sent the scan through its
                // mResearchScans queue.
                NetworkManager.instance.mServerThread.mResearchScans.Enqueue(cubeType);
            }
            if (WorldScript.mbIsServer)
            {
                // A delay of 5 is passed so a burst of scans ends in one write.
                mScansFile.MarkDirty(5);
            }
        }
        else 
        {
            Debug.Log(mPlayer.mUserName + " attempted to scan: " + cubeType.ToString() + ", but already scanned or processed it!");
        }
    }

    /// <summary>
    /// retrieve a cube in the scanned but not processed list by index
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public CubeType GetScanByIndex(int index)
    {
        // The index counts only non-Invalid entries, but the bounds check uses the raw count. For
        // example, with [A, Invalid, B], index 1 returns B, and index 2 passes the check but finds
        // no third live entry, so it returns Invalid.
        if (index <0 || index>=mBlockScans.Count)
        {
            return CubeType.Invalid;
        }
        int nActiveCount = 0;
        for (int i = 0;i< mBlockScans.Count;i++)
        {
            if (mBlockScans[i] == CubeType.Invalid)
                continue;
            else
            {
                if (nActiveCount == index)
                    return mBlockScans[i];
                else
                    nActiveCount++;

            }
        }
        return CubeType.Invalid;
    }


    /// <summary>
    /// Only recipes whose CraftableCubeType is above 0 grant block knowledge. Other recipes are
    /// ignored without a message.
    /// </summary>
    public void GiveResearch(CraftData lData)
    {
        if (lData == null)
        {
            Debug.LogError("Error, can't research null craftdata!");
            return;
        }
        if (lData.CraftableCubeType > 0)
        {//gibe sum free research, suckaz!
            GiveResearch(lData.CraftableCubeType, lData.CraftableCubeValue);
        }
    }

    /// <summary>
    /// Normalises the same way as IsKnown. An unknown cube type returns without any log.
    /// </summary>
    public void GiveResearch(ushort cube, ushort cubeValue)
    {
        TerrainDataEntry cubeEntry = TerrainData.mEntries[cube];
        if (cubeEntry==null)
        {
            return;
        }
        if (cubeEntry.isPaintable)
            cubeValue = cubeEntry.DefaultValue;
        TerrainDataValueEntry vEntry = cubeEntry.GetValue(cubeValue);
        if (vEntry == null)
        {
            vEntry = cubeEntry.GetValue(cubeEntry.DefaultValue);
            if (vEntry != null)
            {
                cubeValue = cubeEntry.DefaultValue;
            }
        }

        CubeType ct;
        if (vEntry == null)
            ct = new CubeType(cube, -1);
        else
            ct = new CubeType(cube, cubeValue);

        GiveResearch(ct);
    }

    /// <summary>
    /// Marks a block as known without taking it out of pending scans and without giving any
    /// research points.
    /// </summary>
    public void GiveResearch(CubeType cubeType)
    {
        if (!mbReady)
        {
            Debug.LogError("Giving Research Recipes is not permitted while player research class is not ready");
            return;
        }
        if (!mKnownBlocks.Contains(cubeType))
        {
            mKnownBlocks.Add(cubeType);
            Debug.Log(mPlayer.mUserName + " gained knowledge for: " + cubeType);

            // tell the server about the block knowledge
            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceGiveBlockKnowledge, cubeType.Serialise(), null, null);
            }
            else if (NetworkManager.mbHostingServer && mbShareResearch)
            {
                NetworkManager.instance.mServerThread.mResearchBlocks.Enqueue(cubeType);
            }
            // Known blocks are stored in the scan file, so that file is marked dirty and not the
            // research file.
            if (WorldScript.mbIsServer)
            {
                mScansFile.MarkDirty(5);
            }
        }
    }

    /// <summary>
    /// Adds the amount as given, including negative values. A client sends it as a decimal string
    /// that the server reads with int.Parse.
    /// </summary>
    public void GiveResearchPoints(int amount)
    {
        if (!mbReady)
        {
            Debug.LogError("Giving Research Points is not permitted while player research class is not ready");
            return;
        }
        mnResearchPoints += amount;

        // tell the server about the research points
        if (!WorldScript.mbIsServer)
        {
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceGiveRP, amount.ToString(), null, null);
        }
        else if (NetworkManager.mbHostingServer && mbShareResearch)
        {
            // A hosting server in shared mode sets a flag on the server thread instead of queueing
            // the amount.
            NetworkManager.instance.mServerThread.mbResearchUpdateRP = true;
        }

        if (WorldScript.mbIsServer)
        {
            mResearchFile.MarkDirty(5);
        }
    }

    /// <summary>
    /// Only a block that is waiting in mBlockScans can be researched. It moves to known blocks and
    /// earns points, and both files are marked dirty on the server.
    /// </summary>
    public void Research(CubeType scan)
    {
        if (!mbReady)
        {
            Debug.LogError("Research is not permitted while player research class is not ready");
            return;
        }
        if (mBlockScans.Contains(scan))
        {
            for (int i = 0; i < mBlockScans.Count; i++)
            {
                if (mBlockScans[i] == scan)
                {
                    // Every matching entry is overwritten with Invalid instead of removed, so the
                    // list keeps its length and other entries keep their positions until the next
                    // reload.
                    mBlockScans[i] = CubeType.Invalid;
                }
            }
            mKnownBlocks.Add(scan);
            TerrainDataEntry cubeEntry = TerrainData.mEntries[(int)scan.type];
            if (cubeEntry != null)
            {
                TerrainDataValueEntry vEntry = cubeEntry.GetValue((ushort)scan.value);
                if (vEntry == null)
                {
                    vEntry = cubeEntry.GetValue(cubeEntry.DefaultValue);
                }
                // The value entry's ResearchValue is used only when one is found and the stored
                // value is not negative. A scan stored with -1 becomes 65535 when cast, so it gets
                // the fallback entry at best, and the check on scan.value still sends it to the
                // cube entry's ResearchValue.
                if (vEntry!=null && scan.value>=0)
                {
                    mnResearchPoints += vEntry.ResearchValue;
                }
                else
                {
                    mnResearchPoints += cubeEntry.ResearchValue;
                }
                if (WorldScript.mbIsServer)
                {
                    mResearchFile.MarkDirty(5);
                }
            }
            else
            {
                Debug.LogWarning("Player " + mPlayer.mUserName + " did not receive research points, no entry for: " + scan.ToString());
            }

            // tell the server we researched
            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceResearchScan, scan.Serialise(), null, null);
            }
            else if (NetworkManager.mbHostingServer && mbShareResearch)
            {
                NetworkManager.instance.mServerThread.mResearchBlocks.Enqueue(scan);
            }
            if (WorldScript.mbIsServer)
            {
                // The scan file is marked as well, because both mBlockScans and mKnownBlocks
                // changed.
                mScansFile.MarkDirty(5);
            }
        }
        else
        {
            Debug.LogWarning("Player " + mPlayer.mUserName + " did not have a scan to process for: " + scan.ToString());
        }
    }

    /// <summary>
    /// Does not check mbReady or the point balance. It subtracts ResearchCost from the balance,
    /// then grants the recipe's crafted block through GiveResearch, which does check readiness.
    /// </summary>
    public void Research(CraftData recipe)
    {
        if (recipe == null)
        {
            Debug.LogError("ERROR, recipe was null!");
            return;
        }

        if (!mKnownRecipes.Contains(recipe.Key))
        {
            mKnownRecipes.Add(recipe.Key);
            mnResearchPoints-= recipe.ResearchCost;

            if (WorldScript.mbIsServer)
            {
                mResearchFile.MarkDirty(5);
            }

            // tell the server we researched
            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceResearchRecipe, recipe.Key, null, null);
            }
            else if (NetworkManager.mbHostingServer && mbShareResearch)
            {
                NetworkManager.instance.mServerThread.mResearchRecipes.Enqueue(recipe.Key);
            }

            GiveResearch(recipe);
        }
    }

    /// <summary>
    /// Searches every recipe set for recipes that list this project as a requirement and pass
    /// IsEligibleForResearch.
    /// </summary>
    public List<CraftData> GetRecipesUnlockedBy(ResearchDataEntry project)
    {
        List<CraftData> unlocked = new List<CraftData>();

        foreach (KeyValuePair<string,List<CraftData>> kvp in CraftData.mRecipesForSet)
        {
            GetRecipesUnlockedBy(kvp.Value, unlocked, project);
        }

        return unlocked;
    }

    public void GetRecipesUnlockedBy(List<CraftData> sourceList, List<CraftData> targetList, ResearchDataEntry project)
    {
        foreach (CraftData d in sourceList)
        {
            if (d.ResearchRequirementEntries == null)
                continue;

            // Recipes whose research key is already known are skipped, so only newly unlocked ones
            // are returned.
            if (this.mKnownRecipes.Contains(d.GetResearchKey()))
                continue;

            bool added = false;

            // if this recipe is not known yet (because we checked above), and it requires our project, then it will become available on the project
            foreach (ResearchDataEntry req in d.ResearchRequirementEntries)
            {
                // Requirements are matched by reference identity, so only the exact registered
                // ResearchDataEntry instance counts.
                if ((object)req == (object)project)
                {
                    added = true;
                    break;
                }
            }

            // if the recipe has been unlocked due to the research
            if (added)
            {
                // and we have satisfied all the block requirements
                if (IsEligibleForResearch(d))
                {
                    // make it appear in our list
                    targetList.Add(d);
                }
            }
        }
    }

    /// <summary>
    /// Gathers eligible recipes from the main craft list and from the Smelter and Refinery sets, in
    /// that order.
    /// </summary>
    public List<CraftData> GetEligibleRecipes()
    {
        List<CraftData> ret = new List<CraftData>();

        GetEligibleRecipes(CraftData.maCraftData, ret);

        List<CraftData> smeltRecipes = CraftData.GetRecipesForSet("Smelter");
        GetEligibleRecipes(smeltRecipes, ret);

        List<CraftData> refineRecipes = CraftData.GetRecipesForSet("Refinery");
        GetEligibleRecipes(refineRecipes, ret);

        return ret;
    }

    private void GetEligibleRecipes(List<CraftData> sourceList, List<CraftData> targetList)
    {
        for (int i = 0; i < sourceList.Count; i++)
        {
            CraftData d = sourceList[i];
            if (IsEligibleForResearch(d))
            {
                targetList.Add(d);
            }
        }
    }

    /// <summary>
    /// A recipe is offered only if it has a nonzero cost, is not already known, all its required
    /// projects are finished and all its scan keys pass IsKnown(string).
    /// </summary>
    public bool IsEligibleForResearch(CraftData entry)
    {
        if (entry.ResearchCost == 0)
        {
            // don't show things in the listing that can't be researched!
            return false;
        }
        // only display if not already researched
        if (mKnownRecipes.Contains(entry.GetResearchKey()))
        {
            return false;
        }

        if (entry.ResearchRequirements != null)
        {
            for (int i = 0; i < entry.ResearchRequirements.Count; i++)
            {
                // filter out unavailable requirements
                ResearchDataEntry project = ResearchDataEntry.GetResearchDataEntry(entry.ResearchRequirements[i]);
                if (!mKnownProjects.Contains(project))
                    return false;
            }
        }

        if (entry.ScanRequirements != null)
        {
            for (int i = 0; i < entry.ScanRequirements.Count; i++)
            {
                if (!IsKnown(entry.ScanRequirements[i]))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Matches by Contains on the finished-project list only.
    /// </summary>
    public bool IsKnown(ResearchDataEntry project)
    {
        return mKnownProjects.Contains(project);
    }

    /// <summary>
    /// Needs a balance of at least ResearchCost. A project that is already known, or one the player
    /// can't afford, is ignored without any message.
    /// </summary>
    public void Research(ResearchDataEntry project)
    {
        if (!mKnownProjects.Contains(project))
        {
            if (mnResearchPoints >= project.ResearchCost)
            {
                // The project is added before GetRecipesUnlockedBy runs. IsEligibleForResearch
                // requires every needed project to be finished, so with the other order no recipe
                // gated by this project would be found.
                mKnownProjects.Add(project);
                mnResearchPoints -= project.ResearchCost;
                Debug.Log("Project researched: " + project.Name);

                if (WorldScript.mbIsServer)
                {
                    mResearchFile.MarkDirty(5);
                }

                // tell the server we researched
                if (!WorldScript.mbIsServer)
                {
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceResearchProject, project.Key, null, null);
                }
                else if (NetworkManager.mbHostingServer && mbShareResearch)
                {
                    NetworkManager.instance.mServerThread.mResearchProjects.Enqueue(project.Key);
                }

                // also process any recipes that were unlocked
                List<CraftData> possibleUnlockedRecipes = GetRecipesUnlockedBy(project);

                // Unlocked recipes grant their crafted block knowledge through GiveResearch. Their
                // recipe keys are not added to mKnownRecipes here.
                foreach (CraftData cd in possibleUnlockedRecipes)
                {
                    GiveResearch(cd);
                }
            }
        }
    }

    /// <summary>
    /// Lists every registered project that is not finished yet and whose requirements are all met.
    /// </summary>
    public List<ResearchDataEntry> GetEligibleProjects()
    {
        List<ResearchDataEntry> ret = new List<ResearchDataEntry>();

        for (int i = 0; i < ResearchDataEntry.mEntries.Count; i++)
        {
            ResearchDataEntry entry = ResearchDataEntry.mEntries[i];

            if (!mKnownProjects.Contains(entry) && IsEligibleForResearch(entry))
            {
                ret.Add(entry);
            }
        }
        return ret;
    }

    public List<ResearchDataEntry> GetEligibleLaboratoryProjects()
    {
        List<ResearchDataEntry> ret = new List<ResearchDataEntry>();

        for (int i = 0; i < ResearchDataEntry.mEntries.Count; i++)
        {
            ResearchDataEntry entry = ResearchDataEntry.mEntries[i];

            // Laboratory projects are limited to those that list at least one project item
            // requirement.
            if (entry.ProjectItemRequirements == null || entry.ProjectItemRequirements.Count == 0)
            {
                // dont show this if there are no item requirements
                continue;
            }

            if (!mKnownProjects.Contains(entry) && IsEligibleForResearch(entry))
            {
                ret.Add(entry);
            }
        }
        return ret;
    }

    /// <summary>
    /// Does not check whether the project itself is already finished; both callers do that first.
    /// </summary>
    public bool IsEligibleForResearch(ResearchDataEntry entry)
    {

        if (entry.ScanRequirements != null)
        {
            for (int i = 0; i < entry.ScanRequirements.Count; i++)
            {
                if (!IsKnown(entry.ScanRequirements[i]))
                    return false;
            }
        }

        if (entry.ResearchRequirements != null)
        {
            for (int i = 0; i < entry.ResearchRequirements.Count; i++)
            {
                ResearchDataEntry project = ResearchDataEntry.GetResearchDataEntry(entry.ResearchRequirements[i]);
                if (!mKnownProjects.Contains(project))
                    return false;
            }
        }
        return true;
    }
    #endregion

    #region save/load
    /// <summary>
    /// Returns the world directory in shared mode. Otherwise it returns the player directory from
    /// CheckAndCreatePlayerDirectory, which creates that directory if needed.
    /// </summary>
    private string GetDirPath()
    {
        if (mbShareResearch)
            return WorldScript.GetWorldPath();
        else
            return mPlayer.mSettings.CheckAndCreatePlayerDirectory();
    }
    #endregion

    #region tutorial stuffs
    /// <summary>
    /// Called from CheckReady after mbReady is set. It grants the crafted block of every recipe
    /// that CraftingManager lists as eligible for this player.
    /// </summary>
    private void GiveStartingKnowledge()
    {
        List<CraftData> s = CraftingManager.GetAllEligibleRecipes(mPlayer);
        foreach (CraftData i in s)
        {
            GiveResearch(i);
        }

        // These fixed blocks are granted at value 0, which the cube overload normalises like any
        // other request.
        GiveResearch(eCubeTypes.Air, (ushort)0);
        GiveResearch(eCubeTypes.ResearchStation, (ushort)0);
        GiveResearch(eCubeTypes.ManufacturingPlant, (ushort)0);
        GiveResearch(eCubeTypes.OreSmelter, (ushort)0);
        GiveResearch(eCubeTypes.CentralPowerHub, (ushort)0);
    }
    #endregion

    #region network command handling
    /// <summary>
    /// Runs on the server for a client's command and applies it to that player's instance. Because
    /// the instance is on the server, the called methods mark files dirty and, in shared mode,
    /// queue the change for the server thread. It always returns null.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        switch (nic.command)
        {
            case InterfaceScan:
                CubeType cInfo = CubeType.Deserialise(nic.payload);
                // Invalid scan payloads are dropped here. Research(CubeType) has no such check,
                // but it still requires a matching pending scan.
                if (cInfo != CubeType.Invalid)
                {
                    player.mResearch.Scan(cInfo);
                }
                break;
		
            case InterfaceGiveBlockKnowledge:
                CubeType cube = CubeType.Deserialise(nic.payload);
                if (cube != CubeType.Invalid)
                {
                    player.mResearch.GiveResearch(cube);
                }
                break;
		
            case InterfaceGiveRP:
                // A payload that is not a valid integer makes int.Parse throw a FormatException.
                int amount = int.Parse(nic.payload);
                player.mResearch.GiveResearchPoints(amount);
                break;
		
            case InterfaceResearchScan:
                CubeType rcInfo = CubeType.Deserialise(nic.payload);
                player.mResearch.Research(rcInfo);
                break;
		
            case InterfaceResearchRecipe:
                // Recipe keys are resolved only against CraftData.maCraftData. If nothing is
                // found, Research(CraftData) logs the null recipe and returns.
                CraftData recipe = CraftData.SearchForCraftData(nic.payload, CraftData.maCraftData);
                player.mResearch.Research(recipe);
                break;
		
            case InterfaceResearchProject:
                ResearchDataEntry project = ResearchDataEntry.GetResearchDataEntry(nic.payload);
                player.mResearch.Research(project);
                break;
        }
        return null;
    }
    #endregion

    #region shared research methods (server only)
    /// <summary>
    /// Server-side merges of shared changes. Unlike the player-facing methods, they do not check
    /// mbReady, send network commands, mark files dirty or change points.
    /// </summary>
    public void AddSharedScan(CubeType cube)
    {
        if (!mBlockScans.Contains(cube) && !mKnownBlocks.Contains(cube))
        {
            mBlockScans.Add(cube);
        }
    }

    /// <summary>
    /// Does the same as Research for the lists, including overwriting pending scans with Invalid,
    /// but gives no research points.
    /// </summary>
    public void AddSharedBlock(CubeType cube)
    {
        if (!mKnownBlocks.Contains(cube))
        {
            mKnownBlocks.Add(cube);
        }

        if (mBlockScans.Contains(cube))
        { 
            for (int i = 0; i < mBlockScans.Count; i++)        
                if (mBlockScans[i] == cube)
                    mBlockScans[i] = CubeType.Invalid;

        }
    }

    /// <summary>
    /// Adds the key only if it is missing, without subtracting any cost.
    /// </summary>
    public void AddSharedRecipe(string recipeKey)
    {
        if (!mKnownRecipes.Contains(recipeKey))
        {

            mKnownRecipes.Add(recipeKey);
        }
    }

    /// <summary>
    /// Adds the project only if it is missing. It subtracts no points and unlocks no recipes.
    /// </summary>
    public void AddSharedProject(ResearchDataEntry entry)
    {
        if (!mKnownProjects.Contains(entry))
        {
            mKnownProjects.Add(entry);
        }
    }
    #endregion

}
