/*
 * Hosts the one on-screen panel that shows a machine's window. TryShow looks up a
 * BaseMachineWindow by the entity's type, closes any open window and spawns the new one. Update
 * then rebuilds the window when mbDirty is set and updates it every frame. Button, drag and item
 * calls from the UI are passed to currentWindow together with targetEntity. The panel and its
 * background move as a pair so they sit beside the inventory panel while it shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class GenericMachinePanelScript : MonoBehaviour
{
	public const float GENERIC_MACHINE_WIDTH = 408;
	
	/// <summary>
	/// Set once in Awake; a second panel throws instead of replacing it.
	/// </summary>
	public static GenericMachinePanelScript instance;

    public GameObject Background_Panel;
	public GameObject Scroll_Bar;

    public GameObject Source_Holder;
    public GameObject Content_Holder;
    public GameObject Label_Holder;
    public GameObject Icon_Holder;
    public GameObject Content_Icon_Holder;


	[HideInInspector]
	public bool mbDirty;
	private UILabel Generic_Machine_Title_Label;
	private GenericMachineManager manager;
	private bool mbInventoryShowing = false;
	private Vector3 mStartPos;
	private Vector3 mBackgroundStartPos;
	
	[HideInInspector]
	public SegmentEntity targetEntity;
	
	[HideInInspector]
	public BaseMachineWindow currentWindow;
	
	void Awake()
	{
		if(instance != null)
			throw new AssertException("Reloading not implemented!");
		
		instance = this;
	}
	// Use this for initialization
	void Start () 
	{
		Generic_Machine_Title_Label = FindChildren.FindChild(this.gameObject, "Generic_Machine_Title_Label").GetComponent<UILabel>();
		
		manager = new GenericMachineManager(this);
		// These start positions are the base that RepositionWindow offsets from and returns to.
		mStartPos = this.gameObject.transform.localPosition;
		mBackgroundStartPos = Background_Panel.transform.localPosition;
		
		Source_Holder.SetActive(false);
		Icon_Holder.SetActive(false);
		// The panel starts hidden and is only activated by TryShow or Reshow.
		gameObject.SetActive(false);
		Background_Panel.SetActive(false);
		
		HandbookManager.RegisterContextHandler(ContextualHelpHandler);
	}
	
	/// <summary>
	/// Supplies handbook help for the open window, or an empty list when no window is open or the
	/// window returns null.
	/// </summary>
	List<HandbookContextEntry> ContextualHelpHandler()
	{
		if(currentWindow != null)
		{
			List<HandbookContextEntry> entries = currentWindow.GetContextualHelp(targetEntity);
			if(entries != null)
				return entries;
		}
		
		return new List<HandbookContextEntry>();
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Set from outside to request a rebuild: the old contents are cleared before SpawnWindow
		// draws them again.
		if(mbDirty)
		{
			manager.ClearWindow();
			
			currentWindow.SpawnWindow(targetEntity);
			
			mbDirty = false;
		}
		
		// currentWindow is read without a null check, so the panel should only be active while a
		// window is open.
		currentWindow.UpdateMachine(targetEntity);
	}
	
	public void HideInventory()
	{
		mbInventoryShowing = false;
		
		RepositionWindow();
	}
	
	public void ShowInventory()
	{
		mbInventoryShowing = true;
		
		RepositionWindow();
	}
	
	void RepositionWindow()
	{
		if (mbInventoryShowing)
		{
			// While the inventory shows, both panel and background shift right by 684 plus the
			// inventory panel's machine offset; with a zero offset, a start x of 0 becomes 684.
			Vector3 offset = new Vector3(684f,0,0)+InventoryPanelScript.mMachineOffset;
			this.gameObject.transform.localPosition = mStartPos+offset;
			Background_Panel.transform.localPosition = mBackgroundStartPos+offset;
		}
		else 
		{
			this.gameObject.transform.localPosition = mStartPos;
			Background_Panel.transform.localPosition = mBackgroundStartPos;
		}
	}
	
	public bool TryShow(SegmentEntity targetEntity)
	{
		BaseMachineWindow window;
		// An entity type with no registered window returns false and leaves any open window as it
		// was.
		if (!manager.windows.TryGetValue(targetEntity.mType, out window)) {
			return false;
		}
		// The old window is closed against the old target before targetEntity is replaced.
		if (currentWindow != null) {
			currentWindow.OnClose(this.targetEntity);
			manager.ClearWindow();
		}
		gameObject.SetActive(true);
		Background_Panel.SetActive(true);
		RepositionWindow();
		this.targetEntity = targetEntity;
		currentWindow = window;
		currentWindow.SpawnWindow(targetEntity);
		return true;
	}
	
	public void Hide()
	{
		UIManager.RemoveUIRules("Machine");
		
		currentWindow.OnClose(targetEntity);
		
		// Resetting the scroll bar makes the next window open at the top.
		Scroll_Bar.GetComponent<UIScrollBar>().scrollValue =0;

		targetEntity = null;
		
		currentWindow = null;
		
		mbInventoryShowing = false;
		
		manager.ClearWindow();
		
		gameObject.SetActive(false);
		Background_Panel.SetActive(false);
	}
	
	//  As Hide, but don't clear any entities. Just temporarily hide everything as we 
	//  go to the Help System
	public void HideOnHelp()
	{
		gameObject.SetActive(false);
		Background_Panel.SetActive(false);
	}
	
	/// <summary>
	/// Undoes HideOnHelp; the window and target were kept, so nothing is respawned.
	/// </summary>
	public void Reshow()
	{
		gameObject.SetActive(true);
		Background_Panel.SetActive(true);
	}

    public void ButtonDown(string name)
    {
		currentWindow.ButtonDown(name, targetEntity);
    }

    public bool ButtonClicked(string name)
    {
        return currentWindow.ButtonClicked(name, targetEntity);
    }
	
    public bool ButtonRightClicked(string name)
    {
        return currentWindow.ButtonRightClicked(name, targetEntity);
    }

	public bool ButtonMiddleClicked(string name)
	{
		return currentWindow.ButtonMiddleClicked(name, targetEntity);
	}

    public void SetTitle(string title)
    {
        Generic_Machine_Title_Label.text = title;
    }

    public void ButtonEnter(string name)
    {
        currentWindow.ButtonEnter(name, targetEntity);
    }

    public void ButtonLeave(string name)
    {
		currentWindow.ButtonLeave(name, targetEntity);
    }

    public ItemBase GetDragItem(string name)
    {
		return currentWindow.GetDragItem(name, targetEntity);
	}

    public void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate)
    {
		currentWindow.HandleItemDrag(name, draggedItem, dragDelegate, targetEntity);
	}

    public bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem)
    {
        return currentWindow.RemoveItem(name, originalItem, swapitem, targetEntity);
    }
}
