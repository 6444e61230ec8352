/*
 * Binds a checkbox to one terrain tag filter of BlockSelectPanel. On start it finds its label by
 * renaming its own object, such as "Ore_Checkbox" to "Ore_Choice_Label", and shows the tag name
 * there. Each frame it copies a changed check state into the panel and reruns the filter.
 */
using System;
using UnityEngine;

public class UpdateBlockFilterCheck : MonoBehaviour 
{
    public TerrainData.eTags ControlledField;

	void Start () 
    {
        string labelName = this.gameObject.name;

        labelName = labelName.Replace("Checkbox", "Choice");
        labelName += "_Label";

        GameObject labelObj = GameObject.Find(labelName);
        UILabel labelObjLabel = labelObj.GetComponent<UILabel>();
        labelObjLabel.text = ControlledField.ToString();
	}
	
	void Update () 
    {
        // ResetResult runs only when the stored state differs from the checkbox, not every frame.
        if (BlockSelectPanel.instance.maCheckBoxes[(int) this.ControlledField] != this.gameObject.GetComponent<UICheckbox>().isChecked)
        {
            BlockSelectPanel.instance.maCheckBoxes[(int)this.ControlledField] = this.gameObject.GetComponent<UICheckbox>().isChecked;
            BlockSelectPanel.instance.ResetResult();
        }
	}
}
