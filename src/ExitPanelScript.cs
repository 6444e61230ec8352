/*
 * Drives the exit screen each frame while it is shown. On the server, UpdateExit reads the disk
 * thread's clean-up queue length and HUDManager's remaining compression work. It shows them
 * through three labels, a blinking drive light, a fill bar and a choice of skip buttons. On a
 * client, UpdateClientExit shows a fixed disconnect message. The peak counts seen so far form the
 * bar's denominator, and the counts shown in the label step toward the real counts over several
 * frames. ButtonClicked sets DiskThread.mbQuit and kicks the disk thread to skip the remaining
 * work.
 */
using UnityEngine;

public class ExitPanelScript : MonoBehaviour {

	public UISprite Exit_Drive_Active_Light;
	public UISprite Exit_Processing_Bar;
	public UISprite Exit_Skip_Not_Ready_Button;
	public UISprite Exit_Skip_Ready_Button;
	public UILabel Exit_Info_Label;
	public UILabel Exit_Processing_Label;
	public UILabel Exit_Status_Label;
	public UILabel Exit_Skip_Button_Label;
	
	/// <summary>
	/// Frame counter, incremented in Update; it only times the drive light's blinking.
	/// </summary>
	private int mnUpdates = 0;

	/// <summary>
	/// Largest backlogs seen since this component started. They never decrease, so progress is
	/// measured against the biggest backlog observed.
	/// </summary>
	private int highestArchiveCount = 0;
	private int highestSegmentCount = 0;

	/// <summary>
	/// Counts shown in the progress label. They step toward the real counts each frame rather than
	/// jumping to them.
	/// </summary>
	private int lnDisplayCount_Segment = 0;
	private int lnDisplayCount_Archive = 0;

	// Use this for initialization
	void Start () 
	{
		
	}
	
