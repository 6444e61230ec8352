/*
 * Handles NGUI input on an item icon in a machine window, acting only while the pointer is over it
 * and the split panel is closed. Pressing starts a drag with the item GetDragItem returns for this
 * icon's name, and RemoveItem is handed over as the callback that takes the item from here.
 * Releasing first treats the release as a click when DragAndDropManager says so, then checks
 * whether a drag ended on this icon. If it did, the panel gets the dragged item and the source's
 * remove delegate.
 */
using UnityEngine;
 
public class GenericMachineIconScript : MonoBehaviour
{
    private bool mbHover;
    private GameObject cachedGameObject;
 
    void Start()
    {
        cachedGameObject = gameObject;
    }
 
    /// <summary>
    /// A release is handled the same way as a press ending.
    /// </summary>
    void OnRelease()
    {
        OnPress(false);
    }
 
    void OnPress(bool isPressed)
    {
        // The icon ignores input while the split panel is open.
        if (UIManager.instance.mSplitPanel.gameObject.activeSelf)
            return;
 
        if (mbHover) {
            if (isPressed) {
                // Only one drag at a time, and an icon with no item (null) starts none.
                if (DragAndDropManager.mbDragging == false) {
                    ItemBase dragItem = GenericMachinePanelScript.instance.GetDragItem(cachedGameObject.name);
 
                    if (dragItem != null)
                        DragAndDropManager.instance.StartDrag(cachedGameObject.name,dragItem,RemoveItem);
                }
            } else {
                // If the click is handled (true), the drag is cancelled, so a click does not also
                // count as a drop.
                if (DragAndDropManager.instance.CheckClick(cachedGameObject.name)) {
                    bool clicked = false;
                    if (UICamera.currentTouchID == -1)
                        clicked = GenericMachinePanelScript.instance.ButtonClicked(cachedGameObject.name);
                    if (UICamera.currentTouchID == -2)
                        clicked = GenericMachinePanelScript.instance.ButtonRightClicked(cachedGameObject.name);
                    if (UICamera.currentTouchID == -3)
                        clicked = GenericMachinePanelScript.instance.ButtonMiddleClicked(cachedGameObject.name);
 
                    if (clicked)
                        DragAndDropManager.instance.CancelDrag();
                }
 
                ItemBase item;
                DragAndDropManager.DragRemoveItem removeDelegate;
                // Runs after the click check, with the item and remove callback from whichever
                // icon started the drag.
                if (DragAndDropManager.instance.CheckDragEnd(cachedGameObject.name,out item,out removeDelegate))
                    GenericMachinePanelScript.instance.HandleItemDrag(cachedGameObject.name,item,removeDelegate);
            }
        }
    }
 
    /// <summary>
    /// Called by the drag manager later, and adds this icon's name so the panel knows which slot to
    /// change.
    /// </summary>
    private bool RemoveItem(ItemBase originalItem,ItemBase swapitem)
    {
        return GenericMachinePanelScript.instance.RemoveItem(cachedGameObject.name,originalItem,swapitem);
    }
 
    void OnHover(bool isOver)
    {
        mbHover = isOver;
        if (isOver)
            GenericMachinePanelScript.instance.ButtonEnter(cachedGameObject.name);
        else
            GenericMachinePanelScript.instance.ButtonLeave(cachedGameObject.name);
    }
}
