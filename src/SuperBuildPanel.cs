/*
 * Refreshes a status panel for the creative-mode shape builder on every frame. It shows which
 * shape is active, the shape's dimensions and estimated volume, the fill and anchor settings, the
 * build-speed mode, the block that will be placed and how many orders are pending. Widget
 * references are looked up by name in Configure during the first Update. After that, all text is
 * recomputed each frame from CreativeManager.instance and from the local player's build type and
 * value. The only state kept between frames is a frame counter, which makes the progress bar
 * blink.
 */
using UnityEngine;

public class SuperBuildPanel : MonoBehaviour {

    UISprite SuperBuild_Block_Preview;
    UILabel SuperBuild_BlockName_Label;
    UILabel SuperBuild_BuildType_Label;
    UISprite SuperBuild_Cube_Overlay;    
    UISprite SuperBuild_Cylinder_Overlay;
    UISprite SuperBuild_Sphere_Overlay;
    UILabel SuperBuild_FillType_Label;
    UILabel SuperBuild_Instructions_Label1;
    UILabel SuperBuild_Instructions_Label2;
    UILabel SuperBuild_Volume_Label;
    UILabel SuperBuild_XSize_Label;    
    UILabel SuperBuild_YSize_Label;
    UILabel SuperBuild_ZSize_Label;
    UILabel SuperBuild_Progress_Label;
    UILabel SuperBuild_Anchor_Label;
    UISprite SuperBuild_ProgressBar;

    private bool mbConfigured = false;
    /// <summary>
    /// Counts Update calls. It is used only for the blink timing of the progress bar.
    /// </summary>
    private int mnUpdates = 0;

    void Start () 
    {
        
	}
	
	/// <summary>
	/// Caches every widget by its scene object name. The panel counts as configured once the Z size
	/// label has been obtained.
	/// </summary>
	void Configure()
	{
        SuperBuild_Block_Preview = GameObject.Find("SuperBuild_Block_Preview").GetComponent<UISprite>();
        SuperBuild_BlockName_Label = GameObject.Find("SuperBuild_BlockName_Label").GetComponent<UILabel>();
        SuperBuild_BuildType_Label = GameObject.Find("SuperBuild_BuildType_Label").GetComponent<UILabel>();
        SuperBuild_Cube_Overlay = GameObject.Find("SuperBuild_Cube_Overlay").GetComponent<UISprite>();
        SuperBuild_Cylinder_Overlay = GameObject.Find("SuperBuild_Cylinder_Overlay").GetComponent<UISprite>();
        SuperBuild_Sphere_Overlay = GameObject.Find("SuperBuild_Sphere_Overlay").GetComponent<UISprite>();
        SuperBuild_FillType_Label = GameObject.Find("SuperBuild_FillType_Label").GetComponent<UILabel>();
        SuperBuild_Instructions_Label1 = GameObject.Find("SuperBuild_Instructions_Label1").GetComponent<UILabel>();
        SuperBuild_Instructions_Label2 = GameObject.Find("SuperBuild_Instructions_Label2").GetComponent<UILabel>();
        SuperBuild_Volume_Label = GameObject.Find("SuperBuild_Volume_Label").GetComponent<UILabel>();
        SuperBuild_XSize_Label = GameObject.Find("SuperBuild_XSize_Label").GetComponent<UILabel>();
        SuperBuild_YSize_Label = GameObject.Find("SuperBuild_YSize_Label").GetComponent<UILabel>();
        SuperBuild_ZSize_Label = GameObject.Find("SuperBuild_ZSize_Label").GetComponent<UILabel>();
        SuperBuild_Anchor_Label = GameObject.Find("SuperBuild_Anchor_Label").GetComponent<UILabel>();
        SuperBuild_ProgressBar = GameObject.Find("SuperBuild_ProgressBar").GetComponent<UISprite>();
        SuperBuild_Progress_Label = GameObject.Find("SuperBuild_Progress_Label").GetComponent<UILabel>();

        if (SuperBuild_ZSize_Label != null)
		{
			mbConfigured = true;
		}
	}

