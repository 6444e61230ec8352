/*
 * Runs a modal panel that divides one item stack between a source slot and a target slot in the
 * local player's inventory. Show records both slots, sums their counts into totalCount and opens
 * with the right-hand text input focused. While mbEditingRightTextBox is set, Update parses the
 * typed number each frame and mirrors it onto the left label and the slider, then clamps it once
 * focus leaves; slider moves count only outside that mode. Accept is reached from the accept
 * button or by submitting the field, and it writes splitAmount to the target and the remainder to
 * the source.
 */
using UnityEngine;

public class ItemSplitPanelScript : MonoBehaviour
{
    /// <summary>
    /// Upper bound on slider steps; small stacks get one step per possible count instead (see
    /// Show).
    /// </summary>
    public const int MAX_SLIDER_STEPS = 30;
    /// <summary>
    /// Cap applied to any typed or slider-derived amount before it is stored in splitAmount.
    /// </summary>
    public const int MAX_SPLIT_AMOUNT = 100000;

    public UILabel Item_Split_Left_Label;
    public UILabel Item_Split_Right_Label;
    public UIInput Item_Split_Right_Input;
    public UISprite Item_Split_Preview;
    public UISlider Split_Slider;

    ItemBase sourceItem;
    ItemBase targetItem;

    int sourceX;
    int sourceY;

    int targetX;
    int targetY;

    /// <summary>
    /// Combined count of the source and target stacks, fixed in Show; the left label shows
    /// totalCount minus splitAmount.
    /// </summary>
    int totalCount;

    /// <summary>
    /// Count destined for the target slot; the source keeps totalCount minus this.
    /// </summary>
    int splitAmount;

    /// <summary>
    /// True while the right text field owns the value; Update and OnSliderChange branch on it so
    /// typing and slider input don't compete.
    /// </summary>
    bool mbEditingRightTextBox;

    // Use this for initialization
    void Start()
    {
        // The panel starts hidden and is made active only by Show.
        gameObject.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        // Focus just left the text field: clamp to 0..totalCount, so typing 250 with totalCount
        // 120 becomes 120 and the left label shows 0, then resync the slider and leave edit mode.
        if (mbEditingRightTextBox && !Item_Split_Right_Input.selected)
        {
            if (splitAmount < 0) splitAmount = 0;
            if (splitAmount > totalCount) splitAmount = totalCount;

            Item_Split_Right_Label.text = splitAmount.ToString();
            int reverseValue = totalCount - splitAmount;
            Item_Split_Left_Label.text = reverseValue.ToString();
            UpdateSlider();
            mbEditingRightTextBox = false;
        }
        else if (mbEditingRightTextBox)
        {
            string text = Item_Split_Right_Input.text;

            int val = splitAmount;
            // Unparseable text, such as an empty field mid-edit, leaves splitAmount unchanged for
            // this frame.
            if (!int.TryParse(text, out val))
            {
                return;
            }

            // Only the upper cap applies while typing; the range clamp waits until focus is lost,
            // so the left label is clamped separately below.
            if (val > MAX_SPLIT_AMOUNT) val = MAX_SPLIT_AMOUNT;
            splitAmount = val;

            UpdateSlider();
            int reverseValue = totalCount - splitAmount;
            if (reverseValue < 0) reverseValue = 0;
            if (reverseValue > totalCount) reverseValue = totalCount;
            Item_Split_Left_Label.text = reverseValue.ToString();
        }
    }

    public void Show(ItemBase sourceItem, int sourceX, int sourceY, ItemBase targetItem, int targetX, int targetY)
    {
        this.sourceItem = sourceItem;
        this.sourceX = sourceX;
        this.sourceY = sourceY;
        this.targetItem = targetItem;
        this.targetX = targetX;
        this.targetY = targetY;

        Util.SetNGUIIcon(Item_Split_Preview, ItemManager.GetItemIcon(sourceItem));

        // The source count comes first; when a target stack exists its count is added, so
        // totalCount covers both and the right side starts at the target's current count.
        totalCount = ItemManager.GetCurrentStackSize(sourceItem);
        Item_Split_Left_Label.text = totalCount.ToString();
        
        
        if (targetItem != null)
        {
            int targetCount = ItemManager.GetCurrentStackSize(targetItem);
            Item_Split_Right_Label.text = targetCount.ToString();
            totalCount += targetCount;
            splitAmount = targetCount;
        }
        else
        {
            Item_Split_Right_Label.text = string.Empty;
            splitAmount = 0;
        }

        // Re-fetched from the right label's own UIInput component, so the field that gets edited
        // is the one attached to that label.
        Item_Split_Right_Input = Item_Split_Right_Label.GetComponent<UIInput>();

        // For example, totalCount 10 gives 11 steps (0..10), while totalCount 500 is capped at 30.
        Split_Slider.numberOfSteps = Mathf.Min(MAX_SLIDER_STEPS, totalCount+1);  // +1 so you can 0 out a stack if you wanna

        UpdateSlider();

        gameObject.SetActive(true);

        // start in text editing mode...
        Item_Split_Right_Input.selected = true;
		UIManager.EditingTextField(Item_Split_Right_Input);
        mbEditingRightTextBox = true;

        // force an immediate update so that the split panel doesn't show the missing image version.
        UIManager.instance.mDragAndDropManager.UnityUpdate();
    }

