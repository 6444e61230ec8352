/*
 * Each frame adds the frame time to the watchdog timers of six thread classes. In survival mode it
 * shows a warning once the gameplay thread's timer passes 5 seconds.
 */
using UnityEngine;

public class ThreadWatchDog : MonoBehaviour 
{
    public static bool mbProcessingFluid = false;
    //--------------------------------------------------
    void Start() 
    {
	}//Start()

    void Update()
    {
        DiskThread.WatchDogTimer += Time.deltaTime;
        SegmentManagerThread.WatchDogTimer += Time.deltaTime;
        NodeWorkerThread.WatchDogTimer += Time.deltaTime;
        SegmentMeshRenderer.WatchDogTimer += Time.deltaTime;
        TerrainGenThread.WatchDogTimer += Time.deltaTime;
		LowFrequencyThread.WatchDogTimer += Time.deltaTime;
		if(WorldScript.meGameMode == eGameMode.eSurvival && LowFrequencyThread.WatchDogTimer > 5f)
		{
			// The warning gives the elapsed seconds and the value of mbProcessingFluid, a public
			// static flag that other code can set.
			string lsX = "The Gameplay thread has not responded for " + LowFrequencyThread.WatchDogTimer  + " seconds!";
			lsX += "\nFluid processing: " + mbProcessingFluid.ToString();
			UIManager.instance.SetInfoText(lsX, 1.6f, false);
		}
    }//Update()


    //------------------------------------------------

}//ThreadWatchDog
