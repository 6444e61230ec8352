/*
 * Forwards pointer events from this UI object to the target object as messages that carry this
 * object's name. Hover sends enter and leave, a left, right or middle click sends its own message,
 * and ButtonDown is sent on every frame the pointer is both pressed and over the object.
 */
using UnityEngine;

public class BasicButtonScript : MonoBehaviour {

    bool press;
    bool hover;
    GameObject cachedGameObject;

    public GameObject target;

    void Start() {
        cachedGameObject = gameObject;
    }

    void Update() {
        if (press && hover) {
            target.SendMessage("ButtonDown", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
    }

    void OnPress(bool isDown) {
        press = isDown;
    }

    void OnClick() {
        // Touch IDs -1, -2 and -3 are the left, right and middle mouse buttons; a touch or any
        // other ID sends nothing.
        if (UICamera.currentTouchID == -1) {
            target.SendMessage("ButtonClicked", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
        if (UICamera.currentTouchID == -2) {
            target.SendMessage("ButtonRightClicked", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
        if (UICamera.currentTouchID == -3) {
            target.SendMessage("ButtonMiddleClicked", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
    }

    void OnHover(bool isOver) {
        hover = isOver;

        if (isOver) {
            target.SendMessage("ButtonEnter", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
        else {
            target.SendMessage("ButtonLeave", cachedGameObject.name, SendMessageOptions.DontRequireReceiver);
        }
    }
}