    void OnSliderChange()
    {
        // Ignored while typing, so the typed amount stays authoritative.
        if (mbEditingRightTextBox) return;

        float sliderValue = Split_Slider.sliderValue;

        // Truncating conversion: a slider value of 0.5 with totalCount 7 gives 3, leaving 4 on the
        // left.
        int val = (int)(sliderValue * totalCount);

        if (val > MAX_SPLIT_AMOUNT) val = MAX_SPLIT_AMOUNT;

        splitAmount = val;

        Item_Split_Left_Label.text = (totalCount - val).ToString();
        Item_Split_Right_Label.text = val.ToString();
    }

    void UpdateSlider()
    {
        // Maps splitAmount into the slider's 0..1 range; 30 of 120 gives 0.25.
        float val = (float)splitAmount / (float)totalCount;
        Split_Slider.sliderValue = val;
    }



    public void Hide()
    {
        // Drop text focus before hiding if the field was being edited.
        if (mbEditingRightTextBox)
        {
            Item_Split_Right_Input.selected = false;
        }
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Receives button names by message; only the accept button is handled.
    /// </summary>
    void ButtonClicked(string name)
    {
        if (name.Equals("Item_Split_Accept"))
        {
            Accept();
        }
    }

    void Accept()
    {
        // The remainder is what stays in the source slot.
        int remainder = totalCount - splitAmount;

        // A zero split moves nothing and leaves both stacks untouched.
        if (splitAmount == 0)
        {
            this.Hide();
            return;
        }

        // Empty target slot: a clone of the source is placed there first, and its count is then
        // overwritten with splitAmount.
        if (targetItem == null)
        {
            targetItem = ItemManager.CloneItem(sourceItem);
            WorldScript.mLocalPlayer.mInventory.AddItemAt(targetX, targetY, targetItem);
        }
        ItemManager.SetItemCount(targetItem, splitAmount);

        // A zero remainder removes the source slot's item entirely instead of leaving an empty
        // stack.
        if (remainder > 0)
        {
            ItemManager.SetItemCount(this.sourceItem, remainder);
        }
        else
        {
            WorldScript.mLocalPlayer.mInventory.RemoveItemAt(this.sourceX, this.sourceY);
        }

        // Refresh the inventory UI, and in survival mode the hotbar as well.
        InventoryPanelScript.MarkDirty();
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            SurvivalHotBarManager.MarkAsDirty();
            SurvivalHotBarManager.MarkContentDirty();
        }
        this.Hide();
    }

    /// <summary>
    /// Focusing the field re-enters edit mode.
    /// </summary>
    void OnInputSelect()
    {
		UIManager.EditingTextField(Item_Split_Right_Input);
        mbEditingRightTextBox = true;
        Debug.Log("Editing split input");
    }

    /// <summary>
    /// Submit handler for the text field: parses the text, clamps it to 0..min(totalCount,
    /// MAX_SPLIT_AMOUNT), updates the label and slider, then applies the split at once through
    /// Accept.
    /// </summary>
    void ItemSplitRight(string input)
    {
        mbEditingRightTextBox = false;

        Debug.Log("Submitting split input");

        int val = splitAmount;
        // On bad input, both the label and the field revert to the previous splitAmount and
        // nothing is applied.
        if (!int.TryParse(input, out val))
        {
            Item_Split_Right_Label.text = splitAmount.ToString();
            Item_Split_Right_Input.text = splitAmount.ToString();
            Debug.Log("bad input: " + input);
            return;
        }

        if (val > MAX_SPLIT_AMOUNT) val = MAX_SPLIT_AMOUNT;
        if (val > totalCount) val = totalCount;
        if (val < 0) val = 0;

        splitAmount = val;

        Item_Split_Left_Label.text = (totalCount - splitAmount).ToString();

        UpdateSlider();

        Accept();
    }
}
