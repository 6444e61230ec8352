/*
 * On button release, cancels the sign edit through SignEditPanelScript.instance.
 */
using UnityEngine;

public class SignEditCancel : MonoBehaviour 
{

	void OnPress (bool isDown) 
    {
        if (!isDown)
        {
            SignEditPanelScript.instance.CancelEdit();
        }
	}
}
