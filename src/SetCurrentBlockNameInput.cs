/*
 * Ties a text input to the workshop's name. While the field is not selected, it copies the
 * workshop name into the field every frame. On submit, it writes the text back and, on clients,
 * sends a "name" command.
 */
using UnityEngine;

public class SetCurrentBlockNameInput : MonoBehaviour
{
    UIInput mUIInput = null;
    
	// Use this for initialization
	void Start ()
    {
        mUIInput = gameObject.GetComponent<UIInput>();
	}

    // Update is called once per frame
    void Update ()
    {
        if (mUIInput == null)
        {
            Debug.LogError("Error, mUIInput was null in SetCurrentBlockNameInput?");
            return;
        }

        // While the field is selected it is left alone, so the user's typing isn't replaced, and
        // UIManager is told a text field is being edited.
        if (true == mUIInput.selected)
        {
            UIManager.EditingTextField();
        }
        else
        {
            Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

            if (Workshop != null)
            {
                if (mUIInput.text.Equals(Workshop.mName) == false)
                {
                    mUIInput.text = Workshop.mName;
                }
            }
        }
	}

    void OnSubmit()
    {
        Debug.Log("Text submitted as: " + mUIInput.text);

        Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

        if (Workshop == null)
        {
            Debug.Log("GUI ERROR : workshop name command only works inside a workshop");
            return;
        }

        Workshop.mName = mUIInput.text;
        Workshop.MarkDirtyDelayed();

        if (!WorldScript.mbIsServer)
        {
            NetworkManager.instance.SendInterfaceCommand("WorkshopPanel", "name", Workshop.mName, null, Workshop, 0.0f);
        }

        // Only reached when a workshop is present; the early return above skips it.
        UIManager.TextFieldSubmit();
    }
}
