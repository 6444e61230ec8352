/*
 * Abstract base for the logic behind one machine's window, with each hook given the entity being
 * viewed. Every hook has a do-nothing default: buttons and removals report false, drags supply no
 * item and help is an empty list. Subclasses override only the events they use and tell controls
 * apart by the name string passed in.
 */
using System.Collections.Generic;
public abstract class BaseMachineWindow
{
	/// <summary>
	/// Shared manager object used to set up the window, starting with its title.
	/// </summary>
	public GenericMachineManager manager;
	
	public virtual void SpawnWindow(SegmentEntity targetEntity)
    {
        // Default title for subclasses that do not set their own.
        manager.SetTitle("Untitled");
    }
 
    public virtual void OnClose(SegmentEntity targetEntity){}
 
    public virtual void UpdateMachine(SegmentEntity targetEntity){}
 
    public virtual List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
    {
        return new List<HandbookContextEntry>();
    }
 
    public virtual void ButtonDown(string name,SegmentEntity targetEntity){}
    /// <summary>
    /// The three click hooks return false by default, meaning no click was handled.
    /// </summary>
    public virtual bool ButtonClicked(string name,SegmentEntity targetEntity){return false;}
    public virtual bool ButtonRightClicked(string name,SegmentEntity targetEntity){return false;}
    public virtual bool ButtonMiddleClicked(string name,SegmentEntity targetEntity){return false;}
    public virtual void ButtonEnter(string name,SegmentEntity targetEntity){}
    public virtual void ButtonLeave(string name,SegmentEntity targetEntity) {}
 
    public virtual ItemBase GetDragItem(string name,SegmentEntity targetEntity)
    {
        return null;
    }
 
    public virtual void HandleItemDrag(string name,ItemBase draggedItem,DragAndDropManager.DragRemoveItem dragDelegate,SegmentEntity targetEntity){}
    /// <summary>
    /// Default refuses every removal or swap by returning false.
    /// </summary>
    public virtual bool RemoveItem(string name,ItemBase originalItem,ItemBase swapitem,SegmentEntity targetEntity)
    {
        return false;
    }
	
}
