// Stands in for NGUI 2.x, the user-interface plug-in (widgets, panels, UI camera, NGUITools).
// Widgets hold the state the scripts set and read; nothing is drawn. Text is measured with a
// plain fixed-width font: every glyph is half a line wide.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public enum Pivot { Left = 3, Center = 4, Right = 5 }

	public Color color = Color.white;
	public int depth;
	public Pivot pivot = Pivot.Center;

	public float alpha { get { return color.a; } set { color.a = value; } }
	public GameObject cachedGameObject { get { return gameObject; } }
	public Transform cachedTransform { get { return transform; } }

	// Offset of the widget's unit rectangle (x 0..1, y -1..0) that puts the pivot at the origin.
	public Vector2 pivotOffset
	{
		get
		{
			Vector2 v = Vector2.zero;
			int col = (int)pivot % 3, row = (int)pivot / 3;
			v.x = -0.5f * col;
			v.y = 0.5f * row;
			return v;
		}
	}

	// Size in local units before the transform's scale.
	public virtual Vector2 relativeSize { get { return Vector2.one; } }

	// Snaps position and scale to whole pixels.
	public virtual void MakePixelPerfect()
	{
		Transform t = transform;
		Vector3 p = t.localPosition, s = t.localScale;
		t.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), p.z);
		t.localScale = new Vector3(Mathf.Max(1f, Mathf.Round(s.x)), Mathf.Max(1f, Mathf.Round(s.y)), 1f);
	}
}

public class UILabel : UIWidget
{
	public UIFont font;
	// Width in pixels after which the text wraps; 0 means no wrapping.
	public int lineWidth;
	string mText = "";

	public string text { get { return mText; } set { mText = value ?? ""; } }

	// Maximum height of the label in pixels, as set on it (the text is not cut to it here).
	public int lineHeight;

	// The text as it is laid out: wrapped to lineWidth.
	public string processedText
	{
		get
		{
			if (font == null || lineWidth <= 0) return mText;
			return font.WrapText(mText, lineWidth / transform.localScale.x);
		}
	}

	public override Vector2 relativeSize
	{
		get { return font == null ? Vector2.one : font.CalculatePrintedSize(processedText, true, UIFont.SymbolStyle.None); }
	}
}

public class UISprite : UIWidget
{
	public enum Type { Filled }

	public UIAtlas atlas;
	public string spriteName;
	public Type type;
	float mFill = 1f;

	public float fillAmount { get { return mFill; } set { mFill = Mathf.Clamp01(value); } }

	// The atlas entry for spriteName, or null when the atlas has none by that name.
	public UIAtlas.Sprite GetAtlasSprite()
	{
		return atlas == null ? null : atlas.GetSprite(spriteName);
	}
}

public class UIAtlas : MonoBehaviour
{
	public class Sprite
	{
		public string name;
		public Rect inner;
	}

	public List<Sprite> spriteList = new List<Sprite>();

	public Sprite GetSprite(string name)
	{
		if (string.IsNullOrEmpty(name)) return null;
		foreach (Sprite s in spriteList) if (s.name == name) return s;
		return null;
	}
}

public class UIFont : MonoBehaviour
{
	public enum SymbolStyle { None, Colored }

	static readonly Regex mColorCode = new Regex(@"\[([0-9a-fA-F]{6}|-)\]");

	// Printed size in lines: x is the widest line, y the number of lines.
	public Vector2 CalculatePrintedSize(string text, bool encoding, SymbolStyle symbolStyle)
	{
		if (string.IsNullOrEmpty(text)) return Vector2.zero;
		if (encoding) text = mColorCode.Replace(text, "");
		string[] lines = text.Split('\n');
		int widest = 0;
		foreach (string l in lines) widest = Mathf.Max(widest, l.Length);
		return new Vector2(widest * 0.5f, lines.Length);
	}

	// The longest end of the text that fits in lineWidth (in lines).
	public string GetEndOfLineThatFits(string text, float lineWidth, bool encoding, SymbolStyle symbolStyle)
	{
		if (text == null) return "";
		int fit = Mathf.Max(0, Mathf.FloorToInt(lineWidth / 0.5f));
		if (CalculatePrintedSize(text, encoding, symbolStyle).x <= lineWidth) return text;
		return text.Substring(text.Length - Mathf.Min(fit, text.Length));
	}

	// Breaks the text into lines of at most lineWidth (in lines), at spaces where possible.
	public string WrapText(string text, float lineWidth)
	{
		int fit = Mathf.Max(1, Mathf.FloorToInt(lineWidth / 0.5f));
		StringBuilder sb = new StringBuilder();
		foreach (string line in text.Split('\n'))
		{
			string rest = line;
			while (rest.Length > fit)
			{
				int cut = rest.LastIndexOf(' ', fit);
				if (cut <= 0) cut = fit;
				sb.Append(rest.Substring(0, cut)).Append('\n');
				rest = rest.Substring(cut).TrimStart(' ');
			}
			sb.Append(rest).Append('\n');
		}
		return sb.ToString(0, sb.Length - 1);
	}
}

