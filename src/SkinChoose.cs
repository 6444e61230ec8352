using UnityEngine;

/// <summary>
/// A click passes this button's ThisSkin index, which defaults to -1, to SkinSelectPanel.SetSkin.
/// </summary>
public class SkinChoose : MonoBehaviour {

	
	public int ThisSkin = -1;

	// Use this for initialization
	void Start () {
	
	
	}
	
	// Update is called once per frame
	void Update ()
    {
	
	}
	public void OnClick()
	{
        SkinSelectPanel.SetSkin(ThisSkin);
	}
}
