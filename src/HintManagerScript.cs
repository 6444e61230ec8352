/*
 * Publishes a static instance and, in Start, records the local positions of the Generic_Open
 * button and label found among its children. It then deactivates its own object. HintBar pairs a
 * button sprite with a label: it shows or hides both together, sets the label's text and colour,
 * and places both at those stored start positions plus a shared offset. mHintBars starts empty in
 * Start.
 */
using UnityEngine;
using System.Collections.Generic;

public class HintManagerScript : MonoBehaviour 
{	
	// == Static Stuff
	
	public static HintManagerScript instance;
	
	UISprite Generic_Open_Button;
	UILabel Generic_Open_Label;

	public class HintBar
	{
		public bool mbActive = false;
		
		public UISprite button;
		public UILabel label;
		
		public void Activate()
		{
			mbActive = true;
			
			button.cachedGameObject.SetActive(true);
			label.cachedGameObject.SetActive(true);
		}
		
		public void Deactivate()
		{
			mbActive = false;
			
			button.cachedGameObject.SetActive(false);
			label.cachedGameObject.SetActive(false);
			
		}
		
		public void SetText(string text, Color color)
		{
			label.color = color;
			label.text = text;
		}
		
		public void SetPosition(Vector3 offset)
		{
			// Relies on Start having stored Button_Start_Pos and Label_Start_Pos first; until then
			// they are zero vectors. Being static, they are shared by every bar.
			button.cachedTransform.localPosition = Button_Start_Pos + offset;
			label.cachedTransform.localPosition = Label_Start_Pos + offset;
		}
		
	} // End Hint Bar Class
	
	public static Vector3 Button_Start_Pos;
	public static Vector3 Label_Start_Pos;
	
	// == End Static Stuff
	
	public List<HintBar> mHintBars;

	// Use this for initialization
	void Awake () 
	{
		// Set in Awake so other scripts can reach it from their Start, which Unity runs after all
		// Awake calls.
		instance = this;	
	}

	// Use this for initialization
	void Start () 
	{
		Generic_Open_Button = FindChildren.FindChild(gameObject, "Generic_Open_Button").GetComponent<UISprite>();
		Generic_Open_Label = FindChildren.FindChild(gameObject, "Generic_Open_Label").GetComponent<UILabel>();
	
		Button_Start_Pos = Generic_Open_Button.cachedTransform.localPosition;
		Label_Start_Pos = Generic_Open_Label.cachedTransform.localPosition;

		mHintBars = new List<HintBar>();

		// Deactivates itself only after caching the start positions, so the template positions are
		// available while the panel is hidden.
		gameObject.SetActive(false);
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
}
