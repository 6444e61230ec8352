/*
 * Routes a click to one static SkinSelectPanel action, picked by the Behaviour value set on each
 * button. The checks are independent, and exactly one of them matches each enum value.
 */
using UnityEngine;

public class SkinButton : MonoBehaviour
{
	public enum eBehaviour
	{
		ToggleGender,
		ToggleHelmet,
		AcceptPanel,
		CancelPanel,
	}
	public eBehaviour Behaviour;
	public void OnClick()
	{
		if (Behaviour == eBehaviour.ToggleGender)
		{
			SkinSelectPanel.ToggleGender();
		}
		if(Behaviour == eBehaviour.ToggleHelmet)
		{
			SkinSelectPanel.ToggleHelmet();
		}
        if (Behaviour == eBehaviour.AcceptPanel)
        {
            SkinSelectPanel.AcceptButton();
		}
		if (Behaviour == eBehaviour.CancelPanel)
		{
			SkinSelectPanel.CancelButton();
		}
		
	}

}
