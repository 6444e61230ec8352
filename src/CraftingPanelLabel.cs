/*
 * Runs the crafting window in two modes: crafting straight from the local player's inventory, or
 * picking a recipe for a manufacturing plant and watching its queue. Start stores the static
 * instance and calls Init, which caches every widget by name. Update finishes setup once a local
 * player exists and then polls the text boxes and checkboxes each frame. A selection passes down a
 * fixed chain: modules fill the available-module lookup, CheckCategories uses it,
 * UpdateSearchResults filters recipes into mSearchResults, and UpdateBlueprintList and
 * SetBlueprintSlot read that list by index. The static SetRecipe, ExtractAutomatedOutput and
 * ClearAutomatedRecipe change a plant and, on clients, send the command that HandleNetworkCommand
 * replays on the server.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// Each blueprint row is built by cloning four template widgets found in Init. Most other widgets
/// are fixed scene objects that are switched on and off.
/// </summary>
public class CraftingPanelLabel : MonoBehaviour
{
	/// <summary>
	/// SelfCrafting has no plant and hides the queue widgets. Plant ties the view to mSelectedPlant
	/// and its modules.
	/// </summary>
	public enum UseMode
	{
		SelfCrafting,
		Plant
	}

	/// <summary>
	/// One row of the blueprint list, made of clones of the four template widgets.
	/// GetBlueprintEntry creates rows and DropSurplusEntries destroys them.
	/// </summary>
	public class BlueprintEntry
	{
		public UISprite Blueprint_Slot_Background;

		public UISprite Blueprints_Slot_Icon;

		public UILabel Blueprints_Slot_Quantity_Label;

		public UILabel Blueprints_Slot_Title_Label;

		/// <summary>
		/// Each clone keeps its template's offset from the template background and moves down 55
		/// units per index. Example: background template at y 40, icon template at y 38, index 2.
		/// The background lands at 40 - 110 - 40 = -110 and the icon at 38 - 110 - 40 = -112, so
		/// the icon stays 2 below its row.
		/// </summary>
		public void Spawn(CraftingPanelLabel script, int index)
		{
			Vector3 localPosition = script.Blueprint_Slot_Background.cachedTransform.localPosition;
			float y = localPosition.y;
			Vector3 localScale = script.Blueprint_Slot_Background.cachedTransform.localScale;
			localPosition.y -= (float)(55 * index);
			localPosition.y -= y;
			// Instantiate treats the position as world space, so local position and scale are set
			// again after the clone is reparented under the scroll view.
			GameObject gameObject = UnityEngine.Object.Instantiate(script.Blueprint_Slot_Background.gameObject, localPosition, Quaternion.identity) as GameObject;
			Blueprint_Slot_Background = gameObject.GetComponent<UISprite>();
			// A clone copies the template's active state, so each one is switched on explicitly.
			Blueprint_Slot_Background.cachedGameObject.SetActive(true);
			// Only the background gets the row index in its name. ButtonClicked parses that suffix
			// to find the clicked row, so both name formats must stay in step.
			Blueprint_Slot_Background.cachedGameObject.name = "Blueprint_Slot_Background" + index;
			Blueprint_Slot_Background.cachedTransform.parent = script.Blueprints_Scroll_View.transform;
			Blueprint_Slot_Background.cachedTransform.localScale = localScale;
			Blueprint_Slot_Background.cachedTransform.localPosition = localPosition;
			localPosition = script.Blueprints_Slot_Icon.cachedTransform.localPosition;
			localScale = script.Blueprints_Slot_Icon.cachedTransform.localScale;
			localPosition.y -= (float)(55 * index);
			localPosition.y -= y;
			GameObject gameObject2 = UnityEngine.Object.Instantiate(script.Blueprints_Slot_Icon.gameObject, localPosition, Quaternion.identity) as GameObject;
			Blueprints_Slot_Icon = gameObject2.GetComponent<UISprite>();
			Blueprints_Slot_Icon.cachedGameObject.SetActive(true);
			Blueprints_Slot_Icon.cachedTransform.parent = script.Blueprints_Scroll_View.transform;
			Blueprints_Slot_Icon.cachedTransform.localScale = localScale;
			Blueprints_Slot_Icon.cachedTransform.localPosition = localPosition;
			// Tells NGUI the icon's parent changed so the widget rechecks which panel draws it.
			NGUITools.MarkParentAsChanged(gameObject2);
			localPosition = script.Blueprints_Slot_Title_Label.cachedTransform.localPosition;
			localScale = script.Blueprints_Slot_Title_Label.cachedTransform.localScale;
			localPosition.y -= (float)(55 * index);
			localPosition.y -= y;
			GameObject gameObject3 = UnityEngine.Object.Instantiate(script.Blueprints_Slot_Title_Label.gameObject, localPosition, Quaternion.identity) as GameObject;
			Blueprints_Slot_Title_Label = gameObject3.GetComponent<UILabel>();
			Blueprints_Slot_Title_Label.cachedGameObject.SetActive(true);
			Blueprints_Slot_Title_Label.cachedTransform.parent = script.Blueprints_Scroll_View.transform;
			Blueprints_Slot_Title_Label.cachedTransform.localScale = localScale;
			Blueprints_Slot_Title_Label.cachedTransform.localPosition = localPosition;
			localPosition = script.Blueprints_Slot_Quantity_Label.cachedTransform.localPosition;
			localScale = script.Blueprints_Slot_Quantity_Label.cachedTransform.localScale;
			localPosition.y -= (float)(55 * index);
			localPosition.y -= y;
			GameObject gameObject4 = UnityEngine.Object.Instantiate(script.Blueprints_Slot_Quantity_Label.gameObject, localPosition, Quaternion.identity) as GameObject;
			Blueprints_Slot_Quantity_Label = gameObject4.GetComponent<UILabel>();
			Blueprints_Slot_Quantity_Label.cachedGameObject.SetActive(true);
			Blueprints_Slot_Quantity_Label.cachedTransform.parent = script.Blueprints_Scroll_View.transform;
			Blueprints_Slot_Quantity_Label.cachedTransform.localScale = localScale;
			Blueprints_Slot_Quantity_Label.cachedTransform.localPosition = localPosition;
		}

		/// <summary>
		/// Destroys all four cloned widgets. DropSurplusEntries also removes the entry from the
		/// list, so it is never used again.
		/// </summary>
		public void Destroy()
		{
			UnityEngine.Object.Destroy(Blueprint_Slot_Background.cachedGameObject);
			UnityEngine.Object.Destroy(Blueprints_Slot_Title_Label.cachedGameObject);
			UnityEngine.Object.Destroy(Blueprints_Slot_Quantity_Label.cachedGameObject);
			UnityEngine.Object.Destroy(Blueprints_Slot_Icon.cachedGameObject);
		}
	}

	/// <summary>
	/// The 1-based number in a tier button name sits between these two strings, as in Tier3_Button.
	/// ButtonClicked uses the same strings as literals.
	/// </summary>
	public const string TierStart = "Tier";

	public const string TierEnd = "_Button";

	/// <summary>
	/// Material slot icon names look like Materials_Slot#2_Icon. ButtonMiddleClicked parses the
	/// number between these two strings.
	/// </summary>
	public const string MaterialStart = "Materials_Slot#";

	public const string MaterialEnd = "_Icon";

	/// <summary>
	/// Category tab icons are named like Craft_Tab4_Icon.
	/// </summary>
	public const string CategoryTabStart = "Craft_Tab";

	public const string CategoryTabEnd = "_Icon";

	/// <summary>
	/// Module off buttons are named like Module2_Off_Button, which ButtonClicked parses.
	/// </summary>
	public const string ModuleStart = "Module";

	public const string ModuleEnd = "_Off_Button";

	/// <summary>
	/// Prefix of the names Spawn gives to row backgrounds, followed by the 0-based row index.
	/// </summary>
	public const string EntryStart = "Blueprint_Slot_Background";

	/// <summary>
	/// Tab count including tab 0, the all-recipes tab. It matches the literal 11 that Init uses to
	/// size its tab arrays.
	/// </summary>
	public const int CATEGORY_COUNT = 11;

	/// <summary>
	/// Slot 0 is the no-module choice and slots 1 to 6 show plant modules.
	/// </summary>
	public const int MODULE_COUNT = 7;

	/// <summary>
	/// Tier buttons and mTierPresent both hold this many entries, so recipe tiers must lie in 0..8.
	/// </summary>
	public const int TIER_COUNT = 9;

	/// <summary>
	/// Vertical spacing between blueprint rows. Spawn uses the same value as a literal.
	/// </summary>
	public const int SLOT_OFFSET = 55;

	/// <summary>
	/// The interface name and these command strings are sent by the static plant methods and
	/// matched in HandleNetworkCommand.
	/// </summary>
	public const string InterfaceName = "CraftingPanelLabel";

	public const string InterfaceSetRecipe = "SetRecipe";

	public const string InterfaceTakeOutput = "TakeOutput";

	public const string InterfaceClearRecipe = "ClearRecipe";

	/// <summary>
	/// A SetRecipe payload is the amount, this separator, then the recipe key, as in 12xAbc.
	/// </summary>
	public const string InterfaceSetRecipeSeparator = "x";

	/// <summary>
	/// Set in Start to the running component.
	/// </summary>
	public static CraftingPanelLabel instance;

	/// <summary>
	/// Spawned rows of the blueprint list, indexed like mSearchResults.
	/// </summary>
	private List<BlueprintEntry> mCurrentEntries;

	/// <summary>
	/// Last search text seen by Update, which compares it with the input box each frame to detect
	/// edits.
	/// </summary>
	private string mSearchString = string.Empty;

	/// <summary>
	/// Static so the static plant methods can request a redraw. UpdateQueuePanel clears it after
	/// rebuilding the queue widgets.
	/// </summary>
	public static bool mbQueueDirty;

	private GameObject Crafting_Background_Panel;

	private GameObject Crafting_Graphics_Panel;

	private GameObject Crafting_Label_Panel;

	private UISprite[] Crafting_Background_Blueprint_Tabs;

	private UISprite[] Craft_Tab_Icons;

	private UISprite Blueprint_Left_Arrow;

	private UISprite Blueprint_Right_Arrow;

	/// <summary>
	/// Base depth shared by all tabs. The selected tab draws 10 above it.
	/// </summary>
	private int mnTabDepth;

	private UISprite[] Module_Icons;

	private UISprite[] Module_Off_Buttons;

	private UISprite[] Module_On_Buttons;

	private UISprite Machine_Select_Off;

	private UISprite BluePrintUpArrow;

	private UISprite BluePrintDownArrow;

	[HideInInspector]
	private UIDraggablePanel Blueprints_Scroll_View;

	private UISprite Blueprint_Slot_Background;

	private UISprite Blueprints_Slot_Icon;

	private UILabel Blueprints_Slot_Quantity_Label;

	private UILabel Blueprints_Slot_Title_Label;

	private int mnNumVisibleBluePrints = 7;

	private UISprite[] Ingredients;

	private UISprite[] Tier_Buttons;

	private UISprite ItemInfoBackground;

	private UISprite Info_Preview_Icon;

	private UILabel ItemInfo_Title_Label;

	private UILabel ItemInfo_Description_Label;

	private UISprite MaterialsBackground;

	private UISprite MaterialsUpArrow;

	private UISprite MaterialsDownArrow;

	private UILabel[] Materials_Slot_Title_Label;

	private UILabel[] Materials_Slot_Quantity_Label;

	private UILabel Craft_Count_Label;

	private UISprite Craft_Button_On;

	private UICheckbox HaveMats_CheckBox;

	/// <summary>
	/// Checkbox state at the last UpdateSearchResults. Update reruns the search when the live
	/// checkbox differs.
	/// </summary>
	private bool mbHaveMatsSelected;

	private UILabel Search_Label;

	private UIInput Search_Input;

	private UISprite Craft_Arrow_Left_Button;

	private UISprite Craft_Arrow_Right_Button;

	private UISprite Automate_Button_On;

	private UILabel Craft_Amount_Label;

	private UIInput Craft_Amount_Input;

	/// <summary>
	/// Amount passed to SetRecipe. Update ties a value of 0 to the loop checkbox.
	/// </summary>
	private int mnAmount = 999;

	private UISprite Loop_On;

	private UICheckbox Loop_On_CheckBox;

	private UISprite QueueBackground;

	private UISprite Queue_Output_Icon;

	private UISprite Queue_ProgressSlot_Highlight;

	private UISprite Queue_ProgressSlot_Icon;

	private UISprite Queue_PowerBar;

	private UILabel Queue_ProcessingSlot_Label;

	private UILabel Queue_Progress_Label;

	private UILabel Queue_ProgressSlot_Count_Label;

	private UISprite[] QueueSlotSprite;

	private UILabel[] QueueSlotCountLabel;

	public UseMode mUseMode;

	/// <summary>
	/// Index into mSearchResults of the highlighted blueprint, or -1 for none.
	/// </summary>
	private int mnBluePrintHighlight;

	/// <summary>
	/// 0 means no module. Values 1 and up refer to mSelectedPlant.modules[index - 1].
	/// </summary>
	private int mnSelectedModuleIndex;

	private eManufacturingPlantModule mSelectedModule;

	/// <summary>
	/// 0 is the all-recipes tab. Values 1 and up refer to mAvailableCategories[value - 1].
	/// </summary>
	private int mnSelectedCategory;

	/// <summary>
	/// 0-based tier passed to the recipe filter.
	/// </summary>
	public ushort mnCurrentTier;

	/// <summary>
	/// Set in OnInputSelect while the amount box has focus, and read by Update and Hide.
	/// </summary>
	private bool mbEditingAmountTextBox;

	private bool mbEditingSearchTextBox;

	private static Dictionary<string, int> cf;

	/// <summary>
	/// Current filtered recipe list. It is null until UpdateSearchResults first runs, so any method
	/// that indexes it needs that call to have happened.
	/// </summary>
	private List<CraftData> mSearchResults;

	private List<CraftingCategory> mAvailableCategories;

	/// <summary>
	/// Which tiers have at least one recipe in the current results, indexed by tier.
	/// </summary>
	private bool[] mTierPresent;

	/// <summary>
	/// Whether the selected plant has each module type; None is set true on every reset. Passed to
	/// CraftingManager to decide which recipes are eligible.
	/// </summary>
	private Dictionary<eManufacturingPlantModule, bool> availableModulesLookup;

	public ManufacturingPlant mSelectedPlant;

	private GameObject[] MaterialsHighlightGlow;

	private int mnCraftNum;

	/// <summary>
	/// Set once Update has built the first list after a local player exists.
	/// </summary>
	private bool mbInit;

	/// <summary>
	/// Caches every widget by name from the three panels, hides the optional parts and leaves the
	/// panel hidden. Must run only once; the guard below throws on a second call.
	/// </summary>
	private void Init()
	{
		Crafting_Background_Panel = GameObject.Find("Crafting_Background_Panel");
		Crafting_Graphics_Panel = GameObject.Find("Crafting_Graphics_Panel");
		Crafting_Label_Panel = GameObject.Find("Crafting_Label_Panel");
		ItemInfoBackground = FindChildren.FindChild(Crafting_Background_Panel, "Crafting_Background_InfoBox").GetComponent<UISprite>();
		MaterialsBackground = FindChildren.FindChild(Crafting_Background_Panel, "Crafting_Background_Materials_Basic").GetComponent<UISprite>();
		QueueBackground = FindChildren.FindChild(Crafting_Background_Panel, "Crafting_Background_Queue").GetComponent<UISprite>();
		Blueprints_Scroll_View = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprints_Scroll_View").GetComponent<UIDraggablePanel>();
		Blueprint_Slot_Background = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprint_Slot_Background").GetComponent<UISprite>();
		Blueprints_Slot_Icon = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprints_Slot_Icon").GetComponent<UISprite>();
		Blueprints_Slot_Quantity_Label = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprints_Slot_Quantity_Label").GetComponent<UILabel>();
		Blueprints_Slot_Title_Label = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprints_Slot_Title_Label").GetComponent<UILabel>();
		mCurrentEntries = new List<BlueprintEntry>();
		// BluePrintUpArrow is only assigned further down, so a non-null value means Init already
		// ran. mCurrentEntries has already been replaced by the time this check runs.
		if (BluePrintUpArrow != null)
		{
			throw new AssertException("Init called more than once!?!?!");
		}
		Blueprint_Left_Arrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprint_Left_Arrow").GetComponent<UISprite>();
		Blueprint_Right_Arrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprint_Right_Arrow").GetComponent<UISprite>();
		Blueprint_Left_Arrow.cachedGameObject.SetActive(false);
		Blueprint_Right_Arrow.cachedGameObject.SetActive(false);
		BluePrintUpArrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprint_Button_Up").GetComponent<UISprite>();
		BluePrintDownArrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Blueprint_Button_Down").GetComponent<UISprite>();
		BluePrintUpArrow.gameObject.SetActive(false);
		BluePrintDownArrow.gameObject.SetActive(false);
		Tier_Buttons = new UISprite[9];
		for (int i = 0; i < 9; i++)
		{
			// Button names are 1-based and the array is 0-based, so Tier_Buttons[0] holds
			// Tier1_Button.
			Tier_Buttons[i] = FindChildren.FindChild(Crafting_Graphics_Panel, "Tier" + (i + 1) + "_Button").GetComponent<UISprite>();
		}
		Ingredients = new UISprite[5];
		Materials_Slot_Title_Label = new UILabel[5];
		Materials_Slot_Quantity_Label = new UILabel[5];
		// Five material slots, which is the most costs SetBlueprintSlot can show.
		for (int j = 0; j < 5; j++)
		{
			Materials_Slot_Title_Label[j] = FindChildren.FindChild(Crafting_Label_Panel, "Materials_Slot#" + (j + 1) + "_Title_Label").GetComponent<UILabel>();
			Materials_Slot_Title_Label[j].text = string.Empty;
			Materials_Slot_Quantity_Label[j] = FindChildren.FindChild(Crafting_Label_Panel, "Materials_Slot#" + (j + 1) + "_Quantity_Label").GetComponent<UILabel>();
			Materials_Slot_Quantity_Label[j].text = string.Empty;
			string name = "Materials_Slot#" + (j + 1) + "_Icon";
			Ingredients[j] = FindChildren.FindChild(Crafting_Graphics_Panel, name).GetComponent<UISprite>();
			Ingredients[j].spriteName = "empty";
		}
		Crafting_Background_Blueprint_Tabs = new UISprite[11];
		Craft_Tab_Icons = new UISprite[11];
		for (int k = 0; k < 11; k++)
		{
			Crafting_Background_Blueprint_Tabs[k] = FindChildren.FindChild(Crafting_Background_Panel, "Crafting_Background_Blueprint_Tab" + (k + 1)).GetComponent<UISprite>();
			// Overwritten on each pass, so it ends as the eleventh tab's depth.
			mnTabDepth = Crafting_Background_Blueprint_Tabs[k].depth;
			Craft_Tab_Icons[k] = FindChildren.FindChild(Crafting_Graphics_Panel, "Craft_Tab" + (k + 1) + "_Icon").GetComponent<UISprite>();
			// Only tab 0, the all-recipes tab, starts visible. UpdateCategoryDisplay shows the
			// others for available categories.
			if (k > 0)
			{
				Crafting_Background_Blueprint_Tabs[k].cachedGameObject.SetActive(false);
				Craft_Tab_Icons[k].cachedGameObject.SetActive(false);
			}
		}
		Craft_Tab_Icons[0].spriteName = "Unknown";
		Module_Icons = new UISprite[7];
		Module_Off_Buttons = new UISprite[7];
		Module_On_Buttons = new UISprite[7];
		for (int l = 0; l < 7; l++)
		{
			Module_Icons[l] = FindChildren.FindChild(Crafting_Graphics_Panel, "Module" + (l + 1) + "_Icon").GetComponent<UISprite>();
			Module_Off_Buttons[l] = FindChildren.FindChild(Crafting_Graphics_Panel, "Module" + (l + 1) + "_Off_Button").GetComponent<UISprite>();
			Module_On_Buttons[l] = FindChildren.FindChild(Crafting_Graphics_Panel, "Module" + (l + 1) + "_On_Button").GetComponent<UISprite>();
			Module_Icons[l].cachedGameObject.SetActive(false);
			Module_Off_Buttons[l].cachedGameObject.SetActive(false);
			Module_On_Buttons[l].cachedGameObject.SetActive(false);
		}
		Machine_Select_Off = FindChildren.FindChild(Crafting_Graphics_Panel, "Machine_Select_Off").GetComponent<UISprite>();
		Machine_Select_Off.cachedGameObject.SetActive(false);
		Craft_Button_On = FindChildren.FindChild(Crafting_Graphics_Panel, "Craft_Button_On").GetComponent<UISprite>();
		MaterialsUpArrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Materials_Button_Up").GetComponent<UISprite>();
		MaterialsDownArrow = FindChildren.FindChild(Crafting_Graphics_Panel, "Materials_Button_Down").GetComponent<UISprite>();
		MaterialsUpArrow.gameObject.SetActive(false);
		MaterialsDownArrow.gameObject.SetActive(false);
		HaveMats_CheckBox = FindChildren.FindChild(Crafting_Graphics_Panel, "HaveMats_Checkbox1").GetComponent<UICheckbox>();
		HaveMats_CheckBox.isChecked = false;
		Search_Label = FindChildren.FindChild(Crafting_Label_Panel, "Search_Label").GetComponent<UILabel>();
		Search_Input = Search_Label.GetComponent<UIInput>();
		Craft_Arrow_Left_Button = FindChildren.FindChild(Crafting_Graphics_Panel, "Craft_Arrow_Left_Button").GetComponent<UISprite>();
		Craft_Arrow_Right_Button = FindChildren.FindChild(Crafting_Graphics_Panel, "Craft_Arrow_Right_Button").GetComponent<UISprite>();
		Automate_Button_On = FindChildren.FindChild(Crafting_Graphics_Panel, "Automate_Button_On").GetComponent<UISprite>();
		Craft_Amount_Label = FindChildren.FindChild(Crafting_Label_Panel, "Craft_#_Label").GetComponent<UILabel>();
		Craft_Amount_Input = Craft_Amount_Label.GetComponent<UIInput>();
		Loop_On = FindChildren.FindChild(Crafting_Graphics_Panel, "Loop_On").GetComponent<UISprite>();
		// Loop_On carries both the sprite and the checkbox. Update keeps the checkbox tied to an
		// amount of 0.
		Loop_On_CheckBox = FindChildren.FindChild(Crafting_Graphics_Panel, "Loop_On").GetComponent<UICheckbox>();
		QueueSlotSprite = new UISprite[6];
		QueueSlotCountLabel = new UILabel[6];
		for (int m = 0; m < 6; m++)
		{
			QueueSlotCountLabel[m] = FindChildren.FindChild(Crafting_Label_Panel, "Queue_Slot#" + (m + 1) + "_Label").GetComponent<UILabel>();
			string name2 = "Queue_Slot#" + (m + 1) + "_Icon";
			QueueSlotSprite[m] = FindChildren.FindChild(Crafting_Graphics_Panel, name2).GetComponent<UISprite>();
		}
		Queue_PowerBar = FindChildren.FindChild(Crafting_Graphics_Panel, "Queue_PowerBar").GetComponent<UISprite>();
		Queue_Output_Icon = FindChildren.FindChild(Crafting_Graphics_Panel, "Queue_Output_Icon").GetComponent<UISprite>();
		Queue_ProgressSlot_Icon = FindChildren.FindChild(Crafting_Graphics_Panel, "Queue_ProgressSlot_Icon").GetComponent<UISprite>();
		Queue_ProgressSlot_Highlight = FindChildren.FindChild(Crafting_Graphics_Panel, "Queue_ProgressSlot_Highlight").GetComponent<UISprite>();
		Queue_ProcessingSlot_Label = FindChildren.FindChild(Crafting_Label_Panel, "Queue_ProcessingSlot_Label").GetComponent<UILabel>();
		Queue_Progress_Label = FindChildren.FindChild(Crafting_Label_Panel, "Queue_Progress_Label").GetComponent<UILabel>();
		Queue_ProgressSlot_Count_Label = FindChildren.FindChild(Crafting_Label_Panel, "Queue_ProgressSlot_Count_Label").GetComponent<UILabel>();
		Info_Preview_Icon = FindChildren.FindChild(Crafting_Graphics_Panel, "Info_Preview_Icon").GetComponent<UISprite>();
		ItemInfo_Title_Label = FindChildren.FindChild(Crafting_Label_Panel, "ItemInfo_Title_Label").GetComponent<UILabel>();
		ItemInfo_Description_Label = FindChildren.FindChild(Crafting_Label_Panel, "ItemInfo_Description_Label").GetComponent<UILabel>();
		// Same widget as Craft_Amount_Label, found by the same name, so this sets the amount
		// label's text as well.
		Craft_Count_Label = FindChildren.FindChild(Crafting_Label_Panel, "Craft_#_Label").GetComponent<UILabel>();
		Craft_Count_Label.text = mnCraftNum.ToString();
		mnBluePrintHighlight = -1;
		mUseMode = UseMode.Plant;
		mSelectedPlant = null;
		mAvailableCategories = new List<CraftingCategory>();
		mTierPresent = new bool[9];
		// Every module type gets an entry so UpdateModules and ResetAvailableModules can use the
		// indexer directly.
		availableModulesLookup = new Dictionary<eManufacturingPlantModule, bool>();
		availableModulesLookup.Add(eManufacturingPlantModule.None, true);
		availableModulesLookup.Add(eManufacturingPlantModule.Printer, false);
		availableModulesLookup.Add(eManufacturingPlantModule.Compressor, false);
		availableModulesLookup.Add(eManufacturingPlantModule.Extruder, false);
		availableModulesLookup.Add(eManufacturingPlantModule.ChipEtcher, false);
		availableModulesLookup.Add(eManufacturingPlantModule.HydrojetCutter, false);
		availableModulesLookup.Add(eManufacturingPlantModule.RoboticWelder, false);
		availableModulesLookup.Add(eManufacturingPlantModule.Incubator, false);
		availableModulesLookup.Add(eManufacturingPlantModule.AssemblyStation, false);
		// Panels start hidden until one of the Show methods activates them.
		Hide();
		HandbookManager.RegisterContextHandler(ContextualHelpHandler);
	}

	/// <summary>
	/// Opens the panel for a plant. Tier and highlight survive only when the same plant is reopened
	/// in Plant mode. Hide clears mSelectedPlant, so reopening with a plant after Hide resets them.
	/// The refresh runs in dependency order: modules, categories, search list, then the highlighted
	/// slot.
	/// </summary>
	public void ShowManufacturingPlant(ManufacturingPlant plant)
	{
		UIManager.AddUIRules("Crafting", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
		Crafting_Background_Panel.SetActive(true);
		Crafting_Graphics_Panel.SetActive(true);
		Crafting_Label_Panel.SetActive(true);
		Debug.Log("Enabling Crafting Panel with BluePrint ID " + mnBluePrintHighlight);
		if (mUseMode != UseMode.Plant || plant != mSelectedPlant)
		{
			mnCurrentTier = 0;
			mnBluePrintHighlight = -1;
		}
		mSelectedPlant = plant;
		// mnSelectedModuleIndex is left as it was, so UpdateModules restores mSelectedModule from
		// it if it still fits this plant.
		mSelectedModule = eManufacturingPlantModule.None;
		mUseMode = UseMode.Plant;
		ShowQueuePanel(true);
		// Makes the next Update redraw the queue widgets for this plant.
		mbQueueDirty = true;
		UpdateModules();
		CheckCategories();
		UpdateCategoryDisplay();
		UpdateSearchResults();
		SetBlueprintSlot(mnBluePrintHighlight);
	}

	/// <summary>
	/// Opens the panel for inventory crafting. With no plant, UpdateModules hides every module
	/// button, and the queue widgets are hidden too.
	/// </summary>
	public void ShowSelfCrafting()
	{
		UIManager.AddUIRules("Crafting", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
		Crafting_Background_Panel.SetActive(true);
		Crafting_Graphics_Panel.SetActive(true);
		Crafting_Label_Panel.SetActive(true);
		if (mUseMode != UseMode.SelfCrafting)
		{
			mnCurrentTier = 0;
			mnBluePrintHighlight = -1;
		}
		mSelectedPlant = null;
		mUseMode = UseMode.SelfCrafting;
		mSelectedModule = eManufacturingPlantModule.None;
		ShowQueuePanel(false);
		UpdateModules();
		CheckCategories();
		UpdateCategoryDisplay();
		UpdateSearchResults();
		SetBlueprintSlot(mnBluePrintHighlight);
	}

	/// <summary>
	/// Only reactivates the panels; UI rules, lists and selection stay as they were.
	/// </summary>
	public void Reshow()
	{
		Crafting_Background_Panel.SetActive(true);
		Crafting_Graphics_Panel.SetActive(true);
		Crafting_Label_Panel.SetActive(true);
	}

	/// <summary>
	/// Closes the panel, drops its UI rules and forgets the plant. Any text box being edited is
	/// deselected first so focus does not stay on a hidden input.
	/// </summary>
	public void Hide()
	{
		UIManager.RemoveUIRules("Crafting");
		mSelectedPlant = null;
		if (mbEditingAmountTextBox)
		{
			Craft_Amount_Input.selected = false;
		}
		if (mbEditingSearchTextBox)
		{
			Search_Input.selected = false;
		}
		Crafting_Background_Panel.SetActive(false);
		Crafting_Graphics_Panel.SetActive(false);
		Crafting_Label_Panel.SetActive(false);
	}

	/// <summary>
	/// Same as Hide, except the Crafting UI rules stay in place.
	/// </summary>
	public void HideOnHelp()
	{
		mSelectedPlant = null;
		if (mbEditingAmountTextBox)
		{
			Craft_Amount_Input.selected = false;
		}
		if (mbEditingSearchTextBox)
		{
			Search_Input.selected = false;
		}
		Crafting_Background_Panel.SetActive(false);
		Crafting_Graphics_Panel.SetActive(false);
		Crafting_Label_Panel.SetActive(false);
	}

	public void HideItemInfoAndMaterials()
	{
		ItemInfoBackground.gameObject.SetActive(false);
		MaterialsBackground.gameObject.SetActive(false);
	}

	/// <summary>
	/// Handbook callback. Returns nothing while the panel is closed. Otherwise returns one entry
	/// for the highlighted recipe, using its item type when that is 0 or more and its cube type and
	/// value otherwise.
	/// </summary>
	private List<HandbookContextEntry> ContextualHelpHandler()
	{
		List<HandbookContextEntry> helpEntries = new List<HandbookContextEntry>();
		if (!Crafting_Background_Panel.activeSelf)
		{
			return helpEntries;
		}
		if (mnBluePrintHighlight >= 0 && mnBluePrintHighlight < mSearchResults.Count)
		{
			CraftData craftData = mSearchResults[mnBluePrintHighlight];
			if (craftData.CraftableItemType >= 0)
			{
				helpEntries.Add(HandbookContextEntry.Material(850, craftData.CraftableItemType, "Selected Recipe"));
			}
			else
			{
				helpEntries.Add(HandbookContextEntry.Material(850, craftData.CraftableCubeType, craftData.CraftableCubeValue, "Selected Recipe"));
			}
		}
		return helpEntries;
	}

	/// <summary>
	/// Rebuilds the module buttons and the available-module lookup from mSelectedPlant. Slot 0 is
	/// the no-module button; slots 1 to 6 show the first six plant modules, and only those six are
	/// marked available. Example: a plant with two modules shows slots 0, 1 and 2 and hides 3 to 6.
	/// </summary>
	private void UpdateModules()
	{
		ResetAvailableModules();
		if (mSelectedPlant == null || mSelectedPlant.modules.Count == 0)
		{
			for (int i = 0; i < 7; i++)
			{
				Module_Icons[i].cachedGameObject.SetActive(false);
				Module_Off_Buttons[i].cachedGameObject.SetActive(false);
				Module_On_Buttons[i].cachedGameObject.SetActive(false);
			}
			return;
		}
		// Slot 0, the no-module choice, is shown whenever the plant has modules.
		SetModuleGraphic(0, 520, 0);
		// Resets a selection left from a plant with fewer modules.
		if (mnSelectedModuleIndex > mSelectedPlant.modules.Count)
		{
			mnSelectedModuleIndex = 0;
			mSelectedModule = eManufacturingPlantModule.None;
		}
		// Index 0 leaves mSelectedModule as callers set it, which is None in the Show methods and
		// SelectModule.
		if (mnSelectedModuleIndex > 0)
		{
			mSelectedModule = (eManufacturingPlantModule)mSelectedPlant.modules[mnSelectedModuleIndex - 1];
		}
		// j outlives the first loop so the second loop hides slots starting from the first unused
		// one.
		int j;
		for (j = 0; j < mSelectedPlant.modules.Count && j < 6; j++)
		{
			SetModuleGraphic(j + 1, 521, mSelectedPlant.modules[j]);
			availableModulesLookup[(eManufacturingPlantModule)mSelectedPlant.modules[j]] = true;
		}
		for (; j < 6; j++)
		{
			Module_Icons[j + 1].cachedGameObject.SetActive(false);
			Module_Off_Buttons[j + 1].cachedGameObject.SetActive(false);
			Module_On_Buttons[j + 1].cachedGameObject.SetActive(false);
		}
	}

	private void ResetAvailableModules()
	{
		availableModulesLookup[eManufacturingPlantModule.None] = true;
		availableModulesLookup[eManufacturingPlantModule.Printer] = false;
		availableModulesLookup[eManufacturingPlantModule.Compressor] = false;
		availableModulesLookup[eManufacturingPlantModule.Extruder] = false;
		availableModulesLookup[eManufacturingPlantModule.ChipEtcher] = false;
		availableModulesLookup[eManufacturingPlantModule.HydrojetCutter] = false;
		availableModulesLookup[eManufacturingPlantModule.RoboticWelder] = false;
		availableModulesLookup[eManufacturingPlantModule.Incubator] = false;
		availableModulesLookup[eManufacturingPlantModule.AssemblyStation] = false;
	}

	/// <summary>
	/// Shows one module slot and its off button. The on button shows only on the selected slot. The
	/// icon comes from the block and value pair.
	/// </summary>
	private void SetModuleGraphic(int index, ushort block, ushort value)
	{
		Module_Icons[index].cachedGameObject.SetActive(true);
		Module_Off_Buttons[index].cachedGameObject.SetActive(true);
		Module_On_Buttons[index].cachedGameObject.SetActive(index == mnSelectedModuleIndex);
		Util.SetNGUIIcon(Module_Icons[index], TerrainData.GetIconNameForValue(block, value));
	}

	/// <summary>
	/// Changing the module changes which recipes qualify, so the whole chain reruns and the scroll
	/// view goes back to the top. The highlight index is kept and applied to the new list.
	/// SetBlueprintSlot ignores it if the new list is shorter. Picking the current module again
	/// does nothing.
	/// </summary>
	private void SelectModule(int index)
	{
		if (mnSelectedModuleIndex != index)
		{
			mnSelectedModuleIndex = index;
			if (index == 0)
			{
				mSelectedModule = eManufacturingPlantModule.None;
			}
			else
			{
				mSelectedModule = (eManufacturingPlantModule)mSelectedPlant.modules[index - 1];
			}
			UpdateModules();
			CheckCategories();
			UpdateCategoryDisplay();
			UpdateSearchResults();
			SetBlueprintSlot(mnBluePrintHighlight);
			Blueprints_Scroll_View.ResetPosition();
		}
	}

	/// <summary>
	/// Keeps only the categories that have at least one recipe the player may craft in this mode
	/// and module. Valid selections run from 0 (all recipes) to the category count. Example: with 3
	/// categories, a selected 4 falls back to 0.
	/// </summary>
	public void CheckCategories()
	{
		mAvailableCategories.Clear();
		for (int i = 0; i < CraftData.mCraftCategories.Count; i++)
		{
			CraftingCategory craftingCategory = CraftData.mCraftCategories[i];
			if (CraftingManager.HasEligibleRecipes(WorldScript.mLocalPlayer, craftingCategory.recipes, mUseMode == UseMode.SelfCrafting, mSelectedModule, availableModulesLookup))
			{
				mAvailableCategories.Add(craftingCategory);
			}
		}
		Debug.Log(string.Format("Found {0} available categories", mAvailableCategories.Count));
		if (mnSelectedCategory >= mAvailableCategories.Count + 1)
		{
			mnSelectedCategory = 0;
		}
	}

	public void UpdateCategoryDisplay()
	{
		Crafting_Background_Blueprint_Tabs[0].cachedGameObject.SetActive(true);
		// Subtracting -10 raises the selected tab's depth by 10 so it draws in front of its
		// neighbours.
		Crafting_Background_Blueprint_Tabs[0].depth = mnTabDepth - ((mnSelectedCategory == 0) ? (-10) : 0);
		int j;
		// Tabs 1 to 10 show the first ten available categories; any category past ten gets no tab.
		for (j = 0; j < mAvailableCategories.Count; j++)
		{
			if (j >= 10)
			{
				break;
			}
			CraftingCategory craftingCategory = mAvailableCategories[j];
			Craft_Tab_Icons[j + 1].cachedGameObject.SetActive(true);
			Craft_Tab_Icons[j + 1].spriteName = craftingCategory.iconName;
			Crafting_Background_Blueprint_Tabs[j + 1].cachedGameObject.SetActive(true);
			Crafting_Background_Blueprint_Tabs[j + 1].depth = mnTabDepth - ((mnSelectedCategory == j + 1) ? (-10) : 0);
		}
		// Tabs past the last available category are hidden.
		for (; j < 10; j++)
		{
			Crafting_Background_Blueprint_Tabs[j + 1].cachedGameObject.SetActive(false);
			Craft_Tab_Icons[j + 1].cachedGameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Shows or hides every queue widget at once; self crafting passes false.
	/// </summary>
	private void ShowQueuePanel(bool active)
	{
		Craft_Arrow_Left_Button.cachedGameObject.SetActive(active);
		Craft_Arrow_Right_Button.cachedGameObject.SetActive(active);
		Automate_Button_On.cachedGameObject.SetActive(active);
		Craft_Amount_Label.cachedGameObject.SetActive(active);
		Loop_On.cachedGameObject.SetActive(active);
		QueueBackground.cachedGameObject.SetActive(active);
		Queue_Output_Icon.cachedGameObject.SetActive(active);
		Queue_PowerBar.cachedGameObject.SetActive(active);
		Queue_ProgressSlot_Icon.cachedGameObject.SetActive(active);
		Queue_ProgressSlot_Highlight.cachedGameObject.SetActive(active);
		Queue_ProcessingSlot_Label.cachedGameObject.SetActive(active);
		Queue_Progress_Label.cachedGameObject.SetActive(active);
		Queue_ProgressSlot_Count_Label.cachedGameObject.SetActive(active);
		for (int i = 0; i < QueueSlotSprite.Length; i++)
		{
			QueueSlotSprite[i].cachedGameObject.SetActive(active);
			QueueSlotCountLabel[i].cachedGameObject.SetActive(active);
		}
	}

	/// <summary>
	/// The running recipe takes precedence over the selected one for display. Icons and labels are
	/// rebuilt only when mbQueueDirty is set. The progress fill and power bar update on every call.
	/// </summary>
	private void UpdateQueuePanel()
	{
		CraftData mSelectedRecipe = mSelectedPlant.mSelectedRecipe;
		CraftData mCurrentRecipe = mSelectedPlant.mCurrentRecipe;
		CraftData craftData = mCurrentRecipe ?? mSelectedRecipe;
		if (mbQueueDirty)
		{
			if (craftData == null)
			{
				Queue_ProgressSlot_Icon.spriteName = "empty";
				Queue_ProgressSlot_Highlight.spriteName = "empty";
				Queue_Progress_Label.text = string.Empty;
				Queue_ProgressSlot_Count_Label.text = string.Empty;
				for (int j = 0; j < QueueSlotSprite.Length; j++)
				{
					QueueSlotSprite[j].spriteName = "empty";
					QueueSlotCountLabel[j].text = string.Empty;
				}
			}
			else
			{
				// Both recipes set and different means the plant is switching. A running recipe
				// with no selection means it is cancelling.
				if (mSelectedRecipe != null && mCurrentRecipe != null && mSelectedRecipe != mCurrentRecipe)
				{
					Queue_Progress_Label.text = "Switching";
				}
				else if (mSelectedRecipe == null && mCurrentRecipe != null)
				{
					Queue_Progress_Label.text = "Cancelling";
				}
				else
				{
					Queue_Progress_Label.text = CraftData.GetName(craftData);
				}
				Util.SetNGUIIcon(Queue_ProgressSlot_Icon, CraftData.GetIconName(craftData));
				Queue_ProgressSlot_Icon.color = CraftData.GetIconColor(craftData);
				Util.SetNGUIIcon(Queue_ProgressSlot_Highlight, CraftData.GetIconName(craftData));
				Color iconColor = CraftData.GetIconColor(craftData);
				// The highlight copy is drawn at half brightness, and its fillAmount sweeps over
				// it as progress.
				iconColor.r *= 0.5f;
				iconColor.g *= 0.5f;
				iconColor.b *= 0.5f;
				Queue_ProgressSlot_Highlight.color = iconColor;
				if (mSelectedPlant.mnRequestedAmount > 0)
				{
					Queue_ProgressSlot_Count_Label.text = string.Format("{0}x", mSelectedPlant.mnRequestedAmount);
				}
				else
				{
					Queue_ProgressSlot_Count_Label.text = string.Empty;
				}
				for (int k = 0; k < QueueSlotSprite.Length; k++)
				{
					// Slots past the recipe's cost count are blanked. Example: 3 costs leave slots
					// 3 to 5 empty.
					if (k >= craftData.Costs.Count)
					{
						QueueSlotSprite[k].spriteName = "empty";
						QueueSlotCountLabel[k].text = string.Empty;
						continue;
					}
					CraftCost craftCost = craftData.Costs[k];
					string iconName = CraftData.GetIconName(craftCost);
					string amountText = craftCost.Amount.ToString();
					Color costIconColor = CraftData.GetIconColor(craftCost);
					Color countColor = Color.white;
					// A count turns red only when no switch is under way and the plant reports
					// that cost as unavailable. mSelectedRecipeCostAvailable is indexed by cost
					// position.
					if ((mCurrentRecipe == mSelectedRecipe || mCurrentRecipe == null) && !mSelectedPlant.mSelectedRecipeCostAvailable[k])
					{
						countColor = Color.red;
					}
					Util.SetNGUIIcon(QueueSlotSprite[k], iconName);
					QueueSlotSprite[k].color = costIconColor;
					QueueSlotCountLabel[k].text = amountText;
					QueueSlotCountLabel[k].color = countColor;
				}
			}
			// The output hopper icon and count are redrawn in the same dirty pass as the recipe
			// slots.
			ItemBase mOutputHopper = mSelectedPlant.mOutputHopper;
			if (mOutputHopper == null)
			{
				Queue_Output_Icon.spriteName = "empty";
				Queue_ProcessingSlot_Label.text = string.Empty;
			}
			else
			{
				string outputIconName;
				int iconCount;
				Color outputIconColor;
				Util.GetIconAndCount(mOutputHopper, out outputIconName, out iconCount, out outputIconColor);
				Util.SetNGUIIcon(Queue_Output_Icon, outputIconName);
				Queue_Output_Icon.color = outputIconColor;
				Queue_ProcessingSlot_Label.text = iconCount.ToString();
			}
			mbQueueDirty = false;
		}
		if (craftData != null)
		{
			// Progress fraction. Example: a timer of 2.5 against a CraftTime of 10 fills 0.25 of
			// the highlight.
			Queue_ProgressSlot_Highlight.fillAmount = mSelectedPlant.mProgressTimer / craftData.CraftTime;
		}
		// Power bar fill is current power divided by maximum power.
		Queue_PowerBar.fillAmount = mSelectedPlant.mrCurrentPower / mSelectedPlant.mrMaxPower;
	}

	/// <summary>
	/// A new category clears the highlight, because the old index would point into a different
	/// list.
	/// </summary>
	private void SelectCategory(int index)
	{
		if (index != mnSelectedCategory)
		{
			mnSelectedCategory = index;
			UpdateCategoryDisplay();
			UpdateSearchResults();
			UpdateBlueprintList();
			SetBlueprintSlot(-1);
			Blueprints_Scroll_View.ResetPosition();
		}
	}

	/// <summary>
	/// Tier arrives 0-based, because ButtonClicked subtracts one from the button number. Changing
	/// the tier clears the highlight.
	/// </summary>
	public void SetTier(int Tier)
	{
		if ((ushort)Tier != mnCurrentTier)
		{
			Debug.Log("Setting to tier: " + Tier);
			mnCurrentTier = (ushort)Tier;
			UpdateSearchResults();
			UpdateBlueprintList();
			SetBlueprintSlot(-1);
			Blueprints_Scroll_View.ResetPosition();
		}
	}

	/// <summary>
	/// Highlights a result and fills the info and materials panels. An index past the list is
	/// ignored and nothing changes; -1 or less clears the info panel. Only the first five costs fit
	/// the slots. Any further costs are logged and do not affect the craft button.
	/// </summary>
	public void SetBlueprintSlot(int newHighlight)
	{
		if (newHighlight >= mSearchResults.Count)
		{
			return;
		}
		mnBluePrintHighlight = newHighlight;
		UpdateBlueprintList();
		if (mnBluePrintHighlight < 0)
		{
			ClearItemInfo();
			return;
		}
		CraftData craftData = mSearchResults[newHighlight];
		string descriptionText = string.Empty;
		if (!string.IsNullOrEmpty(craftData.Description))
		{
			// Notes about DLC ownership are appended after the description.
			descriptionText = descriptionText + craftData.Description + "\n";
		}
		if (CubeHelper.IsDapperDLCBlock(craftData.CraftableCubeType, craftData.CraftableCubeValue))
		{
			if (DLCOwnership.mbHasDapperDLC)
			{
				descriptionText = descriptionText + "Thank you for buying the Dapper DLC pack!";
			}
			else
			{
				descriptionText = descriptionText + "This requires the Dapper DLC pack!";
			}
		}
		if (CubeHelper.IsT4Block(craftData.CraftableCubeType, craftData.CraftableCubeValue) && !DLCOwnership.mbHasPatreon && !DLCOwnership.mbHasT4)
		{
			descriptionText += "This will require the Frozen Factory Expansion pack! (Coming soon!)";
		}
		ItemInfo_Description_Label.text = descriptionText;
		string titleText = CraftData.GetName(craftData);
		int craftedAmount = craftData.CraftedAmount;
		// A recipe that yields 4 shows its name followed by x4; a yield of 1 shows the bare name.
		if (craftedAmount > 1)
		{
			titleText = titleText + " x" + craftedAmount;
		}
		ItemInfo_Title_Label.text = titleText;
		Util.SetNGUIIcon(Info_Preview_Icon, CraftData.GetIconName(craftData));
		for (int i = 0; i < 5; i++)
		{
			Materials_Slot_Title_Label[i].text = string.Empty;
			Materials_Slot_Quantity_Label[i].text = string.Empty;
			Ingredients[i].spriteName = "empty";
		}
		int count = craftData.Costs.Count;
		bool canCraft = true;
		for (int j = 0; j < count; j++)
		{
			if (j >= 5)
			{
				Debug.Log("Can't display crafting cost: " + j);
				continue;
			}
			CraftCost cost = craftData.Costs[j];
			int heldCount = 0;
			// A non-zero cube type is counted as a cube. Otherwise an item type other than -1 is
			// counted as an item.
			if (cost.CubeType != 0)
			{
				heldCount = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(cost.CubeType, cost.CubeValue);
			}
			else if (cost.ItemType != -1)
			{
				heldCount = WorldScript.mLocalPlayer.mInventory.GetItemCount(cost.ItemType);
			}
			else
			{
				Debug.Log("Error, crafting item had neither CubeTypes nor Items?");
			}
			bool hasEnough = heldCount >= cost.Amount;
			string iconName = CraftData.GetIconName(cost);
			string name = CraftData.GetName(cost);
			string amountText = cost.Amount.ToString();
			// An unresearched cube material is masked and blocks crafting even when enough is
			// held.
			if (cost.CubeType != 0 && !WorldScript.mLocalPlayer.mResearch.IsKnown(cost.CubeType, cost.CubeValue))
			{
				iconName = "Unknown";
				name = "Unknown Material";
				amountText = "?";
				canCraft = false;
			}
			Util.SetNGUIIcon(Ingredients[j], iconName);
			Materials_Slot_Title_Label[j].text = name;
			// Shows held against needed, such as 3 / 5, which turns red because 3 is less than 5.
			Materials_Slot_Quantity_Label[j].text = heldCount + " / " + amountText;
			if (hasEnough)
			{
				Materials_Slot_Quantity_Label[j].color = Color.green;
				continue;
			}
			Materials_Slot_Quantity_Label[j].color = Color.red;
			canCraft = false;
		}
		// The craft button appears only when every shown cost is held and known.
		Craft_Button_On.gameObject.SetActive(canCraft);
	}

	/// <summary>
	/// True when every cost is held; an empty cost list gives true. Costs with an item type of 0 or
	/// more are checked as items and all others by cube type and value, which differs from the test
	/// SetBlueprintSlot uses for display.
	/// </summary>
	private bool AreMatsAvailable(CraftData lData)
	{
		for (int i = 0; i < lData.Costs.Count; i++)
		{
			CraftCost craftCost = lData.Costs[i];
			if (craftCost.ItemType >= 0)
			{
				if (WorldScript.mLocalPlayer.mInventory.GetItemCount(craftCost.ItemType) < craftCost.Amount)
				{
					return false;
				}
			}
			else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(craftCost.CubeType, craftCost.CubeValue) < craftCost.Amount)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// The instance is set before Init so it exists even if Init throws partway.
	/// </summary>
	private void Start()
	{
		instance = this;
		Init();
	}

	/// <summary>
	/// Empties the title, description, preview icon and all five material slots, and hides the
	/// craft button.
	/// </summary>
	private void ClearItemInfo()
	{
		ItemInfo_Title_Label.text = string.Empty;
		ItemInfo_Description_Label.text = string.Empty;
		Info_Preview_Icon.spriteName = "empty";
		for (int i = 0; i < 5; i++)
		{
			Materials_Slot_Title_Label[i].text = string.Empty;
			Materials_Slot_Quantity_Label[i].text = string.Empty;
			Ingredients[i].spriteName = "empty";
		}
		Craft_Button_On.gameObject.SetActive(false);
	}

	/// <summary>
	/// Builds mSearchResults in steps. It starts from all recipes or the selected category's
	/// recipes and keeps those eligible for the current tier, mode and module. A selected plant can
	/// narrow the list further. Last come the have-materials and name filters. It also shows only
	/// the tier buttons whose tiers appear in the results.
	/// </summary>
	private void UpdateSearchResults()
	{
		List<CraftData> categoryRecipes = CraftData.maCraftData;
		if (mnSelectedCategory > 0)
		{
			CraftingCategory craftingCategory = mAvailableCategories[mnSelectedCategory - 1];
			categoryRecipes = craftingCategory.recipes;
		}
		List<CraftData> eligibleRecipes = CraftingManager.GetEligibleRecipes(WorldScript.mLocalPlayer, categoryRecipes, mnCurrentTier, mUseMode == UseMode.SelfCrafting, mSelectedModule, availableModulesLookup);
		if (mSelectedPlant != null)
		{
			eligibleRecipes = mSelectedPlant.FilterAvailableRecipes(eligibleRecipes);
		}
		mbHaveMatsSelected = HaveMats_CheckBox.isChecked;
		// Matching is a case-insensitive substring test on the crafted name after trimming, so a
		// search for plate matches any name containing Plate.
		string searchText = (mSearchString ?? string.Empty).Trim().ToLower();
		bool isChecked = HaveMats_CheckBox.isChecked;
		// The copy into recipesCopy avoids changing eligibleRecipes while it is being enumerated.
		if (isChecked || searchText.Length > 0)
		{
			List<CraftData> recipesCopy = new List<CraftData>();
			recipesCopy.AddRange(eligibleRecipes);
			eligibleRecipes.Clear();
			foreach (CraftData item in recipesCopy)
			{
				if (isChecked && !AreMatsAvailable(item))
				{
					continue;
				}
				if (searchText.Length > 0 && !item.CraftedName.ToLower().Contains(searchText))
				{
					continue;
				}
				eligibleRecipes.Add(item);
			}
		}
		// Tiers are counted after every filter, so a tier button hides when search or materials
		// remove all of its recipes.
		for (int i = 0; i < 9; i++)
		{
			mTierPresent[i] = false;
		}
		for (int j = 0; j < eligibleRecipes.Count; j++)
		{
			mTierPresent[(int)eligibleRecipes[j].Tier] = true;
		}
		for (int k = 0; k < 9; k++)
		{
			Tier_Buttons[k].cachedGameObject.SetActive(mTierPresent[k]);
		}
		mSearchResults = eligibleRecipes;
	}

	/// <summary>
	/// Reuses an existing row or spawns a new one. Spawn places a new row by its index, so rows are
	/// expected to be requested in order.
	/// </summary>
	private BlueprintEntry GetBlueprintEntry(int index)
	{
		if (index < mCurrentEntries.Count)
		{
			return mCurrentEntries[index];
		}
		BlueprintEntry blueprintEntry = new BlueprintEntry();
		mCurrentEntries.Add(blueprintEntry);
		blueprintEntry.Spawn(this, index);
		return blueprintEntry;
	}

	/// <summary>
	/// Destroys rows from the end down to usedCount. Example: 8 rows and 5 results remove rows 7, 6
	/// and 5.
	/// </summary>
	private void DropSurplusEntries(int usedCount)
	{
		for (int index = mCurrentEntries.Count - 1; index >= usedCount; index--)
		{
			mCurrentEntries[index].Destroy();
			mCurrentEntries.RemoveAt(index);
		}
	}

	/// <summary>
	/// Rewrites each row from mSearchResults and then trims extra rows. The quantity shows how many
	/// of the crafted thing the player already holds. A recipe with neither an item nor a cube type
	/// gets a placeholder title.
	/// </summary>
	private void UpdateBlueprintList()
	{
		for (int i = 0; i < mSearchResults.Count; i++)
		{
			CraftData craftData = mSearchResults[i];
			if (craftData == null)
			{
				continue;
			}
			BlueprintEntry blueprintEntry = GetBlueprintEntry(i);
			string titleText = CraftData.GetName(craftData);
			if (craftData.CraftedAmount > 1)
			{
				titleText = titleText + " x" + craftData.CraftedAmount;
			}
			blueprintEntry.Blueprints_Slot_Title_Label.text = titleText;
			if (craftData.CraftableItemType >= 0)
			{
				blueprintEntry.Blueprints_Slot_Quantity_Label.text = WorldScript.mLocalPlayer.mInventory.GetItemCount(craftData.CraftableItemType).ToString();
			}
			else if (craftData.CraftableCubeType != 0)
			{
				blueprintEntry.Blueprints_Slot_Quantity_Label.text = WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(craftData.CraftableCubeType, craftData.CraftableCubeValue).ToString();
			}
			else
			{
				blueprintEntry.Blueprints_Slot_Title_Label.text = "Null Item Entry " + craftData.CraftedKey;
			}
			Util.SetNGUIIcon(blueprintEntry.Blueprints_Slot_Icon, CraftData.GetIconName(craftData));
			blueprintEntry.Blueprints_Slot_Icon.color = CraftData.GetIconColor(craftData);
			// Every row is gray except the highlighted one, which is white.
			blueprintEntry.Blueprints_Slot_Title_Label.color = Color.gray;
			if (i == mnBluePrintHighlight)
			{
				blueprintEntry.Blueprints_Slot_Title_Label.color = Color.white;
			}
		}
		DropSurplusEntries(mSearchResults.Count);
	}

	/// <summary>
	/// Polls the inputs every frame. Amount, loop checkbox and text are kept in step: an amount of
	/// 0 means loop, and unticking loop while the amount is 0 sets it to 10.
	/// </summary>
	private void Update()
	{
		if (mbEditingAmountTextBox)
		{
			int result;
			// Parses while typing, so the last valid number is kept while the text is invalid.
			if (int.TryParse(Craft_Amount_Input.text, out result))
			{
				mnAmount = result;
			}
			Loop_On_CheckBox.isChecked = mnAmount == 0;
			// When focus is lost, the text is reset to the last valid amount.
			if (!Craft_Amount_Input.selected)
			{
				mbEditingAmountTextBox = false;
				Craft_Amount_Input.text = mnAmount.ToString();
				Craft_Amount_Label.text = mnAmount.ToString();
			}
		}
		else if (Loop_On_CheckBox.isChecked)
		{
			if (mnAmount != 0)
			{
				mnAmount = 0;
				Craft_Amount_Input.text = mnAmount.ToString();
				Craft_Amount_Label.text = mnAmount.ToString();
			}
		}
		else if (mnAmount == 0)
		{
			mnAmount = 10;
			Craft_Amount_Input.text = mnAmount.ToString();
			Craft_Amount_Label.text = mnAmount.ToString();
		}
		// The search reruns on every change while typing and clears the highlight each time.
		if (mbEditingSearchTextBox && mSearchString != Search_Input.text)
		{
			mSearchString = Search_Input.text;
			UpdateSearchResults();
			UpdateBlueprintList();
			SetBlueprintSlot(-1);
			Blueprints_Scroll_View.ResetPosition();
			Search_Label.text = Search_Input.text;
		}
		// The have-materials checkbox is compared with the state stored by the last search, so a
		// toggle triggers exactly one refresh.
		if (mbHaveMatsSelected != HaveMats_CheckBox.isChecked)
		{
			UpdateSearchResults();
			UpdateBlueprintList();
			SetBlueprintSlot(-1);
			Blueprints_Scroll_View.ResetPosition();
		}
		// The first list waits for a local player. Until then, this return also skips the queue
		// update.
		if (!mbInit)
		{
			if (WorldScript.instance.localPlayerInstance == null)
			{
				return;
			}
			mnBluePrintHighlight = -1;
			mnCurrentTier = 0;
			ClearItemInfo();
			UpdateSearchResults();
			UpdateBlueprintList();
			Blueprints_Scroll_View.ResetPosition();
			mbInit = true;
		}
		if (mSelectedPlant != null)
		{
			UpdateQueuePanel();
		}
	}

	/// <summary>
	/// Logs a bad index but still reads the list, so -1 or an index past the end throws from the
	/// list indexer after the log.
	/// </summary>
	public CraftData GetCurrentBluePrintHighlight()
	{
		if (mnBluePrintHighlight < 0)
		{
			Debug.LogError("Can't get blueprint highlight of " + mnBluePrintHighlight + "!");
		}
		if (mnBluePrintHighlight >= mSearchResults.Count)
		{
			Debug.LogError("Can't get blueprint highlight of " + mnBluePrintHighlight + "!");
		}
		return mSearchResults[mnBluePrintHighlight];
	}

	/// <summary>
	/// Crafts the highlighted recipe from the player's inventory in this order: bounds check, DLC
	/// ownership, materials, grant the product, then remove the costs. Every failure returns before
	/// anything is removed. lbSilent mutes only the sounds and a log line, not the info text.
	/// </summary>
	public void DoCraft(bool lbSilent)
	{
		if (mnBluePrintHighlight >= mSearchResults.Count)
		{
			Debug.LogError("Can't craft item offset " + mnBluePrintHighlight + " because max was only " + mSearchResults.Count);
			if (!lbSilent)
			{
				AudioHUDManager.instance.HUDFail();
			}
			return;
		}
		CraftData craftData = mSearchResults[mnBluePrintHighlight];
		bool matsAvailable = AreMatsAvailable(craftData);
		// For DLC blocks, ownership is refreshed first. Without the DLC, the Steam overlay opens a
		// store page and crafting stops.
		if (CubeHelper.IsDapperDLCBlock(craftData.CraftableCubeType, craftData.CraftableCubeValue))
		{
			DLCOwnership.CheckDLC();
			if (!DLCOwnership.mbHasDapperDLC)
			{
				SteamFriends.ActivateGameOverlayToWebPage("http://store.steampowered.com/app/400400/");
				UIManager.instance.SetInfoText("Dapper DLC not present!", 5f);
				if (!lbSilent)
				{
					AudioHUDManager.instance.HUDFail();
				}
				return;
			}
		}
		if (!matsAvailable)
		{
			if (!lbSilent)
			{
				AudioHUDManager.instance.HUDFail();
			}
			UIManager.instance.SetInfoText("Lacking Materials to craft a " + CraftData.GetName(craftData), 1.8f);
			return;
		}
		if (craftData.CraftableCubeType != 0)
		{
			if (!WorldScript.mLocalPlayer.mResearch.IsKnown(craftData.CraftableCubeType, craftData.CraftableCubeValue))
			{
				// Crafting a cube the player has not researched grants its research.
				WorldScript.mLocalPlayer.mResearch.GiveResearch(craftData.CraftableCubeType, craftData.CraftableCubeValue);
			}
			if (WorldScript.mLocalPlayer.mInventory.CollectValue(craftData.CraftableCubeType, craftData.CraftableCubeValue, craftData.CraftedAmount))
			{
				PlayerStats.instance.SurvivalItemCrafted++;
				PlayerStats.instance.MarkStatsDirty();
			}
			else
			{
				UIManager.instance.SetInfoText("Inventory full!", 1.2f);
				if (!lbSilent)
				{
					AudioHUDManager.instance.HUDFail();
				}
				return;
			}
		}
		else if (craftData.CraftableItemType != -1)
		{
			ItemBase itemBase = ItemManager.SpawnItem(craftData.CraftableItemType);
			// A stack carries the whole yield in one item; other item types are spawned one per
			// unit below.
			if (itemBase.mType == ItemType.ItemStack)
			{
				(itemBase as ItemStack).mnAmount = craftData.CraftedAmount;
			}
			// Achievements are checked before the add, so they unlock even if the inventory then
			// refuses the item.
			CheckCraftAchievements(craftData.CraftableItemType);
			if (WorldScript.mLocalPlayer.mInventory.AddItem(itemBase))
			{
				if (itemBase.mType != ItemType.ItemStack)
				{
					// The first item was already added above, so the loop starts at 1. Example: a
					// yield of 3 adds two more.
					for (int i = 1; i < craftData.CraftedAmount; i++)
					{
						itemBase = ItemManager.SpawnItem(craftData.CraftableItemType);
						WorldScript.mLocalPlayer.mInventory.AddItem(itemBase);
					}
				}
				WorldScript.mLocalPlayer.mInventory.VerifySuitUpgrades();
				PlayerStats.instance.SurvivalItemCrafted++;
				PlayerStats.instance.MarkStatsDirty();
			}
			else
			{
				if (!lbSilent)
				{
					AudioHUDManager.instance.HUDFail();
				}
				return;
			}
		}
		else
		{
			Debug.LogError("Unable to craft, item has neither CubeType nor ItemType!");
		}
		if (!lbSilent)
		{
			Debug.Log("Player has now crafted " + PlayerStats.instance.SurvivalItemCrafted + " items");
		}
		if (!lbSilent)
		{
			AudioHUDManager.instance.CraftingVocal();
		}
		if (!lbSilent)
		{
			AudioHUDManager.instance.HUDClick();
		}
		UIManager.instance.SetInfoText("Crafted a " + CraftData.GetName(craftData), 1.2f);
		// Costs are removed only after the product is granted, and each one is checked against the
		// inventory again. During the survival tutorial's crafting step, every branch completes
		// that step.
		for (int j = 0; j < craftData.Costs.Count; j++)
		{
			CraftCost craftCost = craftData.Costs[j];
			if (craftCost.ItemType >= 0)
			{
				if (WorldScript.mLocalPlayer.mInventory.GetItemCount(craftCost.ItemType) >= craftCost.Amount)
				{
					Debug.LogWarning("Removing " + (int)craftCost.Amount + " " + ItemManager.GetItemName(craftCost.ItemType));
					WorldScript.mLocalPlayer.mInventory.RemoveItem(craftCost.ItemType, (int)craftCost.Amount);
					if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
					{
						SurvivalPlayerScript.TutorialSectionComplete();
					}
				}
				else if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
				{
					SurvivalPlayerScript.TutorialSectionComplete();
				}
			}
			else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCountValue(craftCost.CubeType, craftCost.CubeValue) >= craftCost.Amount)
			{
				WorldScript.mLocalPlayer.mInventory.RemoveValue(craftCost.CubeType, craftCost.CubeValue, (int)craftCost.Amount);
				if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
				{
					SurvivalPlayerScript.TutorialSectionComplete();
				}
			}
			else if (WorldScript.meGameMode == eGameMode.eSurvival && SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.CraftSomething)
			{
				SurvivalPlayerScript.TutorialSectionComplete();
			}
		}
		// Inventory counts changed, so the list and the info panel refresh with the same
		// highlight.
		UpdateSearchResults();
		SetBlueprintSlot(mnBluePrintHighlight);
	}

	/// <summary>
	/// Unlocks particular achievements for particular crafted item IDs.
	/// </summary>
	private void CheckCraftAchievements(int lnID)
	{
		if (lnID == 55)
		{
			Achievements.instance.UnlockAchievement(Achievements.eAchievements.eStartedT2, false);
		}
		if (lnID == 1000)
		{
			Achievements.instance.UnlockAchievement(Achievements.eAchievements.eSolarMK2, false);
		}
		if (lnID == 1002)
		{
			Achievements.instance.UnlockAchievement(Achievements.eAchievements.eHeaterMK2, false);
		}
	}

	/// <summary>
	/// Submit handler for the amount box. Invalid text brings back the previous amount. A negative
	/// number becomes 0, which Update treats as loop mode.
	/// </summary>
	private void OnSubmitAmount(string input)
	{
		mbEditingAmountTextBox = false;
		int result = mnAmount;
		if (!int.TryParse(input, out result))
		{
			Craft_Amount_Input.text = mnAmount.ToString();
			Craft_Amount_Label.text = mnAmount.ToString();
		}
		else
		{
			if (result < 0)
			{
				result = 0;
			}
			mnAmount = result;
			Craft_Amount_Label.text = mnAmount.ToString();
		}
	}

	/// <summary>
	/// Search changes are handled by polling in Update.
	/// </summary>
	private void OnSubmitSearch(string input)
	{
	}

	/// <summary>
	/// Records which text box has focus so Update and Hide can react. Both boxes are checked
	/// because either one may be the selected box.
	/// </summary>
	private void OnInputSelect()
	{
		if (Craft_Amount_Input.selected)
		{
			UIManager.EditingTextField(Craft_Amount_Input);
			mbEditingAmountTextBox = true;
		}
		if (Search_Input.selected)
		{
			UIManager.EditingTextField(Search_Input);
			mbEditingSearchTextBox = true;
		}
	}

	/// <summary>
	/// Routes clicks by widget name. Numbered names are parsed between a known prefix and suffix
	/// and turned into 0-based indexes. Example: Craft_Tab4_Icon gives 3, Tier2_Button gives 1, and
	/// Module1_Off_Button gives 0, meaning no module. Row names keep Spawn's 0-based suffix, so
	/// Blueprint_Slot_Background5 is row 5 without subtracting. The up and down blueprint arrows do
	/// nothing.
	/// </summary>
	private void ButtonClicked(string name)
	{
		if (name.Equals("Blueprint_Button_Up", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		if (!name.Equals("Blueprint_Button_Down", StringComparison.OrdinalIgnoreCase))
		{
			if (name.Equals("Automate_Button_On", StringComparison.OrdinalIgnoreCase))
			{
				// Automating needs a plant and a highlighted recipe. The current amount is sent,
				// which is 0 while the loop box is ticked.
				if (mSelectedPlant != null && mnBluePrintHighlight >= 0)
				{
					int amount = mnAmount;
					CraftData currentBluePrintHighlight = GetCurrentBluePrintHighlight();
					if (currentBluePrintHighlight != null && SetRecipe(WorldScript.mLocalPlayer, mSelectedPlant, currentBluePrintHighlight.Key, amount))
					{
						AudioHUDManager.instance.HUDIn();
					}
				}
				return;
			}
			if (name.Equals("Queue_Output_Icon", StringComparison.OrdinalIgnoreCase))
			{
				if (mSelectedPlant != null)
				{
					ItemBase mOutputHopper = mSelectedPlant.mOutputHopper;
					// Output is taken only when the hopper holds something; the pickup sound plays
					// only on success.
					if (mOutputHopper != null && ExtractAutomatedOutput(WorldScript.mLocalPlayer, mSelectedPlant))
					{
						AudioHUDManager.instance.OrePickup();
					}
				}
				return;
			}
			if (name.Equals("Queue_ProgressSlot_Icon", StringComparison.OrdinalIgnoreCase))
			{
				if (mSelectedPlant != null)
				{
					ClearAutomatedRecipe(mSelectedPlant);
				}
				return;
			}
			if (name.StartsWith("Module"))
			{
				int index = int.Parse(name.Substring("Module".Length, name.Length - "Module".Length - "_Off_Button".Length)) - 1;
				SelectModule(index);
				return;
			}
			if (name.StartsWith("Craft_Tab"))
			{
				int index2 = int.Parse(name.Substring("Craft_Tab".Length, name.Length - "Craft_Tab".Length - "_Icon".Length)) - 1;
				SelectCategory(index2);
				return;
			}
			if (name.StartsWith("Tier"))
			{
				int tier = int.Parse(name.Substring("Tier".Length, name.Length - "Tier".Length - "_Button".Length)) - 1;
				SetTier(tier);
				return;
			}
			if (name.StartsWith("Blueprint_Slot_Background"))
			{
				int newHighlight = int.Parse(name.Substring("Blueprint_Slot_Background".Length, name.Length - "Blueprint_Slot_Background".Length));
				SetBlueprintSlot(newHighlight);
				return;
			}
		}
	}

	/// <summary>
	/// A middle click on a material icon opens help for that cost. Example: Materials_Slot#2_Icon
	/// gives cost index 1.
	/// </summary>
	private void ButtonMiddleClicked(string name)
	{
		Debug.Log("Crafting Panel middle clicked: " + name);
		if (name.StartsWith("Materials_Slot#"))
		{
			int index = int.Parse(name.Substring("Materials_Slot#".Length, name.Length - "Materials_Slot#".Length - "_Icon".Length)) - 1;
			JumpToHelp(index);
		}
	}

	/// <summary>
	/// Help opens only for costs that are items or researched cubes. The crafting panel is hidden
	/// before the help panel is shown.
	/// </summary>
	private void JumpToHelp(int index)
	{
		Debug.Log("Attempting to open help for material index: " + index);
		if (mnBluePrintHighlight != -1)
		{
			CraftData craftData = mSearchResults[mnBluePrintHighlight];
			if (craftData != null && craftData.Costs != null && craftData.Costs.Count > index)
			{
				CraftCost craftCost = craftData.Costs[index];
				if (craftCost.CubeType == 0 || WorldScript.mLocalPlayer.mResearch.IsKnown(craftCost.CubeType, craftCost.CubeValue))
				{
					Hide();
					UIManager.instance.mHelpPanel.ShowMaterial(craftCost.Key);
				}
			}
		}
	}

	/// <summary>
	/// Called with a plant whose state changed. The queue is redrawn only if that plant is the one
	/// on screen.
	/// </summary>
	public void MarkDirty(ManufacturingPlant plant)
	{
		if (mSelectedPlant == plant)
		{
			mbQueueDirty = true;
		}
	}

	/// <summary>
	/// Moves a plant's finished output to a player. Only the local player's inventory is filled
	/// here, and only if the output fits; for any other player, the hopper is cleared without
	/// adding anything. A client sends TakeOutput so the server repeats the action.
	/// </summary>
	public static bool ExtractAutomatedOutput(Player player, ManufacturingPlant plant)
	{
		ItemBase mOutputHopper = plant.mOutputHopper;
		if (mOutputHopper == null)
		{
			return false;
		}
		if (player == WorldScript.mLocalPlayer)
		{
			if (!WorldScript.mLocalPlayer.mInventory.CanFit(mOutputHopper))
			{
				return false;
			}
			WorldScript.mLocalPlayer.mInventory.AddItem(mOutputHopper);
		}
		plant.ClearOutputHopper();
		if (!WorldScript.mbIsServer)
		{
			NetworkManager.instance.SendInterfaceCommand("CraftingPanelLabel", "TakeOutput", null, null, plant, 0f);
		}
		mbQueueDirty = true;
		return true;
	}

	/// <summary>
	/// Applies a recipe and amount to the plant. On a client it also forwards them as amount, x,
	/// key; for example, 12 and Abc give 12xAbc. Returns true in every case.
	/// </summary>
	public static bool SetRecipe(Player player, ManufacturingPlant plant, string recipeKey, int amount)
	{
		CraftData craftData = CraftData.SearchForCraftData(recipeKey, CraftData.maCraftData);
		plant.SetSelectedRecipe(craftData, amount);
		mbQueueDirty = true;
		if (!WorldScript.mbIsServer)
		{
			string payload = amount + "x" + recipeKey;
			NetworkManager.instance.SendInterfaceCommand("CraftingPanelLabel", "SetRecipe", payload, null, plant, 0f);
		}
		return true;
	}

	/// <summary>
	/// A null plant is ignored. Otherwise the recipe is cleared, the queue is marked for redraw,
	/// and a client tells the server.
	/// </summary>
	public static void ClearAutomatedRecipe(ManufacturingPlant plant)
	{
		if (plant != null)
		{
			plant.ClearSelectedRecipe();
			mbQueueDirty = true;
			if (!WorldScript.mbIsServer)
			{
				NetworkManager.instance.SendInterfaceCommand("CraftingPanelLabel", "ClearRecipe", null, null, plant, 0f);
			}
		}
	}

	/// <summary>
	/// Server side of the three commands. A SetRecipe payload is checked before use: the separator
	/// must come after at least one character, the amount must parse and not be negative, and the
	/// key must name a known recipe. Example: 12xAbc splits at index 2 into 12 and Abc. Unknown
	/// commands and rejected payloads change nothing, but a response is still returned.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		ManufacturingPlant manufacturingPlant = nic.target as ManufacturingPlant;
		switch (nic.command)
		{
		case "SetRecipe":
		{
			if (manufacturingPlant == null || nic.payload == null)
			{
				break;
			}
			// IndexOf finds the first x, and the amount digits never contain one, so a key that
			// contains x still parses correctly.
			int separatorIndex = nic.payload.IndexOf("x");
			if (separatorIndex <= 0)
			{
				break;
			}
			int amount;
			if (!int.TryParse(nic.payload.Substring(0, separatorIndex), out amount) || amount < 0)
			{
				break;
			}
			string recipeKey = nic.payload.Substring(separatorIndex + 1, nic.payload.Length - separatorIndex - 1);
			if (CraftData.SearchForCraftData(recipeKey, CraftData.maCraftData) == null)
			{
				break;
			}
			SetRecipe(player, manufacturingPlant, recipeKey, amount);
			break;
		}
		case "TakeOutput":
			if (manufacturingPlant != null)
			{
				ExtractAutomatedOutput(player, manufacturingPlant);
			}
			break;
		case "ClearRecipe":
			ClearAutomatedRecipe(manufacturingPlant);
			break;
		}
		// entity is null when the command's target is not a plant.
		return new NetworkInterfaceResponse
		{
			entity = manufacturingPlant,
			inventory = player.mInventory
		};
	}
}