public class UIPanel : MonoBehaviour
{
	public enum ClipStyle { None }

	public ClipStyle clipping;
	// Centre (x, y) and size (z, w) of the clipped area.
	public Vector4 clipRange;
	float mAlpha = 1f;

	public float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
	public GameObject cachedGameObject { get { return gameObject; } }
	public Transform cachedTransform { get { return transform; } }
}

public class UIRoot : MonoBehaviour
{
	public bool automatic = true;
	public int manualHeight = 720;
}

// The camera that draws the UI and routes its events; the statics describe the current event.
public class UICamera : MonoBehaviour
{
	public static Camera currentCamera;
	// -1, -2, -3: left, right, middle mouse button.
	public static int currentTouchID = -1;
	public static GameObject hoveredObject;
	static GameObject mSel;
	Camera mCam;

	// The object that has the keyboard focus; an input field shows its caret while it has it.
	public static GameObject selectedObject
	{
		get { return mSel; }
		set
		{
			if (mSel == value) return;
			GameObject old = mSel;
			mSel = value;
			RefreshInput(old);
			RefreshInput(value);
		}
	}

	static void RefreshInput(GameObject go)
	{
		if (go == null) return;
		UIInput input = go.GetComponent<UIInput>();
		if (input != null) input.text = input.text;
	}

	public Camera cachedCamera { get { if (mCam == null) mCam = GetComponent<Camera>(); return mCam; } }

	void Update()
	{
		currentCamera = cachedCamera;
	}
}

// A text field: keeps its text and shows it, with the caret while selected, on its label.
public class UIInput : MonoBehaviour
{
	public string caratChar = "|";
	string mText;

	UILabel label { get { return GetComponentInChildren<UILabel>(); } }

	public string text
	{
		get
		{
			if (mText == null) mText = label != null ? label.text : "";
			return mText;
		}
		set
		{
			mText = value ?? "";
			UILabel l = label;
			if (l != null) l.text = selected ? mText + caratChar : mText;
		}
	}

	public bool selected
	{
		get { return UICamera.selectedObject == gameObject; }
		set
		{
			if (value) UICamera.selectedObject = gameObject;
			else if (selected) UICamera.selectedObject = null;
		}
	}
}

public class UICheckbox : MonoBehaviour
{
	public UISprite checkSprite;
	bool mChecked;

	// The check sprite is shown while checked.
	public bool isChecked
	{
		get { return mChecked; }
		set
		{
			mChecked = value;
			if (checkSprite != null) checkSprite.alpha = value ? 1f : 0f;
		}
	}
}

public class UISlider : MonoBehaviour
{
	// Receives functionName whenever the value changes.
	public GameObject eventReceiver;
	public string functionName = "OnSliderChange";
	public int numberOfSteps;
	float mValue = 1f;

	// 0..1; with two or more steps it snaps to the nearest step.
	public float sliderValue
	{
		get
		{
			if (numberOfSteps > 1) return Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1);
			return mValue;
		}
		set
		{
			float before = sliderValue;
			mValue = Mathf.Clamp01(value);
			if (before != sliderValue && eventReceiver != null && !string.IsNullOrEmpty(functionName))
				eventReceiver.SendMessage(functionName, sliderValue, SendMessageOptions.DontRequireReceiver);
		}
	}
}

public class UIScrollBar : MonoBehaviour
{
	float mScroll;

	public float scrollValue { get { return mScroll; } set { mScroll = Mathf.Clamp01(value); } }
}

// A scrolled panel: ResetPosition scrolls back to where the content started.
public class UIDraggablePanel : MonoBehaviour
{
	Vector3 mStartPos;
	Vector4 mStartClip;

	void Start()
	{
		mStartPos = transform.localPosition;
		UIPanel p = GetComponent<UIPanel>();
		if (p != null) mStartClip = p.clipRange;
	}

	public void ResetPosition()
	{
		transform.localPosition = mStartPos;
		UIPanel p = GetComponent<UIPanel>();
		if (p != null) p.clipRange = mStartClip;
	}
}

// Moves a button by an offset on hover and press, from the rest position it has recorded.
public class UIButtonOffset : MonoBehaviour
{
	public Transform tweenTarget;
	Vector3 mPos;

	// Takes the target's current place as the rest position.
	public void UpdatePosition()
	{
		if (tweenTarget == null) tweenTarget = transform;
		mPos = tweenTarget.localPosition;
	}
}

public static class NGUITools
{
	// A camera that draws the given layer: one that sits on that layer.
	public static Camera FindCameraForLayer(int layer)
	{
		Camera[] cams = (Camera[])Object.FindObjectsOfType(typeof(Camera));
		foreach (Camera c in cams) if (c.gameObject.layer == layer) return c;
		return null;
	}

	// The first T on the object or on one of its parents.
	public static T FindInParents<T>(GameObject go) where T : Component
	{
		if (go == null) return null;
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			T comp = t.GetComponent<T>();
			if (comp != null) return comp;
		}
		return null;
	}

	// Widgets tell their panel they changed; here no panel caches its widgets, so nothing is stale.
	public static void MarkParentAsChanged(GameObject go)
	{
	}
}
