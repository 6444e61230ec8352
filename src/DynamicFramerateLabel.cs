using UnityEngine;

/// <summary>
/// The label is rewritten every frame, so it always shows the current auto-balance setting.
/// </summary>
public class DynamicFramerateLabel : MonoBehaviour 
{

	// Use this for initialization
	void Start() 
	{
	
	}
	
	// Update is called once per frame
	void Update() 
	{
		if (PersistentSettings.AutoBalanceFrameRate)
		{
			this.gameObject.GetComponent<UILabel>().text = "On";
		}
		else
		{
			this.gameObject.GetComponent<UILabel>().text = "Off";
		}
	}
}
