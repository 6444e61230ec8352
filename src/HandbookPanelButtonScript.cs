/*
 * Relays this UI object's clicks and hover changes to the handbook panel singleton through Unity
 * SendMessage.
 */
using UnityEngine;

public class HandbookPanelButtonScript : MonoBehaviour
{
    void OnClick()
    {
        // The button is identified by its GameObject name.
        HandbookPanelScript.instance.SendMessage( "ButtonClicked", this.gameObject.name );
    }

    void OnHover( bool isOver )
    {
        if( isOver )
            HandbookPanelScript.instance.SendMessage( "ButtonEnter", this.gameObject, SendMessageOptions.DontRequireReceiver );
        else
            HandbookPanelScript.instance.SendMessage( "ButtonLeave", this.gameObject, SendMessageOptions.DontRequireReceiver );
    }
}
