/*
 * Drives a three-tab research screen (scans, recipes and projects) for the research station the
 * local player has selected, and carries out the research actions on both ends of the network.
 * Awake finds the child widgets, hides the slot templates and the panel, and registers a handbook
 * handler. Show opens the scans tab through UpdateContent. That method rebuilds the scroll rows
 * through one of the Update*Entries methods, which reuse, spawn or destroy ResearchPanelEntry rows
 * in mCurrentEntries, and then selects row 0. The Select*Slot methods cache requiredPower,
 * requiredPoints and requiresLaboratory, and Update reads them every frame to switch the process
 * button on or off. A process click runs a static Research*Action method; on a client that method
 * also sends an interface command, which HandleNetworkCommand receives and passes through the same
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ResearchPanelScript : MonoBehaviour 
{

	/// <summary>
	/// Vertical spacing between rows in local units. Row n is moved down by 75 * n, so row 3 sits
	/// 225 below row 0.
	/// </summary>
	public const int SLOT_OFFSET = 75;
	/// <summary>
	/// Power spent per point of a material's research value when processing a scan. A value of 4
	/// costs 35 * 4 = 140 power.
	/// </summary>
	public const float ScanPowerCost = 35;
	/// <summary>
	/// Power spent per research point of a recipe. A recipe costing 6 points needs 6 * 25 = 150
	/// power.
	/// </summary>
	public const float RecipePowerCost = 25;
	/// <summary>
	/// Base power for a project. GetResearchPowerCost adds 50 per research point and caps the total
	/// at 1500.
	/// </summary>
	public const float ProjectPowerCost = 300;
	#region interface commands
	/// <summary>
	/// Name prefix of each spawned row background. ButtonClicked parses the text after this prefix
	/// back into a row index, so Spawn must keep naming rows as prefix plus index.
	/// </summary>
	public const string EntryStart = "Research_Slot_Background";
	/// <summary>
	/// These strings name the interface and its commands. The Research*Action methods send them,
	/// and the switch in HandleNetworkCommand matches them, so both ends must use the same values.
	/// </summary>
	public const string InterfaceName = "ResearchPanel";
	public const string InterfaceProcessScan = "ProcessScan";
	public const string InterfaceRecipe = "Recipe";
	public const string InterfaceProject = "Project";
	#endregion
	#region private data
	private GameObject Research_Background_Panel;
	private GameObject Research_Graphics_Panel;
	private GameObject Research_Label_Panel;
	private UILabel Exit_Button_Label;
	private UILabel Point_Value_Label;
	private UILabel Process_Button_Label;
	private UILabel Scan_Tab_Label;
	private UILabel Recipe_Tab_Label;
	private UILabel Project_Tab_Label;
	private UILabel Topic_Information_Label;
	private UILabel Topic_Name_Label;
	private UILabel Value_Label;
	private UILabel Cost_Label;
	private UILabel Cost_Value;
	private UILabel Laboratory_Required_Label;
	private UISprite Process_Button_On;
	private UISprite Power_Bar_Overlay;
	private UILabel Power_Bar_Overlay_Label;
	private UISprite Preview_Icon;
	private UISprite Scan_Tab_Full;
	private UISprite Recipe_Tab_Full;
	private UISprite Project_Tab_Full;
	private UISprite Scan_Tab_Partial;
	private UISprite Recipe_Tab_Partial;
	private UISprite Project_Tab_Partial;
	
	/// <summary>
	/// Parent of every spawned row. UpdateContent calls ResetPosition on it after each rebuild.
	/// </summary>
	[HideInInspector]public UIDraggablePanel Research_Scroll_View;
	/// <summary>
	/// The four template widgets are found and deactivated in Awake. Spawn clones each one for
	/// every row.
	/// </summary>
	[HideInInspector]public UISprite Research_Slot_Background_Source;
	[HideInInspector]public UILabel Slot_Description_Label_Source;
	[HideInInspector]public UILabel Slot_Value_Label_Source;
	[HideInInspector]public UISprite Scan_Slot_Icon_Source;
	/// <summary>
	/// Which tab is shown. It decides which list selectedEntry and the rows refer to.
	/// </summary>
	private enum ViewMode {
		Scans,
		Recipes,
		Projects
	}
	private ViewMode mode;
	private static Dictionary<string, int> db;
	/// <summary>
	/// Label colour for the active tab. The normal colour below is exactly half of each channel,
	/// giving a darker shade of the same green.
	/// </summary>
	private Color mTabHighlightColor = new Color(79f / 256f, 238f / 256f, 159f / 256f); // green
	private Color mTabNormalColor = new Color(39.5f / 256f, 119f / 256f, 79.5f / 256f);
	
	// One instance of this is put in scroll panel for each research topic fdiscovered
	public class ResearchPanelEntry
	{
		/// <summary>
		/// One row is made of these four cloned widgets. They are created together in Spawn and
		/// destroyed together in Destroy.
		/// </summary>
		public UISprite Research_Slot_Background;
		public UILabel Slot_Description_Label;
		public UILabel Slot_Value_Label;
		public UISprite Scan_Slot_Icon;
		
		/// <summary>
		/// Clones each template, activates it, parents it under the scroll view and places it. Each
		/// widget's y is its template's y minus 75 * index minus the background template's y. For
		/// example, with the background template at y = -100 and the icon template at y = -90, row
		/// 2 puts the background at -100 - 150 + 100 = -150 and the icon at -140. The icon keeps
		/// its 10-unit offset from its background, and row 0 starts at 0.
		/// </summary>
		public void Spawn(ResearchPanelScript script, int index) {
			Vector3 position = script.Research_Slot_Background_Source.cachedTransform.localPosition;
			float super_offset = position.y;
			Vector3 scale = script.Research_Slot_Background_Source.cachedTransform.localScale;
			
			position.y -= SLOT_OFFSET * index;
			position.y -= super_offset;
			// Instantiate takes a world-space position here. The localPosition assigned after
			// reparenting is what finally places the clone.
			GameObject entry = (GameObject)GameObject.Instantiate(script.Research_Slot_Background_Source.gameObject, position, Quaternion.identity);

			Research_Slot_Background = entry.GetComponent<UISprite>();
			Research_Slot_Background.cachedGameObject.SetActive(true);
			// The index in the name is the only link from a click back to a row. The icon and
			// labels get no indexed name, so only the background's name is parsed as a slot.
			Research_Slot_Background.cachedGameObject.name = EntryStart  + index; 
			Research_Slot_Background.cachedTransform.parent = script.Research_Scroll_View.transform;
			// Assigning transform.parent keeps the world scale, which changes the local scale, so
			// the template's local scale is put back afterwards.
			Research_Slot_Background.cachedTransform.localScale = scale;
			Research_Slot_Background.cachedTransform.localPosition = position;

			position = script.Scan_Slot_Icon_Source.cachedTransform.localPosition;
			scale = script.Scan_Slot_Icon_Source.cachedTransform.localScale;
			position.y -= SLOT_OFFSET * index;
			position.y -= super_offset;
			GameObject icon = (GameObject)GameObject.Instantiate(script.Scan_Slot_Icon_Source.gameObject, position, Quaternion.identity);
			Scan_Slot_Icon = icon.GetComponent<UISprite>();
			Scan_Slot_Icon.cachedGameObject.SetActive(true);
			Scan_Slot_Icon.cachedTransform.parent = script.Research_Scroll_View.transform;
			Scan_Slot_Icon.cachedTransform.localScale = scale;
			Scan_Slot_Icon.cachedTransform.localPosition = position;
			
			position = script.Slot_Description_Label_Source.cachedTransform.localPosition;
			scale = script.Slot_Description_Label_Source.cachedTransform.localScale;
			position.y -= SLOT_OFFSET * index;
			position.y -= super_offset;
			GameObject label = (GameObject)GameObject.Instantiate(script.Slot_Description_Label_Source.gameObject, position, Quaternion.identity);
			Slot_Description_Label = label.GetComponent<UILabel>();
			Slot_Description_Label.cachedGameObject.SetActive(true);
			Slot_Description_Label.cachedTransform.parent = script.Research_Scroll_View.transform;
			Slot_Description_Label.cachedTransform.localScale = scale;
			Slot_Description_Label.cachedTransform.localPosition = position;

			position = script.Slot_Value_Label_Source.cachedTransform.localPosition;
			scale = script.Slot_Value_Label_Source.cachedTransform.localScale;
			position.y -= SLOT_OFFSET * index;
			position.y -= super_offset;
			GameObject label2 = (GameObject)GameObject.Instantiate(script.Slot_Value_Label_Source.gameObject, position, Quaternion.identity);
			Slot_Value_Label = label2.GetComponent<UILabel>();
			Slot_Value_Label.cachedGameObject.SetActive(true);
			Slot_Value_Label.cachedTransform.parent = script.Research_Scroll_View.transform;
			Slot_Value_Label.cachedTransform.localScale = scale;
			Slot_Value_Label.cachedTransform.localPosition = position;
		}
		
		/// <summary>
		/// Destroys all four widgets of the row. Unity's Destroy takes effect at the end of the
		/// frame. Callers remove the entry from mCurrentEntries straight after this call.
		/// </summary>
		public void Destroy() {
			GameObject.Destroy(Research_Slot_Background.cachedGameObject);
			GameObject.Destroy(Slot_Description_Label.cachedGameObject);
			GameObject.Destroy(Slot_Value_Label.cachedGameObject);
			GameObject.Destroy(Scan_Slot_Icon.cachedGameObject);
		}
	}
	#endregion

	/// <summary>
	/// Live rows shared by all three tabs. Row i shows item i of the current tab's list, counting
	/// only the scans that are displayed. Each Update*Entries rewrites the rows in place and trims
	/// any surplus.
	/// </summary>
	private List<ResearchPanelEntry> mCurrentEntries = new List<ResearchPanelEntry>();

	/// <summary>
	/// hasContent is set by Update*Entries. selectedEntry is -1 when nothing is selected.
	/// </summary>
	private bool hasContent = false;
	private int selectedEntry = -1;
	/// <summary>
	/// Costs of the selected row, set by the Select*Slot methods and read every frame by Update.
	/// Selecting a scan sets only requiredPower and leaves the other two as they were.
	/// </summary>
	private float requiredPower = 0f;
	private int requiredPoints = 0;
	private bool requiresLaboratory = false;
	
	/// <summary>
	/// Every lookup below depends on the child object names matching exactly.
	/// </summary>
	private void Awake() {
		Research_Background_Panel = base.transform.Search("Research_Background_Panel").gameObject;
		Research_Graphics_Panel = base.transform.Search("Research_Graphics_Panel").gameObject;
		Research_Label_Panel = base.transform.Search("Research_Label_Panel").gameObject;
		
		if (Research_Background_Panel == null) {
			Debug.LogError("Error, missing Research_Background_Panel");
		}
		if (Research_Graphics_Panel == null) {
			Debug.LogError("Error, missing Research_Graphics_Panel");
		}
		if (Research_Label_Panel == null) {
			Debug.LogError("Error, missing Research_Label_Panel");
		}
		
		Scan_Tab_Full = Research_Graphics_Panel.FindChild("Scan_Tab_Full").GetComponent<UISprite>();
		Recipe_Tab_Full = Research_Graphics_Panel.FindChild("Recipe_Tab_Full").GetComponent<UISprite>();
		Project_Tab_Full = Research_Graphics_Panel.FindChild("Project_Tab_Full").GetComponent<UISprite>();
		Scan_Tab_Partial = Research_Graphics_Panel.FindChild("Scan_Tab_Partial").GetComponent<UISprite>();
		Recipe_Tab_Partial = Research_Graphics_Panel.FindChild("Recipe_Tab_Partial").GetComponent<UISprite>();
		Project_Tab_Partial = Research_Graphics_Panel.FindChild("Project_Tab_Partial").GetComponent<UISprite>();

		Scan_Tab_Label = Research_Label_Panel.FindChild("Scan_Tab_Label").GetComponent<UILabel>();
		Recipe_Tab_Label = Research_Label_Panel.FindChild("Recipe_Tab_Label").GetComponent<UILabel>();
		Project_Tab_Label = Research_Label_Panel.FindChild("Project_Tab_Label").GetComponent<UILabel>();
		Preview_Icon = Research_Graphics_Panel.FindChild("Preview_Icon").GetComponent<UISprite>();
		Topic_Information_Label = Research_Label_Panel.FindChild("Topic_Information_Label").GetComponent<UILabel>();
		Topic_Name_Label = Research_Label_Panel.FindChild("Topic_Name_Label").GetComponent<UILabel>();
		Value_Label = Research_Label_Panel.FindChild("Value_Label").GetComponent<UILabel>();
		Cost_Label = Research_Label_Panel.FindChild("Cost_Label").GetComponent<UILabel>();
		Cost_Value = Research_Label_Panel.FindChild("Cost_Value").GetComponent<UILabel>();
		Laboratory_Required_Label = Research_Label_Panel.FindChild("Laboratory_Required_Label").GetComponent<UILabel>();
		// Stays hidden until a project with item requirements is selected.
		Laboratory_Required_Label.cachedGameObject.SetActive(false);
		
		Power_Bar_Overlay = Research_Graphics_Panel.FindChild("Power_Bar_Overlay").GetComponent<UISprite>();
		Power_Bar_Overlay_Label = Research_Graphics_Panel.FindChild("Power_Bar_Overlay_Label").GetComponent<UILabel>();
		Process_Button_On = Research_Graphics_Panel.FindChild("Process_Button_On").GetComponent<UISprite>();
		Process_Button_Label = Research_Label_Panel.FindChild("Process_Button_Label").GetComponent<UILabel>();
		// A centred pivot keeps the button text centred as it changes between PROCESS, RESEARCH
		// and NO SCANS.
		Process_Button_Label.pivot = UIWidget.Pivot.Center;

		Point_Value_Label = Research_Label_Panel.FindChild("Point_Value_Label").GetComponent<UILabel>();
		
		Research_Scroll_View = Research_Graphics_Panel.FindChild("Research_Scroll_View").GetComponent<UIDraggablePanel>();
		
		Research_Slot_Background_Source = Research_Graphics_Panel.FindChild("Research_Slot_Background_Source").GetComponent<UISprite>();
		Slot_Description_Label_Source = Research_Graphics_Panel.FindChild("Slot_Description_Label_Source").GetComponent<UILabel>();
		Slot_Value_Label_Source = Research_Graphics_Panel.FindChild("Slot_Value_Label_Source").GetComponent<UILabel>();
		Scan_Slot_Icon_Source = Research_Graphics_Panel.FindChild("Scan_Slot_Icon_Source").GetComponent<UISprite>();
		
		// The templates stay inactive so they never show. Spawn activates each clone.
		Research_Slot_Background_Source.gameObject.SetActive(false);
		Slot_Description_Label_Source.gameObject.SetActive(false);
		Slot_Value_Label_Source.gameObject.SetActive(false);
		Scan_Slot_Icon_Source.gameObject.SetActive(false);

		// The panel starts closed. Hide also removes any "Research" UI rules.
		Hide();

		HandbookManager.RegisterContextHandler(ContextualHelpHandler);
	}

	/// <summary>
	/// Gives the handbook its context entries. The list is empty when this component's GameObject
	/// is inactive. Otherwise it holds the machine entry plus one entry for the current tab, and
	/// the recipe and project entries are added only when a row is selected.
	/// </summary>
	private List<HandbookContextEntry> ContextualHelpHandler() {
		var ret = new List<HandbookContextEntry>();
	   	if (gameObject.activeSelf)
		{
			ret.Add(HandbookContextEntry.Material(750, 514, 0, "Selected Machine"));
			if (mode == ViewMode.Scans)
			{
				ret.Add(HandbookContextEntry.Guide(850, "unknown materials"));
			}
			
			if (mode == ViewMode.Recipes)
			{
				var eligibleRecipes = WorldScript.mLocalPlayer.mResearch.GetEligibleRecipes();
				// This bounds check covers selectedEntry = -1 and a list that has shrunk since the
				// row was selected.
				if (selectedEntry >= 0 && selectedEntry < eligibleRecipes.Count)
				{
					var selectedRecipe = eligibleRecipes[selectedEntry];
					// When CraftableItemType is negative, the entry is built from the recipe's
					// cube type and value instead.
					if (selectedRecipe.CraftableItemType >= 0)
					{
						ret.Add(HandbookContextEntry.Material(850, 
						                                      selectedRecipe.CraftableItemType,
						                                      "Selected Recipe"));
					}
					else
					{
						ret.Add(HandbookContextEntry.Material(
							850, 
							selectedRecipe.CraftableCubeType, 
							selectedRecipe.CraftableCubeValue,
							"Selected Recipe"));
					}
				}
			}
			
			if (mode == ViewMode.Projects)
			{
				var eligibleProjects = 	WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();

				if (selectedEntry >= 0 && selectedEntry < eligibleProjects.Count)
				{
					var designEntry = eligibleProjects[selectedEntry];
					ret.Add(HandbookContextEntry.EligibleProject(
						850, designEntry.Key));
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// When set, the next Update rebuilds the current tab. It is honoured only while mbActive is
	/// true and a ResearchStation is selected.
	/// </summary>
	public bool mbDirty = false;
	
	/// <summary>
	/// Update does nothing while this is false. Show, Hide, HideOnHelp and Reshow set it.
	/// </summary>
	public bool mbActive = false;
	
	private void Update () {
		if (!mbActive) {
			return;
		}
		
		// Counts active frames since Show reset it to 0.
		++mnUpdates;
		
		// Everything below needs the player's selected entity to be a ResearchStation; otherwise
		// the frame ends here.
		ResearchStation attachedstation = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ResearchStation;
		if (attachedstation == null) {
			return;
		}

		if (mbDirty)
		{
			UpdateContent(mode);
			mbDirty = false;
		}
		
		// slightly hacky accelleration performed here
		float newFillAmount = attachedstation.mrCurrentPower/attachedstation.mrMaxPower;
		// Eases the bar toward the real power ratio by the gap times deltaTime each frame, twice
		// as fast when falling. From 0.2 toward 0.6 at deltaTime 0.02 the bar moves +0.008; from
		// 0.6 toward 0.2 it moves -0.016.
		float difference = newFillAmount - Power_Bar_Overlay.fillAmount;
		if (difference < 0)
			difference *= 2;
		Power_Bar_Overlay.fillAmount += difference * Time.deltaTime;
		// mnUpdates keeps growing after 10, so this snap happens once per Show.
		if (mnUpdates == 10) {
			// very hacky crappy code. But it wants a few updates to give the right power cost - 0 to 10 appears to correct it
			Power_Bar_Overlay.fillAmount = attachedstation.mrCurrentPower/attachedstation.mrMaxPower;
		}
		
		// Built from the animated fill rather than mrCurrentPower, so the text moves with the bar.
		// A fill of 0.5 with a maximum of 1000 shows "500/1000".
		Power_Bar_Overlay_Label.text = (Power_Bar_Overlay.fillAmount * attachedstation.mrMaxPower).ToString("F0") + "/" + attachedstation.mrMaxPower.ToString("F0");
		
		string pointsString = WorldScript.mLocalPlayer.mResearch.mnResearchPoints.ToString();
		// Assigns only when the text differs, so the label is not rewritten every frame.
		if (!Point_Value_Label.text.Equals(pointsString))
			Point_Value_Label.text = pointsString;
		// The button state is recomputed every frame from the costs cached at selection, because
		// station power and points change while the panel is open.
		if (hasContent && selectedEntry != -1) {
			if (mode == ViewMode.Scans) {
				if (attachedstation.mrCurrentPower >= requiredPower) {
					Process_Button_On.gameObject.SetActive(true);
				} else {
					Process_Button_On.gameObject.SetActive(false);
				}
			}
			if (mode == ViewMode.Recipes) {
				if (attachedstation.mrCurrentPower >= requiredPower && WorldScript.mLocalPlayer.mResearch.mnResearchPoints >= requiredPoints) {
					Process_Button_On.gameObject.SetActive(true);
				} else {
					Process_Button_On.gameObject.SetActive(false);
				}
			}
			if (mode == ViewMode.Projects) {
				// Projects also need requiresLaboratory to be false, so a project with item
				// requirements never enables the button here.
				if (attachedstation.mrCurrentPower >= requiredPower && WorldScript.mLocalPlayer.mResearch.mnResearchPoints >= requiredPoints && !requiresLaboratory) {
					Process_Button_On.gameObject.SetActive(true);
				} else {
					Process_Button_On.gameObject.SetActive(false);
				}
			}
		}
	}
	
	/// <summary>
	/// Processes a scan with a power cost of 35 times the material's research value. The same
	/// method runs for a local click and for a received command in HandleNetworkCommand. With too
	/// little power it changes nothing and returns false.
	/// </summary>
	private static bool ResearchScanAction(Player player, ResearchStation station,  CubeType cube) {
		float researchValue = ResearchPanelScript.ScanPowerCost * GetResearchValue(cube);
		// process scan
		if (researchValue <= station.mrCurrentPower) {
			if (player == WorldScript.mLocalPlayer) {
				// server cannot research without attempting an RPC. So we don't try it
				player.mResearch.Research(cube);
			}
			// Power is taken on whichever side runs this. The client deducts first, and the
			// receiving side checks and deducts again when the command arrives.
			station.mrCurrentPower -= researchValue;
			station.MarkDirtyDelayed();
			// A client announces the result in chat and forwards the serialised cube. Only the
			// server side can complete the survival tutorial step, because of the else-if.
			if (!WorldScript.mbIsServer) {
				GameManager.DoEasyChat("I just processsed the " + cube + " scan!");
				NetworkManager.instance.SendInterfaceCommand(ResearchPanelScript.InterfaceName, ResearchPanelScript.InterfaceProcessScan, cube.Serialise(), null, station, 0f);
			} else if (WorldScript.meGameMode == eGameMode.eSurvival && 
					   SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ResearchSomething) 
			{
				SurvivalPlayerScript.TutorialSectionComplete();
			}
			Debug.Log(player.mUserName + " processed scan: " + cube + ". Now has " + player.mResearch.mnResearchPoints + " research points");
			// This is always the local player's inventory, whichever player was passed in.
			WorldScript.mLocalPlayer.mInventory.MarkEverythingDirty ();
			return true;
		} else {
			Debug.Log(player.mUserName + " failed to process scan: " + cube + ", not enough power");
			return false;
		}
	}

	/// <summary>
	/// Researches a recipe found by key. It needs eligibility, power of at least 25 * ResearchCost,
	/// and at least ResearchCost points. A cost of 8 needs 200 power and 8 points. It returns false
	/// on an unknown key or any failed check.
	/// </summary>
	private static bool ResearchRecipeAction(Player player, ResearchStation station, string recipeKey) {
		CraftData currentrecipe = CraftData.SearchForCraftData(recipeKey, CraftData.maCraftData);
		if (currentrecipe == null) {
			Debug.Log(player.mUserName + " requested unknown recipe: " + recipeKey);
			return false;
		}
		float researchValue = ResearchPanelScript.RecipePowerCost * currentrecipe.ResearchCost;
		// research recipe
		if (player.mResearch.IsEligibleForResearch(currentrecipe)) {
			if (researchValue <= station.mrCurrentPower && currentrecipe.ResearchCost <= player.mResearch.mnResearchPoints) {
				if (player == WorldScript.mLocalPlayer) {
					// server cannot research without attempting an RPC. So we don't try it
					player.mResearch.Research(currentrecipe);
				}
				station.mrCurrentPower -= researchValue;
				station.MarkDirtyDelayed();
				Debug.Log(player.mUserName + " researched recipe: " + currentrecipe.CraftedName);
				if (!WorldScript.mbIsServer) {
					GameManager.DoEasyChat("I just researched the " + currentrecipe.CraftedName + " recipe!");
					NetworkManager.instance.SendInterfaceCommand(ResearchPanelScript.InterfaceName, ResearchPanelScript.InterfaceRecipe, recipeKey, null, station, 0f);
				}
				return true;
			} else {
				// When both power and points are short, only the power shortfall is logged.
				if (researchValue > station.mrCurrentPower) {
					Debug.Log(player.mUserName + " could not research: " + currentrecipe.CraftedName + ", not enough power ");
				} else {
					Debug.Log(player.mUserName + " could not research: " + currentrecipe.CraftedName 
						+ ", not enough research points. Has " + player.mResearch.mnResearchPoints + 
						" out of " + currentrecipe.ResearchCost + " required");
				}				
				return false;
			}
		} else {
			Debug.Log(player.mUserName + " not eligible to research recipe: " + currentrecipe.CraftedName);
			return false;
		}
	}

	/// <summary>
	/// Returns 300 + 50 * points, capped at 1500. A cost of 10 gives 800, a cost of 30 would give
	/// 1800 and is capped, and the cap is first reached at a cost of 24.
	/// </summary>
	private static float GetResearchPowerCost(ResearchDataEntry entry) {
		float researchValue = ResearchPanelScript.ProjectPowerCost + entry.ResearchCost * 50;
		if (researchValue > 1500)
			researchValue = 1500;

		return researchValue;
	}

	/// <summary>
	/// Follows the same flow as ResearchRecipeAction, but uses GetResearchPowerCost for the power
	/// and logs nothing on failure.
	/// </summary>
	private static bool ResearchProjectAction(Player player, ResearchStation station, string projectKey) {
		var currentProject = ResearchDataEntry.GetResearchDataEntry(projectKey);
		if (currentProject == null) {
			Debug.Log(player.mUserName + " requested unknown project: " + projectKey);
			return false;
		}
		int researchCost = currentProject.ResearchCost;
		float powerCost = GetResearchPowerCost(currentProject);
		// research project
		if (player.mResearch.IsEligibleForResearch(currentProject)) {
			if (powerCost <= station.mrCurrentPower && researchCost <= player.mResearch.mnResearchPoints) {
				if (player == WorldScript.mLocalPlayer) {
					// server cannot research without attempting an RPC. So we don't try it
					player.mResearch.Research(currentProject);
				}
				station.mrCurrentPower -= powerCost;
				station.MarkDirtyDelayed();
				Debug.Log(player.mUserName + " researched project: " + currentProject.Name);
				if (!WorldScript.mbIsServer) {
					GameManager.DoEasyChat("I just researched the " + currentProject.Name + " project!");
					NetworkManager.instance.SendInterfaceCommand(ResearchPanelScript.InterfaceName, ResearchPanelScript.InterfaceProject, projectKey, null, station, 0f);
				}
				return true;
			} else {
				return false;
			}
		} else {
			return false;
		}
	}
	
	/// <summary>
	/// Receives the name of the clicked widget. The process, tab and slot checks are separate ifs
	/// tested in order.
	/// </summary>
	private void ButtonClicked(string name) {
		
		Debug.Log("Research Panel clicked button: " + name);
		var station = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as ResearchStation;

		if (name.Equals("Exit_Button_On", StringComparison.CurrentCultureIgnoreCase)) {
		}
		// The process button needs a non-empty tab and a selected row.
		if (name.Equals("Process_Button_On", StringComparison.CurrentCultureIgnoreCase)) {
			if (!hasContent || selectedEntry == -1) {
				return;
			}
			if (mode == ViewMode.Scans) {
				CubeType cube = WorldScript.mLocalPlayer.mResearch.GetScanByIndex(selectedEntry);
				if (cube.type == 0) {
					Debug.LogError("Error, attempted to Research Scan Action with cubetype of 0");
				}
				Debug.Log("processing scan: " + cube);
				if (ResearchScanAction(WorldScript.mLocalPlayer, station, cube)) {
					// Redraws the detail pane for the scan that was just processed.
					UpdateTopicInfo(cube);
					
					// The selection is cleared before the rows are rebuilt, so Update cannot
					// enable the button against a stale index.
					selectedEntry = -1;
					UpdateScanEntries();

					// Reset all slot highlights
					ClearHighlights();
					UpdateTabLabels();
					AudioHUDManager.instance.OrePickup();
					Cost_Value.gameObject.SetActive(false);
					Process_Button_On.gameObject.SetActive(false);
				}
			} else if (mode == ViewMode.Recipes) {
				var eligibleRecipes = WorldScript.mLocalPlayer.mResearch.GetEligibleRecipes();
				// This indexes a freshly fetched list with the index chosen earlier from the list
				// as it was then.
				CraftData currentrecipe = eligibleRecipes[selectedEntry];
				if (ResearchRecipeAction(WorldScript.mLocalPlayer, station, currentrecipe.Key)) {
					// Reset all slot highlights
					selectedEntry = -1;
					UpdateRecipeEntries();
					ClearHighlights();
					UpdateTabLabels();
					AudioHUDManager.instance.OrePickup();
					Cost_Value.gameObject.SetActive(false);
					Process_Button_On.gameObject.SetActive(false);
				}
			} else if (mode == ViewMode.Projects) {
				var eligibleProjects = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
				var designEntry = eligibleProjects[selectedEntry];
				if (ResearchProjectAction(WorldScript.mLocalPlayer, station, designEntry.Key)) {
					// After success the project's PostDescription replaces the detail text.
					Topic_Information_Label.text = designEntry.PostDescription;
					// Reset all slot highlights
					selectedEntry = -1;
					UpdateProjectEntries();
					ClearHighlights();
					UpdateTabLabels();
					AudioHUDManager.instance.OrePickup();
					Cost_Value.gameObject.SetActive(false);
					Process_Button_On.gameObject.SetActive(false);
				}
			}
		}
		// A tab rebuilds only when it differs from the current mode, so clicking the active tab
		// does nothing.
		if (name.Equals("Scan_Tab_Label", StringComparison.CurrentCultureIgnoreCase) &&
		    mode != ViewMode.Scans) {
			UpdateContent(ViewMode.Scans);
		} else if (name.Equals("Recipe_Tab_Label", StringComparison.CurrentCultureIgnoreCase) &&
		    mode != ViewMode.Recipes) {
			UpdateContent(ViewMode.Recipes);
		} else if (name.Equals("Project_Tab_Label", StringComparison.CurrentCultureIgnoreCase) &&
		    mode != ViewMode.Projects) {
			UpdateContent(ViewMode.Projects);
		}
		// Maps a row name back to its index. "Research_Slot_Background3" leaves "3", which selects
		// row 3 of the current tab.
		if (name.StartsWith(EntryStart)) {
			string numstring = name.Substring(EntryStart.Length, name.Length - EntryStart.Length);
			int entry = Int32.Parse(numstring);
			Debug.Log("Research Panel clicked on entry: " + entry);
			selectedEntry = entry;

			if (mode == ViewMode.Scans) {
				SelectScanSlot(entry);
			} else if (mode == ViewMode.Recipes) {
				SelectRecipeSlot(entry);
			} else if (mode == ViewMode.Projects) {
				SelectProjectSlot(entry);
			}
		}
	}
	
	/// <summary>
	/// Adds input rules under the key "Research" that Hide later removes, opens the panel on the
	/// scans tab, and restarts the frame counter that Update uses for its tenth-frame snap.
	/// </summary>
	public void Show(ResearchStation station) {
		UIManager.AddUIRules("Research", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);

		Research_Background_Panel.SetActive(true);
		mbActive = true;
		Research_Graphics_Panel.SetActive(true);
		Research_Label_Panel.SetActive(true);
		UpdateContent(ViewMode.Scans);
		mnUpdates = 0;
		mbActive = true;
	}
	private int mnUpdates = 0;
	
	public void Hide() {
		UIManager.RemoveUIRules("Research");

		Research_Background_Panel.SetActive(false);
		mbActive = false;
		Research_Graphics_Panel.SetActive(false);
		Research_Label_Panel.SetActive(false);
		
		mbActive = false;
	}

	/// <summary>
	/// Hides the panel but keeps the "Research" rules. Reshow restores the panel without
	/// rebuilding, so the tab and selection are kept.
	/// </summary>
	public void HideOnHelp() {
		Research_Background_Panel.SetActive(false);
		mbActive = false;
		Research_Graphics_Panel.SetActive(false);
		Research_Label_Panel.SetActive(false);
		mbActive = false;
	}

	/// <summary>
	/// Unlike Show, this neither resets mnUpdates nor reloads content.
	/// </summary>
	public void Reshow() {
		Research_Background_Panel.SetActive(true);
		mbActive = true;
		Research_Graphics_Panel.SetActive(true);
		Research_Label_Panel.SetActive(true);
		mbActive = true;
	}
	
	/// <summary>
	/// Switches tab. It shows the full tab sprite for the new mode and partial sprites for the
	/// others, refreshes the labels and rows, selects row 0 or blanks the detail pane when the list
	/// is empty, and scrolls back to the top.
	/// </summary>
	private void UpdateContent(ViewMode newMode) {
		// The mode is set first because UpdateTabLabels reads it to choose the highlight colour.
		mode = newMode;
		Point_Value_Label.text = WorldScript.mLocalPlayer.mResearch.mnResearchPoints.ToString();

		Scan_Tab_Full.gameObject.SetActive(newMode == ViewMode.Scans);
		Scan_Tab_Partial.gameObject.SetActive(newMode != ViewMode.Scans);
		Recipe_Tab_Full.gameObject.SetActive(newMode == ViewMode.Recipes);
		Recipe_Tab_Partial.gameObject.SetActive(newMode != ViewMode.Recipes);
		Project_Tab_Full.gameObject.SetActive(newMode == ViewMode.Projects);
		Project_Tab_Partial.gameObject.SetActive(newMode != ViewMode.Projects);

		UpdateTabLabels();
		
		if (mode == ViewMode.Scans) {
			Laboratory_Required_Label.cachedGameObject.SetActive(false);
			Process_Button_Label.text = "PROCESS";
			UpdateScanEntries();
			if (hasContent) {
				// Row 0 is selected automatically so the detail pane and costs are filled straight
				// away.
				selectedEntry = 0;
				SelectScanSlot(0);
			} else {
				Preview_Icon.gameObject.SetActive(false);
				Topic_Information_Label.gameObject.SetActive(false);
				Topic_Name_Label.gameObject.SetActive(false);
				Cost_Label.gameObject.SetActive(false);
				Cost_Value.gameObject.SetActive(false);
				// Only the scans tab changes the button text when empty. The other tabs keep
				// "RESEARCH".
				Process_Button_Label.text = "NO SCANS";
			}
		}
		if (newMode == ViewMode.Recipes) {
			Laboratory_Required_Label.cachedGameObject.SetActive(false);
			Process_Button_Label.text = "RESEARCH";
			UpdateRecipeEntries();
			if (hasContent) {
				selectedEntry = 0;
				SelectRecipeSlot(0);
			} else {
				Preview_Icon.gameObject.SetActive(false);
				Topic_Information_Label.gameObject.SetActive(false);
				Topic_Name_Label.gameObject.SetActive(false);
				Cost_Label.gameObject.SetActive(false);
				Cost_Value.gameObject.SetActive(false);
			}
		}
		if (newMode == ViewMode.Projects) {
			Process_Button_Label.text = "RESEARCH";
			UpdateProjectEntries();
			if (hasContent) {
				selectedEntry = 0;
				SelectProjectSlot(0);
			} else {
				Preview_Icon.gameObject.SetActive(false);
				Topic_Information_Label.gameObject.SetActive(false);
				Topic_Name_Label.gameObject.SetActive(false);
				Laboratory_Required_Label.cachedGameObject.SetActive(false);
				Cost_Label.gameObject.SetActive(false);
				Cost_Value.gameObject.SetActive(false);
			}
		}
		// Returns the list to its top after the rows have been rebuilt.
		Research_Scroll_View.ResetPosition();
	}
	
	/// <summary>
	/// Fills the detail pane for a scan. It uses the entry for the scan's value, falls back to the
	/// type's DefaultValue entry when the value is negative or has no entry, and falls back to the
	/// type entry itself when neither exists. Known scans show their real icon, name and
	/// description. Unknown ones show placeholder text and put the research value in Cost_Value.
	/// </summary>
	private void UpdateTopicInfo(CubeType selectedScan) {
		var cubeTypeEntry = TerrainData.mEntries[(int)selectedScan.type];
		if (cubeTypeEntry == null) {
			Debug.LogError("Can't display scan type: " + selectedScan.type);
			return;
		}
		TerrainDataValueEntry cubeValueEntry = null;
		if (selectedScan.value >= 0) {
			cubeValueEntry = cubeTypeEntry.GetValue((ushort)selectedScan.value);
		}
		if (cubeValueEntry == null) {
			cubeValueEntry = cubeTypeEntry.GetValue(cubeTypeEntry.DefaultValue);
		}
		string scanIcon = "Unknown";
		string description = string.Empty;
		string scanName = "Unknown Material";
		string researchValue = string.Empty;
		
		// Membership is tested with the whole CubeType, type and value together.
		if (WorldScript.mLocalPlayer.mResearch.mKnownBlocks.Contains(selectedScan)) {
			if (cubeValueEntry != null) {
				scanIcon = cubeValueEntry.IconName;
				description = cubeValueEntry.Description;
				scanName = cubeValueEntry.Name;
			} else {
				scanIcon = cubeTypeEntry.IconName;
				description = cubeTypeEntry.Description;
				scanName = cubeTypeEntry.Name;
			}
		} else {
			// requiredPower is the value SelectScanSlot set last. After a process click it is the
			// cost of the scan just processed.
			description = "Unknown material. \nPower required to research : " + requiredPower.ToString();
			description += "\n\nProcess scans to unlock new research projects and manufacturing recipes";
			description += "\n\nFind more unknown materials using the ore scanner's ping facility. Press M to select the ore scanner then Left Mouse Button to send off a material ping.";
			if (cubeValueEntry != null) {
				researchValue = cubeValueEntry.ResearchValue.ToString();
			} else {
				researchValue = cubeTypeEntry.ResearchValue.ToString();
			}
		}
		Color scanColor = Color.white;
		// Colourised types tint the icon with the colour PlayerPainter derives from the scan's
		// value. Other types stay white.
		if (CubeHelper.IsColorised (selectedScan.type)) {
			scanColor = PlayerPainter.FromValue ((ushort)selectedScan.value);
		}
		Preview_Icon.SetNGUIIcon (scanIcon);
		Preview_Icon.color = scanColor;

		// The blank-line separator is added only when there is text, so an empty description does
		// not start with blank lines.
		if (!string.IsNullOrEmpty(description)) {
			description += "\n\n";
		}
		description += "For more information on research, scanning, recipes and projects open the handbook (press H).";

		
		Topic_Information_Label.text = description;
		Topic_Name_Label.text = scanName;
		// This stays empty for known materials.
		Cost_Value.text = researchValue;
	}

	/// <summary>
	/// Shows each tab's count in brackets only when it is non-zero. Five scans of which two are
	/// Invalid give "Scans (3)". Then every tab is reset to the normal colour and the current tab
	/// is highlighted.
	/// </summary>
	private void UpdateTabLabels() {
		int scanCount = 0;
		for (int i = 0; i < WorldScript.mLocalPlayer.mResearch.mBlockScans.Count; i++) {
			CubeType selectedScan = WorldScript.mLocalPlayer.mResearch.mBlockScans[i];
			if (selectedScan == CubeType.Invalid) {
				continue;
			}
			scanCount++;
		}
		if (scanCount > 0) {
			Scan_Tab_Label.text = string.Format("Scans ({0})", scanCount);
            Debug.Log(string.Format("Scans ({0})", scanCount));
		} else {
			Scan_Tab_Label.text = "Scans";
		}

		var eligiblerecipes = WorldScript.mLocalPlayer.mResearch.GetEligibleRecipes();
		if (eligiblerecipes.Count > 0) {
			Recipe_Tab_Label.text = string.Format("Recipes ({0})", eligiblerecipes.Count);
		} else {
			Recipe_Tab_Label.text = "Recipes";
		}
		var eligibleProjects = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
				if(eligibleProjects.Count > 0) {
			Project_Tab_Label.text = string.Format("Projects ({0})", eligibleProjects.Count);
		} else {
			Project_Tab_Label.text = "Projects";
		}

		Scan_Tab_Label.color = mTabNormalColor;
		Project_Tab_Label.color = mTabNormalColor;
		Recipe_Tab_Label.color = mTabNormalColor;

		if (mode == ViewMode.Projects) {
			Project_Tab_Label.color = mTabHighlightColor;
		}
		if (mode == ViewMode.Recipes) {
			Recipe_Tab_Label.color = mTabHighlightColor;
		}
		if (mode == ViewMode.Scans) {
			Scan_Tab_Label.color = mTabHighlightColor;
		}
	}
	
	/// <summary>
	/// index must be a valid position in mCurrentEntries. The selected row turns yellow and the
	/// others black.
	/// </summary>
	private void SetHighlight(bool highlight, int index) {
		ResearchPanelEntry entry = mCurrentEntries[index];
		if (highlight) {
			entry.Slot_Description_Label.color = Color.yellow;
			entry.Slot_Value_Label.color = Color.yellow;
		} else {
			entry.Slot_Description_Label.color = Color.black;
			entry.Slot_Value_Label.color = Color.black;
		}
	}
	
	private void ClearHighlights() {
		for (int i = 0; i < mCurrentEntries.Count; i++) {
			ResearchPanelEntry entry = mCurrentEntries[i];
			entry.Slot_Description_Label.color = Color.black;
			entry.Slot_Value_Label.color = Color.black;
		}
	}
	
	/// <summary>
	/// Builds one row per displayable scan. Invalid scans and types with no terrain entry are
	/// skipped. Each row shows the research value with the "Unknown" icon and the "Unknown
	/// Material" label.
	/// </summary>
	private void UpdateScanEntries() {
		int entryIndex = 0;
		Value_Label.text = "Value";
		for (int i = 0; i < WorldScript.mLocalPlayer.mResearch.mBlockScans.Count; i++) {
			CubeType selectedScan = WorldScript.mLocalPlayer.mResearch.mBlockScans[i];
			if (selectedScan == CubeType.Invalid) {
				continue;
			}

			var cubeTypeEntry = TerrainData.mEntries[(int)selectedScan.type];
			if (cubeTypeEntry == null) {
				Debug.LogError("Can't display scan type: " + selectedScan.type);
				continue;
			}
			ResearchPanelEntry slot;
			if (entryIndex < mCurrentEntries.Count) {
				slot = mCurrentEntries[entryIndex];
			} else {
				slot = new ResearchPanelEntry();
				slot.Spawn(this, entryIndex);
				mCurrentEntries.Add(slot);
			}
			// determine the new labels
			TerrainDataValueEntry cubeValueEntry = null;
			if (selectedScan.value >= 0) {
				cubeValueEntry = cubeTypeEntry.GetValue((ushort)selectedScan.value);
			}
			if (cubeValueEntry == null) {
				cubeValueEntry = cubeTypeEntry.GetValue(cubeTypeEntry.DefaultValue);
			}
			if (cubeValueEntry != null) {
				slot.Slot_Value_Label.text = cubeValueEntry.ResearchValue.ToString();
			} else {
				slot.Slot_Value_Label.text = cubeTypeEntry.ResearchValue.ToString();
			}
			slot.Scan_Slot_Icon.SetNGUIIcon ("Unknown");
			Color scanColor = Color.white;
			if (CubeHelper.IsColorised (selectedScan.type)) {
				scanColor = PlayerPainter.FromValue ((ushort)selectedScan.value);
			}
			slot.Scan_Slot_Icon.color = scanColor;
			slot.Slot_Description_Label.text = "Unknown Material";

			// entryIndex advances only for displayed scans, so the rows stay contiguous.
			entryIndex++;
		}
		
		// With no rows, the selection is cleared and the button hidden, so Update and
		// ButtonClicked see nothing to process.
		if (entryIndex > 0) {
			hasContent = true;
		} else {
			hasContent = false;
			Process_Button_On.gameObject.SetActive(false);
			selectedEntry = -1;
		}
		
		// clean up spare entries
		for (int i = mCurrentEntries.Count-1; i >= entryIndex; i--) {
			ResearchPanelEntry slot = mCurrentEntries[i];
			slot.Destroy();
			mCurrentEntries.RemoveAt(i);
		}
	}
	
	/// <summary>
	/// Shows placeholder text first, then finds the index-th non-Invalid scan. It caches that
	/// scan's power cost and lets UpdateTopicInfo replace the text. Every counted row has its
	/// highlight set on or off.
	/// </summary>
	private void SelectScanSlot(int index) {
		Preview_Icon.gameObject.SetActive(true);
		Topic_Information_Label.gameObject.SetActive(true);
		Topic_Information_Label.text = "In order to know what this material is, you will have to process the scan.";
		Topic_Name_Label.gameObject.SetActive(true);
		Topic_Name_Label.text = "Unprocessed Scan";
		Process_Button_On.gameObject.SetActive(false);
		int foundIndex = 0;
		Cost_Label.gameObject.SetActive(true);
		Cost_Value.gameObject.SetActive(true);
		Cost_Label.text = "Value: ";
		for (int i = 0; i < WorldScript.mLocalPlayer.mResearch.mBlockScans.Count; i++) {
			CubeType selectedScan = WorldScript.mLocalPlayer.mResearch.mBlockScans[i];
			if (selectedScan == CubeType.Invalid) {
				continue;
			}
			if (foundIndex == index) {
				// Set before UpdateTopicInfo, which prints it. A research value of 4 gives 140.
				requiredPower = ScanPowerCost * GetResearchValue(selectedScan);
				UpdateTopicInfo(selectedScan);
				Cost_Value.color = Color.green;
				Debug.Log("Required power is " + requiredPower);
			}
			SetHighlight(foundIndex == index, foundIndex);
			foundIndex++;
		}
	}

	/// <summary>
	/// Looks up a scan's research value in the same order as UpdateTopicInfo. It returns 0 when the
	/// type has no entry, which makes the scan's power cost 0.
	/// </summary>
	private static int GetResearchValue(CubeType scan) {
		var cubeTypeEntry = TerrainData.mEntries[(int)scan.type];
		int researchValue = 0;
		if (cubeTypeEntry == null) {
			Debug.LogError("Can't display scan type: " + scan.type);
			return researchValue;
		}
		TerrainDataValueEntry cubeValueEntry = null;
		if (scan.value >= 0) {
			cubeValueEntry = cubeTypeEntry.GetValue((ushort)scan.value);
		}
		if (cubeValueEntry == null) {
			cubeValueEntry = cubeTypeEntry.GetValue(cubeTypeEntry.DefaultValue);
		}
		if (cubeValueEntry != null) {
			researchValue = cubeValueEntry.ResearchValue;
		} else {
			researchValue = cubeTypeEntry.ResearchValue;
		}
		return researchValue;
	}
	
	/// <summary>
	/// Row i shows eligible recipe i with its icon, tint, name and point cost. A cost of 0 is shown
	/// as "--".
	/// </summary>
	private void UpdateRecipeEntries() {
		var localPlayerInstance = WorldScript.mLocalPlayer;
		var eligibleRecipes = localPlayerInstance.mResearch.GetEligibleRecipes();
		Debug.Log("Player eligible for " + eligibleRecipes.Count + " recipe research");
		Value_Label.text = "Cost";
		hasContent = eligibleRecipes.Count > 0;
		
		int entryIndex = 0;
		for (int i = 0; i < eligibleRecipes.Count; i++) {
			CraftData currentrecipe = eligibleRecipes[i];
			ResearchPanelEntry slot;
			if (entryIndex < mCurrentEntries.Count) {
				slot = mCurrentEntries[entryIndex];
			} else {
				slot = new ResearchPanelEntry();
				slot.Spawn(this, entryIndex);
				mCurrentEntries.Add(slot);
			}
			slot.Scan_Slot_Icon.SetNGUIIcon (CraftData.GetIconName (currentrecipe));
			slot.Scan_Slot_Icon.color = CraftData.GetIconColor (currentrecipe);
			slot.Slot_Value_Label.text = currentrecipe.ResearchCost.ToString();
			if (currentrecipe.ResearchCost == 0) {
				slot.Slot_Value_Label.text = "--";
			}
			slot.Slot_Description_Label.text = currentrecipe.CraftedName;
			entryIndex++;
		}
		// clean up spare entries
		for (int i = mCurrentEntries.Count-1; i >= entryIndex; i--) {
			ResearchPanelEntry slot = mCurrentEntries[i];
			slot.Destroy();
			mCurrentEntries.RemoveAt(i);
		}
	}
	
	/// <summary>
	/// Fills the detail pane for eligible recipe index. It lists the scan requirements, caches the
	/// point and power costs, and colours the cost red when the player has too few points. A cost
	/// of 6 adds "Power required to research : 150".
	/// </summary>
	private void SelectRecipeSlot(int index) {
		Preview_Icon.gameObject.SetActive(true);
		Topic_Information_Label.gameObject.SetActive(true);
		Topic_Name_Label.gameObject.SetActive(true);
		Process_Button_On.gameObject.SetActive(false);
		var localPlayerInstance = WorldScript.mLocalPlayer;
		var eligibleRecipes = localPlayerInstance.mResearch.GetEligibleRecipes();
		Cost_Label.gameObject.SetActive(true);
		Cost_Value.gameObject.SetActive(true);
		Cost_Label.text = "Cost: ";
		for (int i = 0; i < eligibleRecipes.Count; i++) {
			if (i == index) {
				CraftData currentrecipe = eligibleRecipes[i];
				Preview_Icon.SetNGUIIcon (CraftData.GetIconName (currentrecipe));
				Preview_Icon.color = CraftData.GetIconColor (currentrecipe);
				Topic_Information_Label.text = currentrecipe.Description;
				if (currentrecipe.ScanRequirements != null) {
					Topic_Information_Label.text += "\n\nRequirements:";
					for (int reqindex = 0; reqindex < currentrecipe.ScanRequirements.Count; reqindex++) {
						string curString = currentrecipe.ScanRequirements[reqindex];
						// Each requirement string is turned into a display name through
						// TerrainData before it is listed.
						Topic_Information_Label.text += "\n-" + TerrainData.GetNameForValue(curString);
					}
				}
				Topic_Name_Label.text = currentrecipe.CraftedName;
				requiredPoints = currentrecipe.ResearchCost;
				requiredPower = requiredPoints * RecipePowerCost;
				Topic_Information_Label.text += "\n\nPower required to research : " + requiredPower.ToString("F0");
				Topic_Information_Label.text += "\n\nFor more information on research, scanning, recipes and projects open the handbook (press H).";
				Cost_Value.text = requiredPoints.ToString();
				if (requiredPoints <= localPlayerInstance.mResearch.mnResearchPoints) {
					Cost_Value.color = Color.black;
				} else {
					Cost_Value.color = Color.red;
				}
			}
			SetHighlight(i == index, i);
		}
	}
	
	/// <summary>
	/// Uses the same row reuse and trimming as UpdateRecipeEntries, over eligible projects, with
	/// white icons.
	/// </summary>
	private void UpdateProjectEntries() {
		var localPlayerInstance = WorldScript.mLocalPlayer;
		
		var eligibleProjects = localPlayerInstance.mResearch.GetEligibleProjects();
		Debug.Log("Player eligible for " + eligibleProjects.Count + " research projects");
		Value_Label.text = "Cost";
		hasContent = eligibleProjects.Count > 0;
		
		int entryIndex = 0;
		for (int i = 0; i < eligibleProjects.Count; i++) {
			ResearchDataEntry currentProject = eligibleProjects[i];
			ResearchPanelEntry slot;
			if (entryIndex < mCurrentEntries.Count) {
				slot = mCurrentEntries[entryIndex];
			} else {
				slot = new ResearchPanelEntry();
				slot.Spawn(this, entryIndex);
				mCurrentEntries.Add(slot);
			}
			slot.Scan_Slot_Icon.SetNGUIIcon(currentProject.IconName);
			slot.Scan_Slot_Icon.color = Color.white;
			slot.Slot_Value_Label.text = currentProject.ResearchCost.ToString();
			if (currentProject.ResearchCost == 0) {
				slot.Slot_Value_Label.text = "--";
			}
			slot.Slot_Description_Label.text = currentProject.Name;
			entryIndex++;
		}
		// clean up spare entries
		for (int i = mCurrentEntries.Count-1; i >= entryIndex; i--) {
			ResearchPanelEntry slot = mCurrentEntries[i];
			slot.Destroy();
			mCurrentEntries.RemoveAt(i);
		}
	}
	/// <summary>
	/// Fills the detail pane for eligible project index. Power comes from GetResearchPowerCost. A
	/// non-empty item requirement list sets requiresLaboratory and replaces the power line with the
	/// item list.
	/// </summary>
	private void SelectProjectSlot(int index) {
		Preview_Icon.gameObject.SetActive(true);
		Topic_Information_Label.gameObject.SetActive(true);
		Topic_Name_Label.gameObject.SetActive(true);
		Process_Button_On.gameObject.SetActive(false);
		var localPlayerInstance = WorldScript.mLocalPlayer;
		
		var eligibleProjects = localPlayerInstance.mResearch.GetEligibleProjects();
		Cost_Label.gameObject.SetActive(true);
		Cost_Value.gameObject.SetActive(true);
		Cost_Label.text = "Cost: ";
		for (int i = 0; i < eligibleProjects.Count; i++) {
			if (i == index) {
				ResearchDataEntry researchProject = eligibleProjects[i];
				Preview_Icon.SetNGUIIcon(researchProject.IconName);
				Topic_Information_Label.text = researchProject.PreDescription;
				Topic_Name_Label.text = researchProject.Name;
				requiredPower = GetResearchPowerCost(researchProject);
				requiredPoints = researchProject.ResearchCost;
				requiresLaboratory = researchProject.ProjectItemRequirements != null && researchProject.ProjectItemRequirements.Count > 0;
				Laboratory_Required_Label.cachedGameObject.SetActive(requiresLaboratory);
				if (requiresLaboratory) {
					Topic_Information_Label.text += "\n\nResearch this project at the laboratory - Requires:";
					for (int itemreq = 0; itemreq < researchProject.ProjectItemRequirements.Count; itemreq++) {
						// Each line reads amount, "x " and the material name, such as "3x "
						// followed by the name.
						Topic_Information_Label.text += "\n" + researchProject.ProjectItemRequirements[itemreq].Amount + "x " + MaterialData.GetNameByKey(researchProject.ProjectItemRequirements[itemreq].Key) + "";
					}
				} else {
					Topic_Information_Label.text += "\n\nPower required to research : " + requiredPower.ToString("F0");
				}
				Topic_Information_Label.text += "\n\nFor more information on research, scanning, recipes and projects open the handbook (press H).";			
				Cost_Value.text = requiredPoints.ToString();
				if (requiredPoints <= localPlayerInstance.mResearch.mnResearchPoints) {
					Cost_Value.color = Color.black;
				} else {
					Cost_Value.color = Color.red;
				}
			}
			SetHighlight(i == index, i);
		}
	}

	/// <summary>
	/// Handles a command sent by a Research*Action method on the other end. The response always
	/// carries the station, and it comes back unchanged when the station or player is null or the
	/// command is unknown.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand (Player player, NetworkInterfaceCommand nic)
	{
		ResearchStation station = nic.target as ResearchStation;
		var response = new NetworkInterfaceResponse() { 
			entity = station,
		};
		if (station == null || player == null)
		{
			return response;
		}
		switch (nic.command) 
		{
		case InterfaceProcessScan: {
			var cube = CubeType.Deserialise(nic.payload);
			// The scan is processed only when it is valid and the player actually holds it, before
			// any power is spent.
			if (cube != CubeType.Invalid && player.mResearch.mBlockScans.Contains(cube)) 
			{
				ResearchScanAction(player, station, cube);
			}
			break;
		}
		case InterfaceRecipe: {
			// Failed recipe and project attempts set updateResearch on the response. A failed scan
			// does not.
			if (!ResearchRecipeAction(player, station, nic.payload)) 
			{
				response.updateResearch = true;
			}
			break;
		}
		case InterfaceProject:
			if (!ResearchProjectAction(player, station, nic.payload))
			{
				response.updateResearch = true;
			}
			break;
		}
		
		return response;
	}
}
