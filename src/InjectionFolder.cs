/*
 * Loads every .schematic file in a folder, pairing each with a sidecar metadata file named after
 * it with .xml added. A missing sidecar is created with defaults and the signed-in Steam persona
 * name as creator. Entries can be fetched by wrapped index or by a choice weighted on
 * rarityWeight. InjectionList is a plain per-type container of CopyPasteEntry templates.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using System.IO;
using System;
using Random = UnityEngine.Random;

public class InjectionFolder
{
    public string name;
    /// <summary>
    /// Sum of rarityWeight over all loaded entries; it is the range for the weighted random choice.
    /// </summary>
    int rarityCount;

    public List<InjectionData> list = new List<InjectionData>();

    public InjectionFolder(string localPath, string path)
    {
        name = localPath;
        LoadFolder(name, path);
    }

    private void LoadFolder(string localPath, string path)
    {
        string[] _filePaths = Directory.GetFiles(path, "*.schematic");

        foreach (string filePath in _filePaths)
        {
            string xmlPath = filePath + ".xml";

            InjectionData injData;
            if (!File.Exists(xmlPath))
            {
                injData = WriteDefaultInjectionData(xmlPath);
            }
            else
            {
                injData = (InjectionData)XMLParser.ReadXML(xmlPath, typeof(InjectionData));
            }

            list.Add(injData);
            rarityCount += injData.rarityWeight;
        }
    }

    InjectionData WriteDefaultInjectionData(string xmlPath)
    {
        InjectionData injData = new InjectionData();

        FileInfo fileInfo = new FileInfo(xmlPath);
        // The name is the file name up to ".schematic.xml", so "Hut.schematic.xml" gives "Hut".
        injData.name = fileInfo.Name.Substring(0, fileInfo.Name.IndexOf(".schematic.xml"));
        if (SteamManager.Initialized)
        {
            injData.creator = SteamFriends.GetPersonaName();
        }

        XMLParser.SaveXML(injData, typeof(InjectionData), xmlPath);
        return injData;
    }

    public InjectionData GetEntry(int index)
    {
        if (list.Count == 0)
            return null;
        if (list.Count == 1)
            return list[0];

        // Wraps the index, so index 7 with 3 entries returns entry 1.
        index = index % list.Count;
        return list[index];
    }

    public int GetRandomEntry(out InjectionData data)
    {
        if (list.Count == 0)
        {
            data = null;
            return -1;
        }

        if (list.Count == 1)
        {
            data = list[0];
            return 0;
        }

        // Weighted pick. Weights 1, 3 and 1 give a total of 5 and a choice from 0 to 4: 0 selects
        // the first entry, 1 to 3 the second, and 4 the third.
        int choice = WorldScript.random.Next(rarityCount);
        int counter = 0;

        for (int i = 0; i < list.Count; ++i)
        {
            counter += list[i].rarityWeight;
            if (counter > choice)
            {
                data = list[i];
                return i;
            }
        }

        // Reached when no running sum exceeds choice, for example when every weight is zero.
        data = list[list.Count - 1];
        return list.Count - 1;
    }
}

public class InjectionList
{
    public eInjectionType meType;
    public List<CopyPasteEntry> maEntities;

    public InjectionList ()
    {
        maEntities = new List<CopyPasteEntry>();
    }
}