	// Update is called once per frame
	void Update () 
	{
		mnUpdates++;
		if(WorldScript.mbIsServer)
		{
			UpdateExit();
		}
		else
		{
			UpdateClientExit();
		}

	}
	
	
	void UpdateExit()
	{
		int segmentCount = WorldScript.instance.mDiskThread.mCleanUpQueue.Count;
		int archiveCount = HUDManager.mnCompressWorkRemaining;

		if(segmentCount > highestSegmentCount){highestSegmentCount = segmentCount;}
		if(archiveCount > highestArchiveCount){highestArchiveCount = archiveCount;}	
		
		// The light toggles on frames divisible by 19 or 33, so the blink spacing is irregular,
		// for example frames 19, 33, 38, 57 and 66. A frame divisible by both still toggles only
		// once.
		if(mnUpdates % 19 == 0 || mnUpdates % 33 == 0)
		{
			// Blinks only while work remains; the final else branch forces the light off.
			if(segmentCount > 0 || archiveCount > 0)
			{
				Exit_Drive_Active_Light.cachedGameObject.SetActive(!Exit_Drive_Active_Light.cachedGameObject.activeSelf);
			}
		}
		
		string lInfoText;
		string lProgressText;
		string lStatusText;
		
		if(segmentCount > 0)
		{
			lInfoText = "Writing unsaved world changes";
			
			// Rises by 10 and falls by 1, and both checks run in the same frame. With a real count
			// of 35 and 0 shown, the label reads 10, 20, 30, then 39 (30+10-1), then counts down
			// 38, 37, 36, 35.
			if(lnDisplayCount_Segment < segmentCount){lnDisplayCount_Segment+=10;}
			if(lnDisplayCount_Segment > segmentCount){lnDisplayCount_Segment--;}
			
			lProgressText = string.Format("{0} segments remaining",lnDisplayCount_Segment);
			
			lStatusText = "Not safe to Exit.\nThere are unsaved world changes. Exiting now means data will be lost.";
			
			Exit_Skip_Not_Ready_Button.cachedGameObject.SetActive(true);
			Exit_Skip_Ready_Button.cachedGameObject.SetActive(false);
			Exit_Skip_Button_Label.cachedGameObject.SetActive(true);
			
			// segmentCount is above zero and highestSegmentCount is at least segmentCount, so this
			// never divides by zero. With a peak of 200 and 50 left, progress is 0.75.
			float lProgress = 1f - (float)segmentCount / (float)highestSegmentCount;		
			// The bar eases toward the target by a share of the gap each frame. With the bar at
			// 0.5, the target at 0.75 and deltaTime 0.02, it gains 0.005. If the target falls
			// below the bar, because the backlog grew, the gap is scaled by 30 so the bar drops
			// quickly.
			float lChange = lProgress - Exit_Processing_Bar.fillAmount;
			
			if(lChange < 0f) // completion lost, update display
			{
				lChange*=30f;
			}
			Exit_Processing_Bar.fillAmount += lChange * Time.deltaTime;
		}
		else if(archiveCount > 0)
		{
			lInfoText = "Compressing save archives";
			
			if(lnDisplayCount_Archive < archiveCount){lnDisplayCount_Archive+=10;}
			if(lnDisplayCount_Archive > archiveCount){lnDisplayCount_Archive--;}
			
			lProgressText = string.Format("{0} archives remaining",lnDisplayCount_Archive);
		
			lStatusText = "Safe to Exit.\nSome archives have not been compressed yet, but this can be skipped without loss.";
			
			Exit_Skip_Not_Ready_Button.cachedGameObject.SetActive(false);
			Exit_Skip_Ready_Button.cachedGameObject.SetActive(true);
			Exit_Skip_Button_Label.cachedGameObject.SetActive(true);
			
			// Same scheme as the segment phase, using the archive peak.
			float lProgress = 1f - (float)archiveCount / (float)highestArchiveCount;		
			float lChange = lProgress - Exit_Processing_Bar.fillAmount;
			
			if(lChange < 0f) // completion lost, update display
			{
				lChange*=30f;
			}
			// The archive phase eases eight times slower than the segment phase; the catch-up when
			// the bar overshoots still applies.
			Exit_Processing_Bar.fillAmount += lChange * Time.deltaTime / 8f;
		}
		else
		{
			// Nothing left to write or compress, so the skip controls and light are hidden and the
			// bar is set full.
			lInfoText = "Done, proceeding with Exit. Have a nice day!";
			
			lProgressText = string.Empty;
			
			lStatusText = "Exiting!";
			
			Exit_Skip_Not_Ready_Button.cachedGameObject.SetActive(false);
			Exit_Skip_Ready_Button.cachedGameObject.SetActive(false);
			Exit_Skip_Button_Label.cachedGameObject.SetActive(false);
			Exit_Drive_Active_Light.cachedGameObject.SetActive(false);
			Exit_Processing_Bar.fillAmount = 1f;
		}
		
		
		// Only trigger alterations if the text needs to change
		if(!Exit_Info_Label.text.Equals(lInfoText)){Exit_Info_Label.text = lInfoText;}
		if(!Exit_Processing_Label.text.Equals(lProgressText)){Exit_Processing_Label.text = lProgressText;}		
		if(!Exit_Status_Label.text.Equals(lStatusText)){Exit_Status_Label.text = lStatusText;}

	}
	
	void UpdateClientExit()
	{
		// Client is much simpler, he doesn't have any saving work and just needs to flush messages and shutdown
		
		Exit_Skip_Not_Ready_Button.cachedGameObject.SetActive(false);
		Exit_Skip_Ready_Button.cachedGameObject.SetActive(false);
		Exit_Skip_Button_Label.cachedGameObject.SetActive(false);
		Exit_Drive_Active_Light.cachedGameObject.SetActive(false);
	
		string lInfoText = "Disconnecting from server. Have a nice day!";
		string lProgressText = string.Empty;
		string lStatusText = "Exiting!";
		
		// Only trigger alterations if the text needs to change
		if(!Exit_Info_Label.text.Equals(lInfoText)){Exit_Info_Label.text = lInfoText;}
		if(!Exit_Processing_Label.text.Equals(lProgressText)){Exit_Processing_Label.text = lProgressText;}		
		if(!Exit_Status_Label.text.Equals(lStatusText)){Exit_Status_Label.text = lStatusText;}
	}
	
	
	public void Show()
	{
		gameObject.SetActive(true);

		// Need to unlock the mouse while Exiting!
		Screen.lockCursor = false;
	}
	
	public void Hide()
	{
		gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Only the object named Exit_Skip_Button_Label reacts. It sets the static quit flag on
	/// DiskThread, then kicks the thread.
	/// </summary>
	void ButtonClicked(string name)
	{
		if(name.Equals("Exit_Skip_Button_Label"))
		{
			// Skip the processing and just exit! Quick exit
			DiskThread.mbQuit 					= true;
			WorldScript.instance.mDiskThread.KickDiskThread();
		}
	}
}
