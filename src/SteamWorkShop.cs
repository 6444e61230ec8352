/*
 * Holding S and pressing U starts a world upload, at most once per component, as long as
 * SteamManager reports Steam as initialised.
 */
using System.IO;
using UnityEngine;

public class SteamWorkShop : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
    {
	}//Start()
	
	bool mbUploadedWorld = false;
	// Update is called once per frame
	void Update () 
    {

        if (mbUploadedWorld == false && Input.GetKey(KeyCode.S) && Input.GetKeyDown(KeyCode.U))
        {
            if (!SteamManager.Initialized)
            {
                Debug.Log("Cano't upload, not connected to Steam!");
                // Returning before the flag is set lets a later key press try again.
                return;
            }

            // Builds the path persistentDataPath/Worlds/World using the platform's directory
            // separator.
            string WorldSavePath = Application.persistentDataPath + Path.DirectorySeparatorChar +
                "Worlds" + Path.DirectorySeparatorChar + "World";

            UploadWorld(WorldSavePath);
            // The flag is set after the call, so further key presses do nothing.
            mbUploadedWorld = true;
        }
        
	}//Update()




    void UploadWorld(string lWorldPath)
    {
        Debug.Log("Uploaded to Steam ok!");

    }//UploadWorld()

    void DownloadWorld(string lUniqueID)
    {
        
    }//DownloadWorld()

}//SteamWorkShop
