/*
 * Tracks a single item drag between UI slots. StartDrag records the source collider name, item and
 * removal delegate. UnityUpdate, which the owner must call each frame, moves a translucent icon
 * with the mouse and, on mouse-up, sends OnRelease to any hovered object other than the source.
 * Slots then call CheckDragEnd or CheckClick with their own collider name: releasing on a
 * different slot hands over the item, while the source slot treats a quick release as a click. A
 * background net object cancels the drag when it is released on.
 */
using System;
using UnityEngine;

using DragRemoveItem = DragAndDropManager.DragRemoveItem;

public class DragAndDropManager  {

    /// <summary>
    /// Set by the constructor, so the most recently built manager is the one used.
    /// </summary>
    public static DragAndDropManager instance;
    public static readonly Color DRAG_ICON_COLOR = new Color(1f, 1f, 1f, .5f);
    /// <summary>
    /// Seconds after StartDrag within which releasing on the source slot counts as a click rather
    /// than a cancel.
    /// </summary>
    public const float MAX_CLICK_DELAY = 1.0f;

    // drag reporoting
    public static bool mbDragging;
    /// <summary>
    /// Time.time when the drag began, compared against MAX_CLICK_DELAY.
    /// </summary>
    private float mDragStartTime;

    // visuals
    private UISprite mDragSprite;
    /// <summary>
    /// Name of the slot that started the drag. Slots are matched by GameObject name, so two slots
    /// sharing a name count as the same one.
    /// </summary>
    private string mCurrentDragColliderName;
    private ItemBase mCurrentDragItem;
    private DragRemoveItem mCurrentRemoveDelegate;
    private GameObject mBackgroundNet;
    //-------------------------------------------------------------------------------------------------

	public DragAndDropManager (UISprite dragSprite, GameObject backgroundNet) {
        instance = this;
        mbDragging = false;
        mDragSprite = dragSprite;
        mDragSprite.color = DRAG_ICON_COLOR;
        mDragSprite.cachedGameObject.SetActive(false);
        mBackgroundNet = backgroundNet;
        mBackgroundNet.SetActive(false);
	}
    //-------------------------------------------------------------------------------------------------

    /// <summary>
    /// Handles Drag Sprite tracking. Every unity update.
    /// </summary>
    public void UnityUpdate()
    {
        //Every frame: Drag Icon Tracking. 
        if (mbDragging)
        {
            // listen for hover after a mouse up
            if (Input.GetMouseButtonUp(0))
            {
                GameObject go = UICamera.hoveredObject;
                if (go != null)
                {
                    string name = UICamera.hoveredObject.name;
                    if (!name.Equals(mCurrentDragColliderName))
                    {
                        UICamera.hoveredObject.SendMessage("OnRelease", SendMessageOptions.DontRequireReceiver);
                    }
                }
            }

            // keep moving item sprite with mouse position
            Vector3 mousePosition = Input.mousePosition;
            // Converts the mouse screen position through the UI camera so the icon follows the
            // cursor.
            Vector3 sPos = UICamera.currentCamera.ScreenToWorldPoint(mousePosition);
            mDragSprite.cachedTransform.position = sPos;
        }
        else
        {
            // When not dragging, the icon is hidden.
            if (mDragSprite.cachedGameObject.activeSelf)
                mDragSprite.cachedGameObject.SetActive(false);
        }
    }
    //-------------------------------------------------------------------------------------------------

    public void UpdateDragSprite(ItemBase item)
    {
        mDragSprite.cachedGameObject.SetActive(true);

        // Items the local player has not researched show the "Unknown" sprite. Cube stacks, marked
        // by mnItemID -1, use the terrain icon plus a paint tint when their type is colorised;
        // other items use their entry's sprite.
        string spriteName = "Unknown";
        Color col = Color.white;
        bool hidden = !WorldScript.mLocalPlayer.mResearch.IsKnown(item);
        if (!hidden)
        {
            if (item.mnItemID == -1)
            {
                ItemCubeStack s = item as ItemCubeStack;
                if (s != null)
                {
                    spriteName = TerrainData.GetIconNameForValue(s.mCubeType, s.mCubeValue);
                    if (CubeHelper.IsColorised(s.mCubeType))
                    {
                        col = PlayerPainter.FromValue(s.mCubeValue);
                    }
                }
            }
            else
            {
                spriteName = ItemEntry.mEntries[item.mnItemID].Sprite;
            }
        }

		Util.SetNGUIIcon(mDragSprite, spriteName);
		mDragSprite.color = col;
    }

