/*
 * Draws Info in a box just above the object's screen position. Nothing is drawn when Info is
 * empty, no camera is rendering, or the point is behind the camera.
 */
using UnityEngine;

public class TrackInfoRenderer : MonoBehaviour
{
	public string Info = string.Empty;

	private float lrNameScale = 4f;

	public void OnGUI()
	{
		if (!(this.Info == string.Empty) && !(Camera.current == null))
		{
			Vector3 position = base.transform.position;
			Vector3 lScreenPos = Camera.current.WorldToScreenPoint(position);
			if (!(lScreenPos.z < 0f))
			{
				// Screen y counts up from the bottom and GUI y down from the top, so y is flipped.
				lScreenPos.y = (float)Screen.height - lScreenPos.y;
				string info = this.Info;
				// Half-width is 4 pixels per character, so a 12-character label is 96 pixels wide.
				float lrHalfWidth = info.Length;
				lrHalfWidth *= this.lrNameScale;
				GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y - 24f, lrHalfWidth * 2f, 24f), info);
			}
		}
	}
}
