/*
 * On release, sends this button's object name as a ButttonClick message to the
 * WorldSelectPanelScript found at Start.
 */
using UnityEngine;

public class WorldSelectPanelButtonScript : MonoBehaviour 
{
    WorldSelectPanelScript panelScript;
	
    void Start()
    {
        panelScript = (WorldSelectPanelScript)FindObjectOfType(typeof(WorldSelectPanelScript));
    }
    
    void OnPress(bool isDown)
    {
        if (!isDown)
        {
            panelScript.gameObject.SendMessage("ButttonClick", gameObject.name);
        }
    }
}
