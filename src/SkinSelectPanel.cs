/*
 * Drives a character customisation screen: it previews a skin and head choice on a player model, a
 * companion robot and a spider bot, then commits that choice to the local player. Key presses and
 * the static handlers only write the static "next" fields. Each Update compares them with the
 * static "current" fields and redraws only what changed, so a request from anywhere shows up on
 * the following frame. OnEnable loads the player's saved choice and sets the current values to -1,
 * which forces the first Update to set up the 20 slot buttons and redraw everything. AcceptButton
 * writes the current values back to the player, and CancelButton closes the panel without writing
 * anything.
 */
using UnityEngine;
using System;

public class SkinSelectPanel : MonoBehaviour
{
	/// <summary>
	/// Requested skin and head choices. They are static so the static button handlers and
	/// SkinChoose can set them without a reference to the panel; Update applies them.
	/// </summary>
	public static int mnNextSkin = 0;
	public static int mnNextGender = 0;

	/// <summary>
	/// Values currently shown in the preview. The value -1 means nothing has been applied yet, so
	/// any request differs from it and gets applied. AcceptButton reads these values, not the
	/// requests.
	/// </summary>
	private static int mnCurrentGender = -1;
	private static int mnCurrentSkin = -1;

	/// <summary>
	/// Cleared by OnEnable so that Configure runs again on the first Update after each opening.
	/// </summary>
	private bool mbConfigured = false;

	/// <summary>
	/// The static request is compared with the per-instance shown state; Update plays the helmet
	/// animation only when the two differ.
	/// </summary>
	private static bool mbHelmetOpenNext = false;
	private bool mbHelmetOpen = false;

	UILabel Skin_Selected_Name_Label;

	public Material HoloMat;

    void Awake()
    {
    }

	void Configure()
	{
		// The network player prefab holds the per-skin tables (names, descriptions, helmet
		// materials) that the whole panel indexes by skin number.
		NetworkPlayerSkin lDefault = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>();

		// Slot objects are named from 1 to 20, while skin indices start at 0, so slot i shows skin
		// i-1. For example, Skin_Slot_1 selects skin 0.
		for (int i = 1; i <= 20; i++)
		{

			int lnSkin = i-1;

			UILabel nameLabel = GameObject.Find("Skin_Name_Slot_"+i).GetComponent<UILabel>();
			UILabel descriptionLabel = GameObject.Find("Skin_Description_Slot_"+i).GetComponent<UILabel>();
			GameObject button = GameObject.Find("Skin_Slot_"+i);
			// The click handler on each slot button carries that slot's skin index.
			button.AddComponent<SkinChoose>().ThisSkin = lnSkin;

			nameLabel.text = lDefault.FriendlySkinNames[lnSkin];
			GameObject lLockedOnButton = UIManager.instance.SkinsPanel1.transform.Search("Locked_On_Slot_" + i).gameObject;
			GameObject lLockedOffButton = UIManager.instance.SkinsPanel1.transform.Search("Locked_Off_Slot_" + i).gameObject;
			GameObject lUnlockedOnButton = UIManager.instance.SkinsPanel1.transform.Search("Unlocked_On_Slot_" + i).gameObject;
			// This logs the missing object before the next line dereferences the same search
			// result.
			if (UIManager.instance.SkinsPanel1.transform.Search("Unlocked_Off_Slot_" + i) == null)
			{
				Debug.LogError("Error, can't find " + "Unlocked_Off_Slot_" + i);
			}
			GameObject lUnlockedOffButton = UIManager.instance.SkinsPanel1.transform.Search("Unlocked_Off_Slot_" + i).gameObject;

			// An empty permission string means the skin is usable. Any other string marks it
			// locked.
			if (NetworkPlayerSkin.CheckSkinPermissions(lnSkin) ==  string.Empty)
			{
				descriptionLabel.text = lDefault.UnlockedDescription[lnSkin];
				// For an unlocked skin both locked overlays are hidden, which leaves the unlocked
				// on/off pair visible.
				lLockedOnButton.SetActive(false);
				lLockedOffButton.SetActive(false);
			}
			else
			{
				descriptionLabel.text = lDefault.LockedDescription[lnSkin];
				// For a locked skin only the Locked_Off overlay stays active.
				lLockedOnButton.SetActive(false);
				lUnlockedOnButton.SetActive(false);
				lUnlockedOffButton.SetActive(false);
			}
		}



			mbConfigured = true;


	}

