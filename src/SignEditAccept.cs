/*
 * On button release, accepts the sign edit through SignEditPanelScript.instance.
 */
using UnityEngine;

public class SignEditAccept : MonoBehaviour {

	void OnPress (bool isDown) 
    {
        if (!isDown)
        {
            SignEditPanelScript.instance.AcceptEdit();
        }
	}
}
