/*
 * Scales this object so that a child widget keeps its original aspect ratio while its size tracks
 * a reference rectangle. That rectangle comes from a panel, a widget's area or the camera's pixel
 * rect, in that order of preference. Start finds the camera and UIRoot, and Update recomputes the
 * scale every frame, in the editor as well.
 */
using UnityEngine;

/// <summary>
/// Using Aspect#Scaler you can can make objects scale proportionately to their relative size on the screen.
/// </summary>

[ExecuteInEditMode]
public class UIAspectScaler : MonoBehaviour
{
	/// <summary>
	/// Camera used to determine the size of the screen.
	/// </summary>

	public Camera uiCamera;

	/// <summary>
	/// Target widget used to determine the rectangle to scale the object to.
	/// </summary>

	public UIWidget widgetContainer;

	/// <summary>
	/// Target panel used to determine the rectangle to scale the object to.
	/// </summary>

	public UIPanel panelContainer;

	/// <summary>
	/// By how much will the widget maintain 'proportionate' on its relative axis.
	/// </summary>

	public Vector2 relativeSize = Vector2.one;

	/// <summary>
	/// Absolute limits (in pixels) to prevent the widget from getting too small or too large, no matter the resolution.
	/// </summary>

	public Vector2 absoluteLimits = Vector2.zero;

	/// <summary>
	/// Which screen dimension the scale is based on.
	/// </summary>

	public Style style;

	/// <summary>
	/// List of ways in which the object's scale can be determined.
	/// </summary>

	public enum Style
	{
		/// <summary>
		/// Do not apply scaling.
		/// </summary>

		None,
			
		/// <summary>
		/// Scale proportionately to the camera's view width.
		/// </summary>

		BasedOnWidth,

		/// <summary>
		/// Scale proportionately to the camera's view height.
		/// </summary>

		BasedOnHeight,

		/// <summary>
		/// Scale proportionately to the camera's view width or height, depending on which one is the largest.
		/// </summary>

		BasedOnLongest,

		/// <summary>
		/// Scale proportionately to the camera's view width or height, depending on which one is the smallest.
		/// </summary>

		BasedOnShortest,
	}

	Transform mTrans;
	UIRoot mRoot;
	Animation mAnim;
	Vector2 mOriginalWidgetSize = Vector2.one;

	/// <summary>
	/// Cache the "Animation" component (if any).
	/// </summary>

	void Awake() { mAnim = GetComponent<Animation>(); }

	/// <summary>
	/// Determine the camera used to draw this widget, as well as the UI root it belongs to.
	/// </summary>

	void Start()
	{
		if (uiCamera == null) uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
		mRoot = NGUITools.FindInParents<UIRoot>(gameObject);
	}

	/// <summary>
	/// Update the scale on every frame.
	/// </summary>

	void Update ()
	{
		// Skipped while an animation is playing, so the scaler doesn't override an animated scale.
		if (mAnim != null && mAnim.isPlaying) return;

		if (style != Style.None)
		{
			UIWidget w = GetComponentInChildren<UIWidget>();

			if (w)
			{
				if (mTrans == null) mTrans = transform;
				// Vector2.one marks "not yet captured": on the first frame the child widget is
				// made pixel perfect and its scale is stored as the aspect reference.
				if (mOriginalWidgetSize == Vector2.one)
				{
					w.MakePixelPerfect();
					mOriginalWidgetSize = w.cachedTransform.localScale;
				}

				Rect rect = new Rect();

				if (panelContainer != null)
				{
					if (panelContainer.clipping == UIPanel.ClipStyle.None)
					{
						// An unclipped panel uses the whole screen centred on the origin:
						// 1920x1080 gives x from -960 to 960 and y from -540 to 540.
						rect.xMin = -Screen.width * 0.5f;
						rect.yMin = -Screen.height * 0.5f;
						rect.xMax = -rect.xMin;
						rect.yMax = -rect.yMin;
					}
					else
					{
						Vector4 cr = panelContainer.clipRange;
						// clipRange holds the centre in x,y and the size in z,w, so a range of (0,
						// 0, 400, 300) yields a rect starting at (-200, -150) and sized 400x300.
						rect.x = cr.x - cr.z * 0.5f;
						rect.y = cr.y - cr.w * 0.5f;
						rect.width = cr.z;
						rect.height = cr.w;
					}
				}
				else if (widgetContainer != null)
				{
					// The rect comes from the container's local position shifted by its pivot
					// offset, sized by its relative size times its local scale.
					Transform wc = widgetContainer.cachedTransform;
					Vector3 ls = wc.localScale;
					Vector3 lp = wc.localPosition;
					Vector3 size = widgetContainer.relativeSize;
					Vector3 offset = widgetContainer.pivotOffset;

					offset.y -= 1f;
					offset.x *= widgetContainer.relativeSize.x * ls.x;
					offset.y *= widgetContainer.relativeSize.y * ls.y;

					rect.x = lp.x + offset.x;
					rect.y = lp.y + offset.y;

					rect.width = size.x * ls.x;
					rect.height = size.y * ls.y;
				}
				else if (uiCamera != null)
				{
					rect = uiCamera.pixelRect;
				}
				else return;

				float targetWidth = rect.width;
				float targetHeight = rect.height;

				// With a manual-height root, sizes convert to root units: a manualHeight of 720
				// over a rect 1080 tall gives 0.667 and turns 1920x1080 into 1280x720; the height
				// check avoids dividing by zero or tiny values.
				if (mRoot != null && !mRoot.automatic && targetHeight > 1f)
				{
					float scale = (float)mRoot.manualHeight / targetHeight;
					targetWidth *= scale;
					targetHeight *= scale;
				}

				Vector3 ls2 = mTrans.localScale;
				Style scaleStyle = style;

				// Longest and Shortest resolve to Width or Height here; a square rect falls to
				// Height in both cases.
				if (scaleStyle == Style.BasedOnLongest)
					scaleStyle = (targetWidth > targetHeight) ? Style.BasedOnWidth : Style.BasedOnHeight;
				else if (scaleStyle == Style.BasedOnShortest)
					scaleStyle = (targetWidth < targetHeight) ? Style.BasedOnWidth : Style.BasedOnHeight;

				if (scaleStyle == Style.BasedOnWidth)
				{ 
					// For example, relativeSize.x 0.1 and a width of 1280 give x 128, capped by
					// absoluteLimits.x when that is positive; y then follows the original ratio,
					// and if y exceeds its own limit it is clamped and x is recomputed from it.
					ls2.x = relativeSize.x * targetWidth;		
					if (absoluteLimits.x > 0.00001f && ls2.x > absoluteLimits.x) ls2.x = absoluteLimits.x;
					ls2.y = ls2.x * (mOriginalWidgetSize.y / mOriginalWidgetSize.x);
					if (absoluteLimits.y > 0.00001f && ls2.y > absoluteLimits.y) { ls2.y = absoluteLimits.y; ls2.x = ls2.y * mOriginalWidgetSize.x / mOriginalWidgetSize.y; }
				}
				else if (scaleStyle == Style.BasedOnHeight)
				{
					// Height-based scaling applies no absolute limits.
					ls2.y = relativeSize.y * targetHeight;
					ls2.x = ls2.y * (mOriginalWidgetSize.x / mOriginalWidgetSize.y);
				}

				// Writes only on a change, so an unchanged scale doesn't touch the transform.
				if (mTrans.localScale != ls2) mTrans.localScale = ls2;
			}
		}
	}
}