	void Update()
	{
		if (!mbConfigured)
		{
			// CloseHelmet sets mbHelmetOpen to false. OnEnable also left mbHelmetOpenNext false,
			// so the check below sees no difference and the close animation is not played twice.
			Configure();
			CloseHelmet();
		}

		if (mbHelmetOpenNext != mbHelmetOpen)
		{
			mbHelmetOpen = mbHelmetOpenNext;
			if (mbHelmetOpen)
				OpenHelmet();
			else
			{
				CloseHelmet();
			}
		}


		// Skin changes from the keys below are detected here on the next frame, because this check
		// runs before the key handling.
		if (mnNextSkin != mnCurrentSkin)
		{
			mnCurrentSkin = mnNextSkin;
			AssignCurrentSkin();
		}

		if (Input.GetKeyDown(KeyCode.PageUp))
		{
			// PageUp steps back through skins and wraps from 0 to the last index. For example,
			// with 20 skins, 0 becomes 19.
			mnNextSkin--;

			if (mnNextSkin < 0)
			{
				mnNextSkin = NetworkPlayerSkin.NUM_SKINS -1;
			}



			DLCOwnership.CheckDLC();
		}
		if (Input.GetKeyDown(KeyCode.PageDown))
		{
			// PageDown steps forward and wraps from the last index back to 0.
			mnNextSkin++;

			if (mnNextSkin >= NetworkPlayerSkin.NUM_SKINS)
			{
				mnNextSkin = 0;
			}


			DLCOwnership.CheckDLC();

		}
		if (Input.GetKeyDown(KeyCode.Insert))
		{
			// Insert and Delete drive the helmet directly and leave mbHelmetOpenNext unchanged.
			OpenHelmet();
		}
		if (Input.GetKeyDown(KeyCode.Delete))
		{
			CloseHelmet();
		}

		if (mnNextGender != mnCurrentGender)
		{
			mnCurrentGender = mnNextGender;
			AssignCurrentGender();
		}

		// F1, F2 and F3 request head choices 0, 1 and 2. They are applied on the next frame by the
		// comparison above.
		if (Input.GetKeyDown(KeyCode.F1))
		{
			mnNextGender = 0;
		}
		if (Input.GetKeyDown(KeyCode.F2))
		{
			mnNextGender = 1;
		}
		if (Input.GetKeyDown(KeyCode.F3))
		{
			mnNextGender = 2;
		}
	}

	void OpenHelmet()
	{
		// This sets the label and the shown-state flag, then plays the open animation on the
		// helmet model under this panel.
		UIManager.instance.SkinsPanel3.transform.Search("Helmet_Label").GetComponent<UILabel>().text = "Helmet: Open";
		mbHelmetOpen = true;
		GameObject lPreview = transform.Search("_Player_Preview").gameObject;
		GameObject lHelmet = transform.Search("HumanhelmetNew").gameObject;
		lHelmet.GetComponentInChildren<Animation>().Play("helmet_open");
	}

	void CloseHelmet()
	{
		UIManager.instance.SkinsPanel3.transform.Search("Helmet_Label").GetComponent<UILabel>().text = "Helmet: Closed";
		mbHelmetOpen = false;
		GameObject lPreview = transform.Search("_Player_Preview").gameObject;
		GameObject lHelmet = transform.Search("HumanhelmetNew").gameObject;
		lHelmet.GetComponentInChildren<Animation>().Play("helmet_close");
	}
	
	void AssignCurrentGender()
	{
        // A head choice of 0, 1 or 2 picks a head material from the prefab. Any other value leaves
        // gMat null, and null is assigned.
        Material gMat = null;

        if (mnCurrentGender == 0)
        {
            gMat = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().Male_Head;
        }
        if (mnCurrentGender == 1)
        {
            gMat = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().Female_Head;
        }
        if (mnCurrentGender == 2)
        {
            gMat = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().Alien_Head;
        }
        GameObject lPreview = transform.Search("_Player_Preview").gameObject;
		lPreview.transform.Search("space_01_LOD0_head").GetComponent<Renderer>().material = gMat;


        // Renderer.materials returns a copy of the array. The edited array has to be assigned back
        // for the change to take effect. Slot 1 of the LOD0 body is the head, and slot 0 holds the
        // skin set by SetPlayerSkin.
        Material[] lMaterials = lPreview.transform.Search("space_01_LOD0").GetComponent<Renderer>().materials;
    
        lMaterials[1] = gMat;
        lPreview.transform.Search("space_01_LOD0").GetComponent<Renderer>().materials = lMaterials;

        string lsName = string.Empty;
        if (mnCurrentGender == 0)
        {
            lsName = "Gender: Male";
        }
        if (mnCurrentGender == 1)
        {
            lsName = "Gender: Female";
        }
        if (mnCurrentGender == 2)
        {
            lsName = "Gender: Other";
        }

        UIManager.instance.SkinsPanel3.transform.Search("Gender_Label").GetComponent<UILabel>().text = lsName;
    }

