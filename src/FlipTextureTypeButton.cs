/*
 * Toggles the workshop's Unified behaviour when pressed and shows the current mode on a label,
 * which reads "Unified" when the behaviour is present and "Scaled" otherwise.
 */
using UnityEngine;

public class FlipTextureTypeButton : MonoBehaviour
{
    GameObject TargetLabel = null;

	void Start ()
    {
	}
	
	// Update is called once per frame
	void Update ()
    {
        // The label is looked up by name on every frame until it is found, so it may appear later
        // than this component.
        if (TargetLabel == null)
        {
            TargetLabel = GameObject.Find("Detail_Texture_Toggle_Label");
        }
        else
        {
            Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

            if (Workshop == null)
            {
                return;
            }

            CustomObjectBehaviour unified = Workshop.GetBehaviour(eCustomObjectBehaviours.Unified);

            if (unified == null)
            {
                TargetLabel.GetComponent<UILabel>().text = "Scaled";
            }
            else
            {
                TargetLabel.GetComponent<UILabel>().text = "Unified";
            }
        }
    }

    void OnPress(bool isDown)
    {
        if (isDown == true)
        {
            Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

            if (Workshop == null)
            {
                return;
            }

            CustomObjectBehaviour unified = Workshop.GetBehaviour(eCustomObjectBehaviours.Unified);
            bool lbIsUnified = false;

            if (unified == null)
            {
                CustomObjectBehaviour behaviour = new CustomObjectBehaviour();
                behaviour.mBehaviour = eCustomObjectBehaviours.Unified;

                // lbIsUnified records the new state after the toggle, not the old one.
                lbIsUnified = true;

                Workshop.AddBehaviour(behaviour);
            }
            else
            {
                lbIsUnified = false;

                Workshop.RemoveBehaviour(eCustomObjectBehaviours.Unified);
            }

            // Marks the design for a delayed rebuild whichever way it flipped.
            Workshop.MarkDirtyDelayed();

            // Clients also send the new state as "True" or "False" from bool.ToString, which the
            // server's handler reads back with bool.Parse.
            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand("WorkshopPanel", "unified", lbIsUnified.ToString(), null, Workshop, 0.0f);
            }
        }
    }
}
