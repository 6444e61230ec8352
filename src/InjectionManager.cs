/*
 * Holds the cube templates for each injection type and the queue of InjectionEntity objects
 * waiting to be built. The constructor makes six per-type lists and loads types 1 to 5, preferring
 * files in the persistent-data Injections folder over Default/Injections. InjectEntity creates and
 * queues new entities, and RegisterLoadedInjectionEntity queues ones read from a save.
 * LowFrequencyUpdate attempts every queued entity and deletes those that succeed. Every Add or
 * Remove on the queue happens while holding mQueueLock.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

public class InjectionManager
{
    public InjectionList[] maInjectionTemplates;
    public List<InjectionEntity> maInjectionQueue;


    public InjectionManager()
    {
        // Add a CopyPasteGroup for every type
        maInjectionQueue = new List<InjectionEntity>();
        // Indexed by the eInjectionType value. LoadDefaultInjections starts at 1, so list 0 stays
        // empty.
        maInjectionTemplates = new InjectionList[6];
        for (int i = 0; i < 6; i++)
        {
            maInjectionTemplates[i] = new InjectionList();
            maInjectionTemplates[i].meType = (eInjectionType)i;
        }
        LoadDefaultInjections();
    }

    /// <summary>
    /// In survival every injection is a tree. Otherwise the density picks the type: 0.93 gives
    /// eHouse, 0.97 gives eSciFi, and anything above 1.0 keeps the initial eTree. The anchor is
    /// placed 2 below the entity's Y.
    /// </summary>
    public void InjectEntity(Segment segment, long lnWorldX, long lnWorldY, long lnWorldZ,float lrDensity)
    {
        eInjectionType leType = eInjectionType.eTree;
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            leType = eInjectionType.eTree;
        }
        else
        {
        if (lrDensity < 0.925f)
            leType = eInjectionType.eTree;
        else if (lrDensity < 0.950f)
            leType = eInjectionType.eHouse;
        else if (lrDensity < 0.965f)
            leType = eInjectionType.eArchWay;
        else if (lrDensity < 0.985f)
            leType = eInjectionType.eSciFi;
        else if (lrDensity <= 1.0f)
            leType = eInjectionType.eTallTower;
        }
        InjectEntity(segment, lnWorldX, lnWorldY, lnWorldZ, leType, -2);

    }

    /// <summary>
    /// The template is chosen from the world position, so the same position always gets the same
    /// variant. A negative coordinate can make the sum negative, so the index below is wrapped
    /// back into range.
    /// </summary>
    void InjectEntity(Segment segment, long lnWorldX, long lnWorldY, long lnWorldZ, eInjectionType leType, int anchorOffsetY)
    {
        InjectionEntity entity = new InjectionEntity(segment, lnWorldX, lnWorldY, lnWorldZ);
        entity.mInjectionType = leType;

        // Determine variation of model
        int leVariation = (int)(lnWorldX % 65536) + (int)(lnWorldY % 65536) + (int)(lnWorldZ % 65536);

        int count = maInjectionTemplates[(int)leType].maEntities.Count;
        if (count == 0)
        {
            Debug.LogError("Error, 0 entities in type " + leType.ToString());
            return;
        }

        // For a sum of 34529 and 3 templates, the index is 2. For a sum of -5 and 3 templates, -5
        // % 3 is -2, +3 gives 1, and % 3 gives 1.
        int leIndex = ((leVariation % count) + count) % count;
        entity.mnCPEntryIndex = leIndex;
        entity.mCopyPasteEntry = maInjectionTemplates[(int)leType].maEntities[leIndex];

        entity.Prepare();
        // Centres the template on the entity in X and Z and offsets it in Y. An entity at x 1000
        // with a 20-wide template gets an anchor at 990.
        entity.mnAnchorX = entity.mnX - entity.mCopyPasteEntry.mnX / 2;
        entity.mnAnchorY = entity.mnY + anchorOffsetY;
        entity.mnAnchorZ = entity.mnZ - entity.mCopyPasteEntry.mnZ / 2;
        segment.AddEntity(entity, false);
        // Add the copypaste reference to the queue
        System.Threading.Monitor.Enter(mQueueLock);
        try
        {
            maInjectionQueue.Add(entity);
        }
        finally { System.Threading.Monitor.Exit(mQueueLock); }
    }

    public CopyPasteEntry GetCopyPasteEntry(eInjectionType type, int index)
    {
        // Rejects negative type values and values past the end of the array.
        if ((int)type >= maInjectionTemplates.Length || type < 0)
        {
            Debug.Log("Copy Paste load fail, type does not exist!");
            return null;
        }
        List<CopyPasteEntry> list = maInjectionTemplates[(int)type].maEntities;
        if (list == null || list.Count == 0)
        {
            return null;
        }
        // A saved index past the current list still resolves to a template: index 5 with 3
        // templates gives 2.
        if (index >= list.Count)
        {
            index = index % list.Count;
        }
        return list[index];
    }

    object mQueueLock = new object();

    public void RegisterLoadedInjectionEntity( InjectionEntity entity )
    {
        System.Threading.Monitor.Enter(mQueueLock);
        try
        {
            maInjectionQueue.Add(entity);
        }
        finally { System.Threading.Monitor.Exit(mQueueLock); }
    }

	private void LoadDefaultInjections()
	{
        string defaultInjectionPath = "Default/Injections/";
        string customInjectionPath = Application.persistentDataPath + Path.DirectorySeparatorChar + "Injections" + Path.DirectorySeparatorChar;

        if (!Directory.Exists(customInjectionPath))
        {
            Directory.CreateDirectory(customInjectionPath);
        }

		// Types 1 to 5 only; index 0 is never loaded.
		int start = 1;
		int end = 6;
        for (int i = start; i < end; i++)
        {
            string currentInjectionType = ((eInjectionType)i).ToString();
            // Drops the first character of the enum name, so eTree becomes "Tree" and the folder
            // is Injections/Tree.
            currentInjectionType = currentInjectionType.Remove(0, 1);
            
            string customPath = customInjectionPath + currentInjectionType;

            DirectoryInfo injectionFolder = new DirectoryInfo(customPath);
            FileInfo[] fileInfo = new FileInfo[0];
            if (Directory.Exists(customPath))
            {
                fileInfo = injectionFolder.GetFiles("*" + CopyPasteManager.COPY_PASTE_EXT);
            }

            // A single custom file replaces all of the default templates for that type.
            if(fileInfo.Length != 0)
            {
                Debug.Log("Overriding Injections with customs from [" + customPath + "]");
                LoadCopyPasteFolder(i, customPath, fileInfo);
            }
            else
            {
                Debug.Log("Found no Injection Overrides at [" + customPath + "]");

                string defaultPath = defaultInjectionPath + currentInjectionType;
                injectionFolder = new DirectoryInfo(defaultPath);
                fileInfo = injectionFolder.GetFiles("*" + CopyPasteManager.COPY_PASTE_EXT);

                // Logs the error but still loads the empty array. The list stays empty, and
                // InjectEntity later logs an error and skips that type.
                if (fileInfo.Length == 0)
                {
                    Debug.LogError("MISSING INJECTION TYPE" + currentInjectionType);
                }
                LoadCopyPasteFolder(i, defaultPath, fileInfo);
            }

        }
	}
	
	void LoadCopyPasteFolder( int i, string lFullPath, FileInfo[] laFiles)
	{
        for(int j = 0; j < laFiles.Length; j++)
        {
            CopyPasteEntry entry = new CopyPasteEntry();
            entry.mName = laFiles[j].Name;
            int extStart = entry.mName.Length;
            // Strips the extension before Load is given the folder path.
            entry.mName = entry.mName.Substring(0, extStart - CopyPasteManager.COPY_PASTE_EXT.Length);
            entry.Load(lFullPath);
            maInjectionTemplates[i].maEntities.Add(entry);
        }
	}
	
	public void LowFrequencyUpdate()
	{
        // Read before the lock is taken, so the HUD figure can briefly disagree with the queue.
        HUDManager.mnInjectionsQueued = maInjectionQueue.Count;
		System.Threading.Monitor.Enter( mQueueLock );
		try
		{
        for (int i = 0; i < maInjectionQueue.Count; i++)
        {
            // Entities flagged for deletion are skipped but stay queued until RemoveEntity takes
            // them out.
            InjectionEntity loEntity = maInjectionQueue[i];
            if (loEntity.mbDelete)
            {
                continue;
            }
            bool lbResult = loEntity.AttemptInjection( );
            if (lbResult)
            {
                EntityManager.instance.DeleteEntity( loEntity );
                // The decrement keeps the loop on the next entry only if deleting the entity
                // removes it from this queue, as CleanUp does through RemoveEntity. Monitor locks
                // are re-entrant, so that removal does not block on this thread.
                i--;
                // Requests a save if the segment has been saved since the entity was created.
                if(loEntity.mnSaveCountAtCreation < loEntity.mSegment.mnSaves )
                {
                    loEntity.mSegment.RequestDelayedSave();
                }
                HUDManager.mnInjectionsPerformed++;                
            }
            else
            {
                // A sleeping entity's call also returns false, so this counter rises on every
                // update while an entity waits.
                HUDManager.mnInjectionsFailed++;
            }
	    }
		}
		finally { System.Threading.Monitor.Exit( mQueueLock ); }
    }

    public void RemoveEntity(InjectionEntity entity)
    {
        System.Threading.Monitor.Enter(mQueueLock);
        try
        {
            maInjectionQueue.Remove(entity);
        }
        finally 
        { 
            System.Threading.Monitor.Exit(mQueueLock); 
        }
    }
}
