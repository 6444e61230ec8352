/*
 * Keeps a list of banned users by ID and name, saved as BanList.xml in the world folder. Ban and
 * unban calls mark the list dirty; DiskUpdate saves only while it is dirty, and Save clears the
 * flag. Load replaces the list from the file when the file exists and parses to a non-null list.
 * If reading throws, the list is left as it is and marked dirty, so the next DiskUpdate rewrites
 * the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;
using Lidgren.Network;



public class AccessListEntry {
    public ulong UserID;

    public string UserName;
}

public class BanListManager  {

	public const string BANLIST_FILE = "BanList.xml";

	public List<AccessListEntry> mBanList;

	bool mbDirty;

	public BanListManager() {
		mBanList = new List<AccessListEntry>();
	}


	/// <summary>
	/// There is no duplicate check: banning the same user twice adds two entries, and each unban
	/// removes only the first match.
	/// </summary>
	public void BanPlayer( Player player ) {
		AccessListEntry ale = new AccessListEntry();

		ale.UserID = player.mUserID;
		ale.UserName = player.mUserName;
		mBanList.Add( ale );
		mbDirty = true;
	}

	public void UnbanPlayer( string name ) {
		for (int i = 0; i < mBanList.Count; i++ ) {
			AccessListEntry ale = mBanList[i];
			// Names match ignoring case, while CheckBan compares IDs only.
			if (ale.UserName.Equals( name, StringComparison.InvariantCultureIgnoreCase ) ) {
				mBanList.RemoveAt( i );
				mbDirty = true;
				return;
			}
		}
	}

	public void UnbanPlayer( ulong userID ) {
		for (int i = 0; i < mBanList.Count; i++ ) {
			AccessListEntry ale = mBanList[i];
			if ( ale.UserID == userID ) {
				mBanList.RemoveAt( i );
				mbDirty = true;
				return;
			}
		}
	}

	public  bool CheckBan( ulong userID ) {
		for (int i = 0; i < mBanList.Count; i++ ) {
			AccessListEntry ale = mBanList[i];
			if ( ale.UserID == userID ) {
				return true;
			}
		}

		return false;
	}

	public void Load() {
		string lsPath = WorldScript.GetWorldPath() + BANLIST_FILE;
		if ( File.Exists( lsPath ) == true ) {
			try {
				List<AccessListEntry> newList = ( List<AccessListEntry> )XMLParser.ReadXML( lsPath, typeof( List<AccessListEntry> ) );
				if (newList != null) {
					mBanList = newList;
					Debug.Log("Read " + newList.Count + " BanList entries");
				}
            } catch( Exception e) {
				Debug.Log("Failed to load banlist. old file? Message: " + e.Message);
				mbDirty = true;
            }
		}
	}

	public void DiskUpdate() {
		if (mbDirty) {
			Save();
		}
	}

	public void Save() {
		string lsPath = WorldScript.GetWorldPath() + BANLIST_FILE;

		XMLParser.SaveXML( mBanList, typeof( List<AccessListEntry> ), lsPath );
		Debug.Log( "Wrote BanList XML file " );
		mbDirty = false;
	}
}
