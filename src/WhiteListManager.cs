/*
 * Manages a server's access list, stored as WhiteList.xml under the world path. It holds entries
 * keyed by user ID plus a list of lowercased names, each granted a single admission.
 * CheckWhiteList admits known IDs, and a name on the single list gets whitelisted with its ID and
 * loses its single entry. Changes raise a dirty flag that DiskUpdate turns into a save.
 * ConsoleCommand drives the feature through the static NetworkManager instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class WhiteListManager {

    public const string WHITELIST_FILE = "WhiteList.xml";

    /// <summary>
    /// Whitelisted users, matched by ID in CheckWhiteList and by case-insensitive name when
    /// removing.
    /// </summary>
    public List<AccessListEntry> mWhiteList;
    /// <summary>
    /// Names are stored lowercased, so lookups compare against name.ToLower().
    /// </summary>
    public List<string> mSingleAccessList;

    /// <summary>
    /// Set by any change to either list and cleared by Save; only DiskUpdate checks it.
    /// </summary>
    private bool mbDirty = false;

    /// <summary>
    /// Pairs both lists into one object so they can be written and read as a single XML document.
    /// </summary>
    public class WhiteListSerialiser
    {
        public List<AccessListEntry> WhiteList;
        public List<string> SingleAccessList;
    }

    public WhiteListManager()
    {
        mWhiteList = new List<AccessListEntry>();
        mSingleAccessList = new List<string>();
    }

    /// <summary>
    /// Appends without checking for an existing ID, so calling twice for one user stores two
    /// entries.
    /// </summary>
    public void WhiteListPlayer(ulong userID, string name)
    {
        AccessListEntry newEntry = new AccessListEntry();
        newEntry.UserID = userID;
        newEntry.UserName = name;
        mWhiteList.Add(newEntry);
        mbDirty = true;
    }

    public void SingleAccess(string name)
    {
        mSingleAccessList.Add(name.ToLower());
        mbDirty = true;
    }

    /// <summary>
    /// Removes the first entry with this ID and returns whether one was found.
    /// </summary>
    public bool RemoveWhiteList(ulong userID)
    {
        for (int ii = 0; ii < mWhiteList.Count; ii++)
        {
            AccessListEntry entry = mWhiteList[ii];
            if (entry.UserID == userID)
            {
                mWhiteList.RemoveAt(ii);
                mbDirty = true;
                return true;
            }
        }
        return false;
    }

    public bool RemoveWhiteList(string name)
    {
        string loweredName = name.ToLower();
        for (int ii = 0; ii < mWhiteList.Count; ii++)
        {
            AccessListEntry entry = mWhiteList[ii];
            // Names are compared lowercased, so "Bob" matches a stored "BOB".
            if (entry.UserName.ToLower().Equals(loweredName))
            {
                mWhiteList.RemoveAt(ii);
                mbDirty = true;
                return true;
            }
        }
        return false;
    }

    public bool RemoveSingleAccess(string name)
    {
        string loweredName = name.ToLower();
        for (int ii = 0; ii < mSingleAccessList.Count; ii++)
        {
            string entry = mSingleAccessList[ii];
            if (entry.Equals(loweredName))
            {
                mSingleAccessList.RemoveAt(ii);
                mbDirty = true;
                return true;
            }
        }
        return false;
    }

    // Two stage WhiteList check
    // 1. Check incoming name and userid against the WhiteList
    //
    // 2. Search the SingleAccessList
    // Add the player to the WhiteList if their name is on the list
    // Remove the single access entry afterwards
    //
    public bool CheckWhiteList(ulong userID, string name)
    {
        for (int ii = 0; ii < mWhiteList.Count; ii++)
        {
            AccessListEntry entry = mWhiteList[ii];
            if (entry.UserID == userID)
            {
                // A matching ID whose name has changed refreshes the stored name and marks the
                // list for saving.
                if (!entry.UserName.Equals(name))
                {
                    entry.UserName = name;
                    mbDirty = true;
                }
                return true;
            }
        }

        string loweredName = name.ToLower();
        for (int ii = 0; ii < mSingleAccessList.Count; ii++)
        {
            string entry = mSingleAccessList[ii];
            if (entry.Equals(loweredName))
            {
                // Whitelisting comes before removal, so the player keeps access after the single
                // entry is gone.
                WhiteListPlayer(userID, name);
                RemoveSingleAccess(name);
                Debug.Log("[Network] " + name + " found on single access list, adding to whitelist");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads WhiteList.xml when it exists and swaps in both lists if deserialising returns an
    /// object. A missing file keeps the current lists.
    /// </summary>
    public void Load()
    {
        string lWhiteListPath = WorldScript.GetWorldPath() + WHITELIST_FILE;

        if (File.Exists(lWhiteListPath))
        {
            WhiteListSerialiser serialized = (WhiteListSerialiser)XMLParser.ReadXML(lWhiteListPath, typeof(WhiteListSerialiser));
            if (serialized != null)
            {
                mWhiteList = serialized.WhiteList;
                mSingleAccessList = serialized.SingleAccessList;
                Debug.Log("Read " + mWhiteList.Count + " WhiteList entries and " + mSingleAccessList.Count + " single access entries");
            }
        }
    }

    /// <summary>
    /// Writes to disk only when something changed since the last save or load.
    /// </summary>
    public void DiskUpdate()
    {
        if (mbDirty)
        {
            Save();
        }
    }

    public void Save()
    {
        string lWhiteListPath = WorldScript.GetWorldPath() + WHITELIST_FILE;

        WhiteListSerialiser writeStruct = new WhiteListSerialiser();
        writeStruct.WhiteList = mWhiteList;
        writeStruct.SingleAccessList = mSingleAccessList;

        XMLParser.SaveXML(writeStruct, typeof(WhiteListSerialiser), lWhiteListPath);
        Debug.Log("Wrote WhiteList XML file ");
        mbDirty = false;
    }

    public static void ConsoleCommand(string parameters)
    {
        // Split with no arguments splits on whitespace; with no words left after filtering, the
        // current state and usage are shown.
        string[] split = parameters.Split();
        split = ConsoleHelper.Filter(split);

        if (split.Length == 0)
        {
            Console.LogTargetFunction("Whitelisting is currently " + (NetworkManager.mbUseWhiteList ? "on" : "off"), ConsoleMessageType.Log);
            Console.LogTargetFunction("usage: whitelist <command>", ConsoleMessageType.Log);
            Console.LogTargetFunction("valid commands: on off add remove", ConsoleMessageType.Log);
            return;
        }
        split[0] = split[0].ToLower();
        switch (split[0])
        {
            case "on":
                NetworkManager.mbUseWhiteList = true;
                PersistentSettings.mbSettingsDirty = true;
                Console.LogTargetFunction("whitelist turned on", ConsoleMessageType.Log);
                break;
            case "off":
                NetworkManager.mbUseWhiteList = false;
                PersistentSettings.mbSettingsDirty = true;
                Console.LogTargetFunction("whitelist turned off", ConsoleMessageType.Log);
                break;
            case "add":
                if (split.Length == 1)
                {
                    Console.LogTargetFunction("usage: whitelist add <name>", ConsoleMessageType.Log);
                    break;
                }
                // Takes all the raw text after the first space, so "add Big Bob" gives "Big Bob",
                // keeping multi-word names.
                string lName = parameters.Substring(parameters.IndexOf(' ') + 1);
                NetworkManager.instance.mWhiteListManager.SingleAccess(lName);
                Console.LogTargetFunction(string.Format("\"{0}\" added to single access list", lName), ConsoleMessageType.Log);
                break;
            case "remove":
                if (split.Length == 1)
                {
                    Console.LogTargetFunction("usage: whitelist remove <name>", ConsoleMessageType.Log);
                    break;
                }
                string lTarget = parameters.Substring(parameters.IndexOf(' ') + 1);
                // The single access list is tried first, and the whitelist by name only if nothing
                // was removed there.
                if (NetworkManager.instance.mWhiteListManager.RemoveSingleAccess(lTarget))
                {
                    Console.LogTargetFunction(string.Format("\"{0}\" removed from single access list", lTarget), ConsoleMessageType.Log);
                    break;
                }
                if (NetworkManager.instance.mWhiteListManager.RemoveWhiteList(lTarget))
                {
                    Console.LogTargetFunction(string.Format("\"{0}\" removed from whitelist", lTarget), ConsoleMessageType.Log);
                    break;
                }
                Console.LogTargetFunction(string.Format("\"{0}\" not found in whitelist", lTarget), ConsoleMessageType.Error);
                break;
            default:
                Console.LogTargetFunction("Unknown command: " + split[0], ConsoleMessageType.Error);
                break;
        }
    }
}
