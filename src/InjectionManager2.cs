using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Folder-based variant: templates are grouped by named folders rather than fixed types. Its queue
/// is not locked.
/// </summary>
public class InjectionManager2
{
    public Dictionary<string, InjectionFolder> mInjectionList;
    public Dictionary<InjectionData, CopyPasteEntry> mLoadedSchematics;
    public List<InjectionEntity> maInjectionQueue;

    public InjectionManager2()
    {

        // Add a CopyPasteGroup for every type
        maInjectionQueue = new List<InjectionEntity>();
        mInjectionList = new Dictionary<string, InjectionFolder>();
        mLoadedSchematics = new Dictionary<InjectionData, CopyPasteEntry>();
    }

    /// <summary>
    /// Injects an entity into the queue. Incomplete segments will wait until the 
    /// segment is finished to process.
    /// Entities injected in the queue are removed and their blocks are written to the 
    /// segment
    /// </summary>
    /// <param name="segment">The segment the entity was placed in.</param>
    /// <param name="lnWorldX">The x-coordinate in the group that the injection is anchored
    ///                       at.</param>
    /// <param name="lnWorldY">The y-coordinate in the group that the injection is anchored
    ///                       at.</param>
    /// <param name="lnWorldZ">The z-coordinate in the group that the injection is anchored
    ///                       at.</param>
    /// <param name="folderName">The name of the folder injections should pull from</param>
    public void InjectEntity(Segment segment, long lnWorldX, long lnWorldY, long lnWorldZ, string folderName)
    {
        // An unknown folder name or an empty folder logs an error and queues nothing.
        InjectionFolder folder;
        if(!mInjectionList.TryGetValue(folderName, out folder))
        {
            Debug.LogError("foldername " + folderName + " not found");
            return;
        }

        InjectionData injection;
        int index = folder.GetRandomEntry(out injection);

        if(injection == null)
        {
            Debug.LogError("could not inject from empty folder " + folderName);
            return;
        }
        InjectionEntity entity = new InjectionEntity(segment, lnWorldX, lnWorldY, lnWorldZ);
        entity.mnCPEntryIndex = index;

        entity.Prepare();
        segment.AddEntity(entity, false);

        // Add the copypaste reference to the queue
        maInjectionQueue.Add(entity);
    }


    /// <summary>
    /// Adds an already-loaded entity to the InjectionManager, so that it will be processed
    /// once its segment is finished.
    /// </summary>
    /// <param name="entity">The entity to be added to the queue.</param>
    public void RegisterLoadedInjectionEntity( InjectionEntity entity )
    {
        maInjectionQueue.Add(entity);
    }

    /// <summary>
    /// Takes a lis of injection data and creates the injection folders.
    /// </summary>
    /// <param name="categoryEntry">The list containing all the folders we want to load.</param>
    /// <param name="baseFolder">The base folder that we will base our injection locations
    ///                          on. eg Var, Tree, Plant, etc.</param>
    private void LoadInjectionCategory(BiomeInjectionCategoryEntry categoryEntry, string baseFolder)
    {
        // Each folder name resolves once. The player's folder under persistent data wins over the
        // built-in one, and later categories listing the same name reuse the first result.
        string defaultFolder = "Default" + Path.DirectorySeparatorChar + 
                                  "Injections" + Path.DirectorySeparatorChar +
                                  baseFolder + Path.DirectorySeparatorChar;
        string persistentFolder = Application.persistentDataPath +
                                  Path.DirectorySeparatorChar + "Injections" +
                                  Path.DirectorySeparatorChar + baseFolder +
                                  Path.DirectorySeparatorChar;
        
        //Loop through list and try to resolve injection details
        foreach (string injectionFolder in categoryEntry.injections)
        {
            InjectionFolder iFolder;
            if(mInjectionList.TryGetValue(injectionFolder, out iFolder))
            {
                continue;
            }
            //Check Custom folder. Priority 0
            string iPath = persistentFolder + injectionFolder;
            if(Directory.Exists(iPath))
            {
                iFolder = new InjectionFolder(injectionFolder, iPath);
                mInjectionList.Add(injectionFolder, iFolder);
            }
            else //Use the default folder
            {
                iPath = defaultFolder + injectionFolder;
                if(Directory.Exists(iPath))
                {
                    iFolder = new InjectionFolder(injectionFolder, iPath);
                    mInjectionList.Add(injectionFolder, iFolder);
                }
                else
                {
                    // A name found in neither location is logged and left unregistered, so
                    // injections that name it fail later.
                    Debug.LogError("Injection folder: " + injectionFolder + " not found in " +
                                   baseFolder + "!");
                }
            }
        }
    }

    /// <summary>
    /// The main update function for injections. Checks each injection to see if it's free
    /// to process.
    /// </summary>
    public void LowFrequencyUpdate()
    {
        HUDManager.mnInjectionsQueued = maInjectionQueue.Count;
        // Each pass tries every placement once. A success removes it and steps the index back so
        // the next entry is not skipped.
        for(int i = 0; i < maInjectionQueue.Count; i++)
        {
            try
            {
                InjectionEntity loEntity = maInjectionQueue[i];
                bool lbResult = loEntity.AttemptInjection();
                if(lbResult)
                {
                    EntityManager.instance.DeleteEntity(loEntity);

                    // A save that happened after creation lacks the injected blocks, so the
                    // section is saved again.
                    if(loEntity.mnSaveCountAtCreation < loEntity.mSegment.mnSaves)
                    {
                        loEntity.mSegment.RequestSave();
                    }
                    // Removed by reference, so nothing else is dropped if DeleteEntity already
                    // removed it through RemoveEntity.
                    maInjectionQueue.Remove(loEntity);
                    i--;

                    HUDManager.mnInjectionsPerformed++;
                }
                else
                {
                    HUDManager.mnInjectionsFailed++;
                }
            }
            catch(Exception e)
            {
                Debug.Log("BAD ERROR! Injection Queue got altered on another thread during Injection update! Ignored for now - PLEASE FIX:" + e.Message);
            }
        }

    }

    /// <summary>
    /// Removes an entity from the queue.
    /// </summary>
    /// <param name="entity">The entity to be removed.</param>
    public void RemoveEntity(InjectionEntity entity)
    {
        // Removes only the first matching entry, using a reference comparison.
        for(int i = 0; i < maInjectionQueue.Count; i++)
        {
            if(maInjectionQueue[i] == entity)
            {
                maInjectionQueue.RemoveAt(i);
                break;
            }
        }
    }
}