	void AssignCurrentSkin()
	{
		// The accept button is rebuilt for the chosen skin: usable skins get a SkinButton that
		// accepts, and locked skins get a URLOnAButton or no handler at all.
		GameObject lAcceptButtonOff = UIManager.instance.SkinsPanel1.transform.Search("Accept_Button_Off").gameObject;
		GameObject lAcceptButtonLabel = UIManager.instance.SkinsPanel3.transform.Search("Accept_Label").gameObject;
		// Update has just copied mnNextSkin into mnCurrentSkin, so the two values are equal here.
		if (NetworkPlayerSkin.CheckSkinPermissions(mnNextSkin) == string.Empty)
		{
			lAcceptButtonLabel.GetComponent<UILabel>().text = "ACCEPT";
			if (lAcceptButtonOff.GetComponent<URLOnAButton>() != null)
			{
				// Old handlers are destroyed before a new one is added, so the button does not
				// keep a link or an accept action left from the previously shown skin.
				UnityEngine.Object.Destroy(lAcceptButtonOff.GetComponent<URLOnAButton>());
			}
            if (lAcceptButtonOff.GetComponent<SkinButton>() != null)
            {
                UnityEngine.Object.Destroy(lAcceptButtonOff.GetComponent<SkinButton>());
            }
            lAcceptButtonOff.AddComponent<SkinButton>().Behaviour = SkinButton.eBehaviour.AcceptPanel;
            
		}
		else
		{
            if (lAcceptButtonOff.GetComponent<SkinButton>() != null)
            {
                UnityEngine.Object.Destroy(lAcceptButtonOff.GetComponent<SkinButton>());
            }
            // "VIEW IN STORE" is the default label for locked skins. Some indices override it
            // further down.
            lAcceptButtonLabel.GetComponent<UILabel>().text = "VIEW IN STORE";
			if (lAcceptButtonOff.GetComponent<URLOnAButton>() != null)
			{
				UnityEngine.Object.Destroy(lAcceptButtonOff.GetComponent<URLOnAButton>());
			}
			// Only locked indices 4 to 16, 18 and 19 get a link. Index 17 gets none and is
			// labelled "Coming soon!", so pressing the button does nothing.
			if (mnNextSkin == 4)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/400400/";
			}
			if (mnNextSkin == 5)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/289090/";
			}
			if (mnNextSkin == 6)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/341160/";
			}
			if (mnNextSkin == 7)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 8)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 9)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 10)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 11)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 12)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 13)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 14)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 15)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}
			if (mnNextSkin == 16)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://store.steampowered.com/app/443690/";
			}			
			if (mnNextSkin == 18)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://patreon.com/ExampleStudio/";
			}
			if (mnNextSkin == 19)
			{
				lAcceptButtonOff.AddComponent<URLOnAButton>().URL = "http://patreon.com/ExampleStudio/";
			}
			
			if (mnNextSkin == 5)
			{
				lAcceptButtonLabel.GetComponent<UILabel>().text = "VIEW GAME IN STORE";
			}
			if (mnNextSkin == 6)
			{
				lAcceptButtonLabel.GetComponent<UILabel>().text = "VIEW GAME IN STORE";
			}
			if (mnNextSkin == 17)
			{
				lAcceptButtonLabel.GetComponent<UILabel>().text = "Coming soon!";
			}
			if (mnNextSkin == 18)
			{
				lAcceptButtonLabel.GetComponent<UILabel>().text = "VIEW INFO";
			}
			if (mnNextSkin == 19)
			{
				lAcceptButtonLabel.GetComponent<UILabel>().text = "VIEW INFO";
			}
		}

        // This only logs a message; the code below still runs.
        if (NetworkPlayerSkin.NUM_SKINS == -1)
        {
            Debug.LogError("Error, did someone disable _PrefabsToInstantiate/NetworkPlayer? Don't do that!");
        }
		GameObject lPreview = transform.Search("_Player_Preview").gameObject;
		GameObject lARTHERPreview = transform.Search("_ARTHER_Preview").gameObject;
		GameObject lSpiderBotPreview = transform.Search("_SpiderBot_Preview").gameObject;

		// One skin name from the prefab table styles all three previews: the companion robot, the
		// spider bot and the player model.
		string lsSkinName = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().SkinNames[mnCurrentSkin];
		lARTHERPreview.GetComponentInChildren<ARTHERSkin>().AssignSkinByName(lsSkinName);
		SpiderSkin.AssignSkinToSpiderBot(lsSkinName, lSpiderBotPreview);

		SetPlayerSkin(lsSkinName, lPreview);

		// The helmet material is chosen per skin index, and the same material goes on both helmet
		// LOD meshes.
		Material lHelmetMat = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().HelmetMats[mnCurrentSkin];
		lPreview.transform.Search("helmet_LOD0").GetComponent<Renderer>().material = lHelmetMat;
		lPreview.transform.Search("helmet_LOD1").GetComponent<Renderer>().material = lHelmetMat;


		// The label is found by name once and cached for later calls.
		if (Skin_Selected_Name_Label == null)
		{
			Skin_Selected_Name_Label = GameObject.Find("Skin_Selected_Name_Label").GetComponent<UILabel>();
		}

		Skin_Selected_Name_Label.text = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().FriendlySkinNames[mnCurrentSkin];
		
		GameObject lMonocle = lARTHERPreview.transform.Search("Arther Monocle").gameObject;
		GameObject lHat = lARTHERPreview.transform.Search("Arther Hat").gameObject;
		GameObject lMoustache = lARTHERPreview.transform.Search("Arther Moustache").gameObject;
		GameObject lSolar1 = lARTHERPreview.transform.Search("ARTHER_Solar1").gameObject;
		GameObject lSolar2 = lARTHERPreview.transform.Search("ARTHER_Solar2").gameObject;
		GameObject lBattery = lARTHERPreview.transform.Search("ARTHER_Battery_Object").gameObject;


		// The battery and both solar parts are always shown in the preview. Whether the pet has
		// them equipped only decides which material they get.
		lBattery.SetActive(true);
		lSolar1.SetActive(true);
		lSolar2.SetActive(true);
        // Parts the pet has not equipped get HoloMat. Equipped parts copy the material from the
        // matching object on the live ARTHERPetSurvival instance. The two checks cover each other,
        // so every part receives one of the two materials.
        if (!ARTHERPetSurvival.instance.mbMonocleEquipped)
        {
            lMonocle.GetComponent<Renderer>().material = HoloMat;
        }
        if (!ARTHERPetSurvival.instance.mbHatEquipped)
        {
            lHat.GetComponent<Renderer>().material = HoloMat;
        }
        if (!ARTHERPetSurvival.instance.mbMoustacheEquipped)
        {
            lMoustache.GetComponent<Renderer>().material = HoloMat;
        }
        if (!ARTHERPetSurvival.instance.mbSolarModuleEquipped)
        {
            lSolar1.GetComponent<Renderer>().material = HoloMat;
        }
        if (!ARTHERPetSurvival.instance.mbSolarModuleEquipped)
        {
            lSolar2.GetComponent<Renderer>().material = HoloMat;
        }
        if (!ARTHERPetSurvival.instance.mbBatteryEquipped)
        {
            lBattery.GetComponent<Renderer>().material = HoloMat;
        }





        if (ARTHERPetSurvival.instance.mbMonocleEquipped)
        {
            lMonocle.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("Arther Monocle").gameObject.GetComponent<Renderer>().material;
        }
        if (ARTHERPetSurvival.instance.mbHatEquipped)
        {
            lHat.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("Arther Hat").gameObject.GetComponent<Renderer>().material;
        }
        if (ARTHERPetSurvival.instance.mbMoustacheEquipped)
        {
            lMoustache.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("Arther Moustache").gameObject.GetComponent<Renderer>().material;
        }
        if (ARTHERPetSurvival.instance.mbSolarModuleEquipped)
        {
            // Both preview solar panels take their material from the single ARTHER_Solar object on
            // the live pet.
            lSolar1.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("ARTHER_Solar").gameObject.GetComponent<Renderer>().material;
        }
        if (ARTHERPetSurvival.instance.mbSolarModuleEquipped)
        {
            lSolar2.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("ARTHER_Solar").gameObject.GetComponent<Renderer>().material;
        }
        if (ARTHERPetSurvival.instance.mbBatteryEquipped)
        {
            lBattery.GetComponent<Renderer>().material = ARTHERPetSurvival.instance.gameObject.transform.Search("ARTHER_Battery_Object").gameObject.GetComponent<Renderer>().material;
        }

        // The special pickaxe is given HoloMat whenever the DLCOwnership flag tested here is
        // false.
        if (!DLCOwnership.mbHasPatreon)
        {
            GameObject lPick = lPreview.transform.Search("Special Pickaxe").gameObject;
            lPick.GetComponent<Renderer>().material = HoloMat;
        }


        // Frees assets that are no longer referenced, such as skin materials loaded by
        // SetPlayerSkin for skins that were previewed earlier.
        Resources.UnloadUnusedAssets();
	}

	void OnEnable()
	{
		// Setting the current values to -1 guarantees they differ from the loaded requests, so the
		// first Update redraws the skin and the head.
		mnCurrentSkin = -1;
		mnCurrentGender = -1;
		mnNextSkin = WorldScript.mLocalPlayer.mnNextSkin;
		mnNextGender = WorldScript.mLocalPlayer.mnNextGender;

		// A saved head choice of -1 defaults to 1 and is written back to the player as well, so
		// the player and the panel agree.
		if (mnNextGender == -1)
		{
			WorldScript.mLocalPlayer.mnNextGender = 1;
			mnNextGender = WorldScript.mLocalPlayer.mnNextGender;
		}

		mbConfigured = false;
		// Open-but-requested-closed describes the starting state. Update closes the helmet after
		// Configure and records the state as closed.
		mbHelmetOpen = true;
		mbHelmetOpenNext = false;
	}

	public static void SetPlayerSkin(string lSkinName, GameObject lObj)
	{

        // The material is loaded from Resources at PlayerSkins/<name>. If nothing loads, the model
        // is left unchanged.
        Material lMat = Resources.Load("PlayerSkins/" + lSkinName) as Material;
		if (lMat != null)
		{
			Material[] lMaterials = lObj.transform.Search("space_01_LOD0").GetComponent<Renderer>().materials;
			lMaterials[0] = lMat;
			lObj.transform.Search("space_01_LOD0").GetComponent<Renderer>().materials = lMaterials;
			// The lower-detail meshes have a single material, so the skin replaces it whole. LOD0
			// keeps its head material in slot 1.
			lObj.transform.Search("space_01_LOD1").GetComponent<Renderer>().material = lMat;
			lObj.transform.Search("space_01_LOD2").GetComponent<Renderer>().material = lMat;
		}
	}

	public static void SetSkin(int lnSkin)
	{
		mnNextSkin = lnSkin;
	}

	public static void ToggleGender()
	{
		// Cycles the head choice 0 → 1 → 2 → 0. For example, 2 becomes 3, which is reset to 0.
		mnNextGender++;
		if (mnNextGender >= 3)
		{
			mnNextGender = 0;
		}

		// Changing the head also requests an open helmet, so Update plays the open animation if
		// the helmet is closed.
		mbHelmetOpenNext = true;
	}

	public static void ToggleHelmet()
	{
		mbHelmetOpenNext = !mbHelmetOpenNext;
	}

	public static void AcceptButton()
	{
		// The permission check uses the requested skin, but the values committed below are the
		// ones currently shown.
		string lsPermissionError = NetworkPlayerSkin.CheckSkinPermissions(mnNextSkin);

		if (lsPermissionError == string.Empty)
		{
			WorldScript.mLocalPlayer.SetSkin(mnCurrentSkin);	
			// The chosen head is stored on the player's mnNextGender field, which OnEnable reads
			// the next time the panel opens.
			WorldScript.mLocalPlayer.mnNextGender = mnCurrentGender;
			UIManager.instance.ToggleSkinPanel();
		}
		else
		{
			// When the check fails the panel stays open and nothing is written to the player.
			Debug.LogError("Player tried to select skin " + mnNextSkin + " but didn't have permission!");
		}
	}

	public static void CancelButton()
	{
		// Nothing is written to the player. The next OnEnable reloads the saved choice, so preview
		// changes made before cancelling are discarded.
		UIManager.instance.ToggleSkinPanel();
	}
}
