using UnityEngine;

/// <summary>
/// Draws Info above the object's screen position each GUI pass; empty text or a point behind the
/// camera (z &lt; 0) draws nothing.
/// </summary>
public class TrackInfoRenderer : MonoBehaviour
{
	public string Info = string.Empty;

	private float lrNameScale = 4f;

	public void OnGUI()
	{
		if (!(this.Info == string.Empty) && !(Camera.current == null))
		{
			Vector3 position = base.transform.position;
			Vector3 vector = Camera.current.WorldToScreenPoint(position);
			if (!(vector.z < 0f))
			{
				vector.y = (float)Screen.height - vector.y;
				string info = this.Info;
				float num = info.Length;
				num *= this.lrNameScale;
				GUI.Box(new Rect(vector.x - num, vector.y - 24f, num * 2f, 24f), info);
			}
		}
	}
}
