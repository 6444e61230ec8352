using System;
using UnityEngine;

public class ARTHERScript_Basic : MonoBehaviour
{
	private void Start()
	{
		// This is the target height for the vertical easing in Update. Only MoveToNewCube changes
		// it, and never to below 1.
		this.mrCubeHeight = base.transform.position.y;
		this.mnWorldX = -1;
		this.mnWorldZ = -1;
		this.mnUpdates = UnityEngine.Random.Range(0, 1000);
		WorldFrustrum mPlayerFrustrum = WorldScript.instance.mPlayerFrustrum;
		this.mnOffsetX = mPlayerFrustrum.mOriginX;
		this.mnOffsetY = mPlayerFrustrum.mOriginY;
		this.mnOffsetZ = mPlayerFrustrum.mOriginZ;
	}

	private void Update()
	{
		this.mnUpdates++;
		this.mPosition = base.transform.position;
		int num = Mathf.FloorToInt(this.mPosition.x);
		int num2 = Mathf.FloorToInt(this.mPosition.z);
		if (num != this.mnWorldX || num2 != this.mnWorldZ)
		{
			this.MoveToNewCube(num, num2);
		}
		// The bot turns only on 10 frames out of every 120. The random start count in Start
		// staggers when each bot turns.
		if (this.mnUpdates % 120 < 10)
		{
			base.transform.Rotate(Vector3.up, Time.deltaTime * 2f);
		}
		Vector3 forward = base.transform.forward;
		Vector3 vector = this.mPosition;
		float num3 = vector.y;
		// The bot closes the gap to the target height at a rate proportional to that gap. Example:
		// with a gap of 2 at 60 fps, it moves about 0.033 this frame.
		float num4 = this.mrCubeHeight - num3;
		vector.y += num4 * Time.deltaTime;
		vector += forward * Time.deltaTime * 1.1f;
		base.transform.position = vector;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		// A zero cube means no data, so the height and the remembered cell stay as they are and
		// the check runs again next frame.
		if (cube == 0)
		{
			return;
		}
		ushort cube2 = WorldScript.instance.GetCube(x, y - 1L, z);
		bool flag = false;
		bool flag2 = false;
		if (cube == 1)
		{
			flag = true;
		}
		if (cube == 62)
		{
			flag = true;
		}
		if (cube2 == 1)
		{
			flag2 = true;
		}
		if (cube2 == 62)
		{
			flag2 = true;
		}
		// Both cubes of type 1 or 62 means the bot steps down. Neither means it steps up. A mixed
		// pair holds the height.
		if (flag && flag2)
		{
			this.mrCubeHeight -= 1f;
		}
		if (!flag && !flag2)
		{
			this.mrCubeHeight += 1f;
		}
		if (this.mrCubeHeight < 1f)
		{
			this.mrCubeHeight = 1f;
		}
		this.mnWorldX = lnCubeX;
		this.mnWorldZ = lnCubeZ;
	}

	public void xOnGUI()
	{
		if (Camera.current == null)
		{
			return;
		}
		Vector3 position = base.transform.position;
		Vector3 vector = Camera.current.WorldToScreenPoint(position);
		vector.y = (float)Screen.height - vector.y;
		string text = this.mrCubeHeight.ToString();
		float a = (float)text.Length;
		a *= this.lrNameScale;
		// This replaces the computed width with a fixed half-width of 16 pixels.
		a = 16f;
		GUI.Box(new Rect(vector.x - a, vector.y - 24f, a * 2f, 24f), text);
	}

	public long mnOffsetX;

	public long mnOffsetY;

	public long mnOffsetZ;

	private int mnUpdates;

	private int mnWorldX;

	private int mnWorldZ;

	private float mrCubeHeight;

	private Vector3 mPosition;

	private float lrNameScale = 3.75f;
}
