/*
 * Keeps one behaviour checkbox in step with the local player's workshop and applies the player's
 * toggles to it. OnEnable reads which behaviour the checkbox stands for from the object's name.
 * Update reads the workshop again every frame to set the tick, and CheckBoxChange adds or removes
 * the behaviour.
 */
using UnityEngine;

public class FlipBehaviourButton : MonoBehaviour
{
    eCustomObjectBehaviours mOurBehaviour;
    UICheckbox mCheckBox;

    void OnEnable()
    {
        if (gameObject == null)
        {
            Debug.Log("Flip Behaviour Button enabled, but gameObject is null?");
            return;
        }

        if (gameObject.name == "Behaviour_Filter_Checkbox") //This is the prefab, don't do anything with it.
            return;

        // Enum.Parse throws if the name is not an eCustomObjectBehaviours member, so clones must
        // be named exactly after a value, as BehaviourPanel names them.
        mOurBehaviour = (eCustomObjectBehaviours)System.Enum.Parse(typeof(eCustomObjectBehaviours), gameObject.name);
        Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

        if (Workshop == null)
        {
            return;
        }

        mCheckBox = GetComponent<UICheckbox>();

        if (Workshop.GetBehaviour(mOurBehaviour) == null)
        {
            mCheckBox.isChecked = false;
        }
        else
        {
            mCheckBox.isChecked = true;
        }
    }

    // Update is called once per frame
    void Update ()
    {
        Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

        if (Workshop == null)
        {
            return;
        }

        // Because this sync runs every frame, a behaviour added or removed anywhere else shows on
        // the checkbox within one frame.
        mCheckBox = GetComponent<UICheckbox>();

        if (Workshop.GetBehaviour(mOurBehaviour) == null)
        {
            mCheckBox.isChecked = false;
        }
        else
        {
            mCheckBox.isChecked = true;
        }
	}

    void CheckBoxChange(bool lbChecked)
    {
        Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

        if (Workshop == null)
        {
            return;
        }

        Debug.Log("Toggling behaviour [" + gameObject.name + "]");

        // Both branches check the current state first, so a call that matches what the workshop
        // already holds does nothing and never adds a second entry.
        if (lbChecked == true)
        {
            if (Workshop.GetBehaviour(mOurBehaviour) != null)
                return;

            Debug.Log("Adding " + mOurBehaviour.ToString() + " to " + gameObject.name);

            CustomObjectBehaviour behaviour = new CustomObjectBehaviour();
            behaviour.mBehaviour = mOurBehaviour;

            Workshop.AddBehaviour(behaviour);
        }
        else
        {
            if (Workshop.GetBehaviour(mOurBehaviour) == null)
                return;

            Debug.Log("Removing " + mOurBehaviour.ToString() + " from " + gameObject.name);

            Workshop.RemoveBehaviour(mOurBehaviour);
        }
    }
}
