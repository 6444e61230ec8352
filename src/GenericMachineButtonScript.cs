/*
 * Forwards NGUI input on a machine-window button to GenericMachinePanelScript, passing the
 * button's GameObject name. ButtonDown is sent on every frame while the button is both pressed and
 * hovered, so holding it repeats the action. Clicks are routed by mouse button, and hover changes
 * become enter and leave calls.
 */
using UnityEngine;
 
public class GenericMachineButtonScript : MonoBehaviour
{
    private bool press;
    private bool hover;
    
    private GameObject cachedGameObject;
 
    void Start()
    {
        cachedGameObject = gameObject;
    }
 
    void Update()
    {
        // Both flags are needed, so dragging off a held button stops the repeat.
        if (press && hover)
            GenericMachinePanelScript.instance.ButtonDown(cachedGameObject.name);
    }
 
    void OnPress(bool isDown)
    {
        press = isDown;
    }
 
    void OnClick()
    {
        // NGUI touch IDs -1, -2 and -3 stand for the left, right and middle mouse buttons.
        if (UICamera.currentTouchID == -1)
            GenericMachinePanelScript.instance.ButtonClicked(cachedGameObject.name);
        if (UICamera.currentTouchID == -2)
            GenericMachinePanelScript.instance.ButtonRightClicked(cachedGameObject.name);
        if (UICamera.currentTouchID == -3)
            GenericMachinePanelScript.instance.ButtonMiddleClicked(cachedGameObject.name);
    }
 
    void OnHover(bool isOver)
    {
        hover = isOver;
        if (isOver)
            GenericMachinePanelScript.instance.ButtonEnter(cachedGameObject.name);
        else
            GenericMachinePanelScript.instance.ButtonLeave(cachedGameObject.name);
    }
}