    /// <summary>
    /// Only one drag may run at a time. Callers must check mbDragging first, since a second call
    /// throws.
    /// </summary>
    public void StartDrag(string colliderName, ItemBase selectedItem, DragRemoveItem removeDelegate)
    {
        Debug.Log("Start Drag");

        if (!mbDragging)
        {
            mDragStartTime = Time.time;
            mCurrentDragColliderName = colliderName;
            mCurrentDragItem = selectedItem;
            mCurrentRemoveDelegate = removeDelegate;
            mbDragging = true;

            UpdateDragSprite(selectedItem);
        }
        else
        {
            throw new AssertException("Already dragging! check DragAndDropManager.mbDragging before calling StartDrag");
        }
    }

    /// <summary>
    /// Called by a slot on release. The source slot returns false: a release within MAX_CLICK_DELAY
    /// keeps the drag going, and a later one cancels it. Any other slot ends the drag, receives the
    /// item and removal delegate, and returns true. With no drag running, it returns false with
    /// null outputs.
    /// </summary>
    public bool CheckDragEnd(string colliderName, out ItemBase returnItem, out DragRemoveItem removeDelegate)
    {
        Debug.Log("Check Drag End");

        returnItem = null;
        removeDelegate = null;
        // dragging logic
        if(mbDragging)
        {
            if(mCurrentDragColliderName.Equals(colliderName))
            {
                // dont want to cancel when clicking
                if (Time.time - mDragStartTime > MAX_CLICK_DELAY)
                {
                    CancelDrag();
                }
                return false;
            }
            else
            {
                mbDragging = false;
                removeDelegate = mCurrentRemoveDelegate;
                returnItem = mCurrentDragItem;
                mCurrentDragItem = null;
                mCurrentRemoveDelegate = null;
                mCurrentDragColliderName = null;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when not dragging, or when the release is on the source slot within MAX_CLICK_DELAY.
    /// For example, 0.4 seconds after StartDrag on the same slot is a click, but 1.5 seconds is
    /// not.
    /// </summary>
    public bool CheckClick(string colliderName)
    {
        Debug.Log("Check Click");

        if (!mbDragging)
        {
            return true;
        }
        else
        {
            if(!mCurrentDragColliderName.Equals(colliderName))
            {
                return false;
            }
            else
            {
                if (Time.time - mDragStartTime > MAX_CLICK_DELAY)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Clears the drag state without moving any item; the icon is hidden on the next UnityUpdate.
    /// </summary>
    public void CancelDrag()
    {
        if (mbDragging)
        {
            mbDragging = false;
            mCurrentDragItem = null;
            mCurrentRemoveDelegate = null;
            mCurrentDragColliderName = null;
        }
    }

    public void EnableDragBackground()
    {
        mBackgroundNet.SetActive(true);
    }

    public void DisableDragBackground()
    {
        mBackgroundNet.SetActive(false);
    }

    /// <summary>
    /// Reached through DragBackgroundNetScript's OnRelease, which UnityUpdate sends when the mouse
    /// goes up over the background net.
    /// </summary>
    public void HandleBackgroundMouseUp()
    {
        Debug.Log("background mouse up");
        CancelDrag();
    }

    /// <summary>
    /// Signature passed in with a drag and handed to the drop slot by CheckDragEnd.
    /// </summary>
    public delegate bool DragRemoveItem(ItemBase originalItem, ItemBase swapItem);
}