	void Update()
	{
        // The counter is incremented before configuration is checked, so it advances on every
        // frame.
        mnUpdates++;

		if (!mbConfigured)
		{
			Configure();
		}
		else
		{
            // All three shape overlays are greyed each frame, then only the one matching the
            // current mode is set to white.
            SuperBuild_Cube_Overlay.color = Color.gray;
            SuperBuild_Sphere_Overlay.color = Color.gray;
            SuperBuild_Cylinder_Overlay.color = Color.gray;   
        
    

            if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewCube)
            {
                SuperBuild_Cube_Overlay.color = Color.white;
            }
            if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewSphere)
            {
                SuperBuild_Sphere_Overlay.color = Color.white; 
            }
            if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewCylinder)
            {
                SuperBuild_Cylinder_Overlay.color = Color.white; 
            }



            // The progress text shows the number of queued orders, or "Idle" when the queue is
            // empty.
            if (CreativeManager.instance.maOrders.Count == 0)
            {
                SuperBuild_Progress_Label.text = "Idle";
            }
            else
            {
                SuperBuild_Progress_Label.text = "Orders:" + CreativeManager.instance.maOrders.Count.ToString();
            }

            if (CreativeManager.instance.meMode == CreativeManager.eMode.eNone)
            {
                SuperBuild_FillType_Label.text = "Select Shape First";
                SuperBuild_XSize_Label.text = "-";
                SuperBuild_YSize_Label.text = "-";
                SuperBuild_ZSize_Label.text = "-";
                SuperBuild_Volume_Label.text = "Select Shape First";

                // While orders are pending, the build-type label keeps whatever text it had before
                // the shape was cleared.
                if (CreativeManager.instance.maOrders.Count == 0)
                {
                    SuperBuild_BuildType_Label.text = "Select Shape First";
                }

                SuperBuild_Anchor_Label.text = "Select Shape First";
            }
            else
            {
                string lsBuildTypeString = "Unknown";
                // Labels shown for the build modes: instant as "Instant", deferred as "Rapid",
                // lazy as "Smooth" and mothership as "Layered". Any other mode leaves "Unknown".
                if (CreativeManager.instance.meBuildMode == CreativeManager.eBuildMode.eInstant)
                {
                    lsBuildTypeString = "Instant";
                }
                if (CreativeManager.instance.meBuildMode == CreativeManager.eBuildMode.eDeferred)
                {
                    lsBuildTypeString = "Rapid";
                }
                if (CreativeManager.instance.meBuildMode == CreativeManager.eBuildMode.eLazy)
                {
                    lsBuildTypeString = "Smooth";
                }
                if (CreativeManager.instance.meBuildMode == CreativeManager.eBuildMode.eMotherShip)
                {
                    lsBuildTypeString = "Layered";
                }
       
                SuperBuild_BuildType_Label.text = lsBuildTypeString;


                if (CreativeManager.instance.meMode == CreativeManager.eMode.eNone)
                {
                    SuperBuild_XSize_Label.text = "-";
                    SuperBuild_YSize_Label.text = "-";
                    SuperBuild_ZSize_Label.text = "-";
                }

                float lfVolume = 0f;

                if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewCube)
                {
                    SuperBuild_XSize_Label.text = CreativeManager.instance.mnSizeX.ToString();
                    SuperBuild_YSize_Label.text = CreativeManager.instance.mnSizeY.ToString();
                    SuperBuild_ZSize_Label.text = CreativeManager.instance.mnSizeZ.ToString();
                    // The cube volume is the product of the three sizes. For example, 4 × 5 × 6
                    // gives 120, shown as "120m3".
                    lfVolume = (((float)CreativeManager.instance.mnSizeX) * ((float)CreativeManager.instance.mnSizeY) * ((float)CreativeManager.instance.mnSizeZ));
                }
                if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewCylinder)
                {
                    SuperBuild_XSize_Label.text = CreativeManager.instance.mnSize.ToString();
                    SuperBuild_YSize_Label.text = CreativeManager.instance.mnSizeY.ToString();
                    SuperBuild_ZSize_Label.text = "-";
                    // The cylinder uses mnSize as its radius and mnSizeY as its height, so volume
                    // = π·r²·h. For example, r = 10 and h = 5 give about 1570.8, shown as
                    // "1571m3".
                    float lfHalfY = (float)CreativeManager.instance.mnSize;
                    lfVolume = (3.1415927f * (lfHalfY * lfHalfY));
                    lfVolume *= (float)CreativeManager.instance.mnSizeY;
                }
                if (CreativeManager.instance.meMode == CreativeManager.eMode.ePreviewSphere)
                {
                    SuperBuild_XSize_Label.text = CreativeManager.instance.mnSize.ToString();
                    SuperBuild_YSize_Label.text = "-";
                    SuperBuild_ZSize_Label.text = "-";
                    // The sphere uses mnSize as its radius, so volume = 4/3·π·r³. For example, r =
                    // 3 gives about 113.1, shown as "113m3".
                    float lfHalfZ = (float)CreativeManager.instance.mnSize;
                    lfVolume = (lfHalfZ * lfHalfZ * lfHalfZ);
                    lfVolume *= 3.1415927f;
                    lfVolume *= 1.3333334f;
                }
                if (CreativeManager.instance.mbSolid)
                {
                    SuperBuild_FillType_Label.text = "FILL-SOLID";
                }
                else
                {
                    SuperBuild_FillType_Label.text = "FILL-HOLLOW";
                }

                // The "F0" format rounds to a whole number. The volume stays 0 for any mode not
                // handled above.
                SuperBuild_Volume_Label.text = lfVolume.ToString("F0") + "m3";

                if (CreativeManager.instance.mbBaseAnchor)
                {
                    SuperBuild_Anchor_Label.text = "Anchor : Base";
                }
                if (!CreativeManager.instance.mbBaseAnchor)
                {
                    SuperBuild_Anchor_Label.text = "Anchor : Centre";
                }

                
            }

            ushort lusType = WorldScript.mLocalPlayer.mBuildType;
            ushort lusValue = WorldScript.mLocalPlayer.mBuildValue;

            // The depth is set every frame, so the block icon always draws at the same layer.
            SuperBuild_Block_Preview.depth = 420;
            
            string lName;
            string lSpriteName;
            // Blocks that creative building does not allow get a grey "NoIcon" sprite and the name
            // "Not Buildable".
            if (CreativeManager.VerifyAllowedBlock(lusType))
            {
                lName = TerrainData.mEntries[lusType].Name;
                lSpriteName = TerrainData.mEntries[lusType].IconName;

                SuperBuild_Block_Preview.color = Color.white;
                // Colourisable block types are tinted with the colour derived from the player's
                // build value. Other types stay white.
                if (CubeHelper.IsColorised(lusType))
                {
                    SuperBuild_Block_Preview.color = PlayerPainter.FromValue(lusValue);
                }
            }
            else
            {
                lName = "Not Buildable";
                lSpriteName = "NoIcon";
                SuperBuild_Block_Preview.color = Color.grey;
            }

            SuperBuild_Block_Preview.spriteName = lSpriteName;
            // If the atlas has no sprite with that name, the icon turns red and a warning is
            // logged. This happens on every frame while the sprite is missing.
            if (SuperBuild_Block_Preview.GetAtlasSprite() == null)
            {

                Debug.LogWarning("WARNING: SuperBuild Missing block " + lName + " in atlas!");
                SuperBuild_Block_Preview.color = Color.red;
            }


            SuperBuild_BlockName_Label.text = lName;

            if (CreativeManager.instance.maOrders.Count > 0)
            {
                // The bar fill is proportional to the number of queued orders. For example, 8192
                // orders give 0.25 and 32768 give a full bar.
                float lfAmount = (float)(CreativeManager.instance.maOrders.Count) / 32768f;
                SuperBuild_ProgressBar.fillAmount = lfAmount;
                // The bar turns grey on frames where the counter ends in 0 and white where it ends
                // in 5, so it blinks with a ten-frame period.
                if (mnUpdates % 10 == 0)
                {
                    SuperBuild_ProgressBar.color = Color.gray;
                }
                if (mnUpdates % 10 == 5)
                {
                    SuperBuild_ProgressBar.color = Color.white;
                }
            }
            else
            {
                // With no orders queued, the bar shows full and steady white.
                SuperBuild_ProgressBar.fillAmount = 1f;
                SuperBuild_ProgressBar.color = Color.white;
            }

            // Light blue given as RGB 83, 201, 249 out of 255. It is the resting colour of both
            // instruction lines.
            Color lBlue = new Color(83f / 255f, 201f / 255f, 249f / 255f, 1f);

            SuperBuild_Instructions_Label1.color = lBlue;
            SuperBuild_Instructions_Label2.color = lBlue;

            // Holding LeftShift turns the first instruction line white, and holding LeftAlt does
            // the same for the second. The lines go back to blue on the first frame after the key
            // is released.
            if (Input.GetKey(KeyCode.LeftShift))
            {
                SuperBuild_Instructions_Label1.color = Color.white;
            }

            if (Input.GetKey(KeyCode.LeftAlt))
            {
                SuperBuild_Instructions_Label2.color = Color.white;
            }
		}
	}
}
