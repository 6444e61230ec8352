using System;
using UnityEngine;

public class ARTHERScript : MonoBehaviour
{
	private void Start()
	{
		// The hover height starts at the spawn height. MoveToNewCube is the only thing that
		// adjusts it afterwards, and it never lets it drop below 1.
		this.mrCubeHeight = base.transform.position.y;
		this.mnWorldX = -1;
		this.mnWorldZ = -1;
		// A random start count spreads out any periodic work, so bots spawned on the same frame
		// don't all act on the same frame.
		this.mnUpdates = UnityEngine.Random.Range(0, 1000);
		this.mPower = new MinionPowerScript();
		this.mBrain = new MinionBrainScript(this.mPower);
		// These values are captured once. Positions are converted to world cubes as the origin
		// plus the floored local position, so the conversion is only right while the frustrum
		// origin stays as it was at Start.
		WorldFrustrum mPlayerFrustrum = WorldScript.instance.mPlayerFrustrum;
		this.mnOffsetX = mPlayerFrustrum.mOriginX;
		this.mnOffsetY = mPlayerFrustrum.mOriginY;
		this.mnOffsetZ = mPlayerFrustrum.mOriginZ;
	}

	private void Update()
	{
		// The position is cached first because MoveToNewCube reads mPosition, not the transform.
		this.mPosition = base.transform.position;
		this.mPower.Update(Time.deltaTime);
		this.mBrain.Update(this.mPosition, Time.deltaTime);
		this.mnUpdates++;
		int num = Mathf.FloorToInt(this.mPosition.x);
		int num2 = Mathf.FloorToInt(this.mPosition.z);
		if (num != this.mnWorldX || num2 != this.mnWorldZ)
		{
			this.MoveToNewCube(num, num2);
		}
		Vector3 vector = base.transform.forward;
		// The new heading is the average of the current facing and the brain's target vector.
		// Example: forward (1,0,0) and target (0,0,1) give (0.5,0,0.5).
		vector += this.mBrain.mVecToTarg;
		vector /= 2f;
		Vector3 vector2 = this.mPosition;
		vector2 += vector * Time.deltaTime * 1.1f;
		base.transform.position = vector2;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		// A zero cube is treated as "no data here", so the height is left alone.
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
		// If both the cube and the one below are type 1 or 62, the bot goes down a level. If
		// neither is, it goes up a level. A mixed pair leaves the height unchanged.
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
		// WorldToScreenPoint measures y from the bottom of the screen, but GUI measures from the
		// top, so y is flipped.
		vector.y = (float)Screen.height - vector.y;
		string text = this.mrCubeHeight.ToString();
		float a = (float)text.Length;
		a *= this.lrNameScale;
		// This overrides the length-based width, so the label is always 32 pixels wide.
		a = 16f;
		GUI.Box(new Rect(vector.x - a, vector.y - 24f, a * 2f, 24f), text);
	}

	public MinionBrainScript mBrain;

	public MinionPowerScript mPower;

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
