using System;
using UnityEngine;

public class HarvesterScript : MonoBehaviour
{
	private void Start()
	{
		this.mnWorldX = -1;
		this.mnWorldZ = -1;
		this.mnUpdates = UnityEngine.Random.Range(0, 1000);
		this.mbOnFloor = false;
		this.mPosition = base.transform.position;
		WorldFrustrum mPlayerFrustrum = WorldScript.instance.mPlayerFrustrum;
		this.mnOffsetX = mPlayerFrustrum.mOriginX;
		this.mnOffsetY = mPlayerFrustrum.mOriginY;
		this.mnOffsetZ = mPlayerFrustrum.mOriginZ;
	}

	private void Update()
	{
		// Until the bot reaches the floor, it only adjusts its height and doesn't move forward.
		this.mnUpdates++;
		this.mPosition = base.transform.position;
		if (!this.mbOnFloor)
		{
			this.AlignToWorld();
			return;
		}
		// Adding 0.5 before truncating gives a new-cell event when the bot crosses a cube's
		// midline.
		int num = (int)(this.mPosition.x + 0.5f);
		int num2 = (int)(this.mPosition.z + 0.5f);
		if (num != this.mnWorldX || num2 != this.mnWorldZ)
		{
			this.MoveToNewCube(num, num2);
		}
		// The bot doesn't move forward while a turn is in progress.
		if (this.mrSpinRemaining != 0f)
		{
			this.DoSpin();
			return;
		}
		Vector3 forward = base.transform.forward;
		Vector3 vector = this.mPosition;
		float num3 = 0f;
		if (this.mrSpinRemaining == 0f)
		{
			num3 = 1.5f;
		}
		vector += forward * Time.deltaTime * num3;
		base.transform.position = vector;
	}

	private void DoSpin()
	{
		// Each frame takes 1 off the remaining turn and turns one degree that way. A 90 turn
		// therefore takes 90 frames.
		float num = 1f;
		if (this.mrSpinRemaining > 0f)
		{
			this.mrSpinRemaining -= num;
			if (this.mrSpinRemaining < 0f)
			{
				this.mrSpinRemaining = 0f;
			}
		}
		else
		{
			num *= -1f;
			this.mrSpinRemaining -= num;
			if (this.mrSpinRemaining > 0f)
			{
				this.mrSpinRemaining = 0f;
			}
		}
		this.mnSpins++;
		base.transform.Rotate(Vector3.up, num);
	}

	private void AlignToWorld()
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x + this.lHeightMod.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y + this.lHeightMod.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z + this.lHeightMod.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		// Cube 255 pauses floor alignment for this frame.
		if (cube == 255)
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
		if (flag && flag2)
		{
			this.mPosition.y = this.mPosition.y - Time.deltaTime;
		}
		if (!flag && !flag2)
		{
			this.mPosition.y = this.mPosition.y + Time.deltaTime;
		}
		// The bot counts as on the floor once it is in a cube of type 1 or 62 and the cube below
		// is neither.
		if (!flag2 && flag)
		{
			this.mbOnFloor = true;
		}
		base.transform.position = this.mPosition;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		// Negative local x or z snaps to 1, which keeps the truncated cell math on the positive
		// side.
		if (this.mPosition.x < 0f)
		{
			this.mPosition.x = 1f;
		}
		if (this.mPosition.z < 0f)
		{
			this.mPosition.z = 1f;
		}
		this.mForwards = base.transform.forward;
		this.mRight = base.transform.right;
		// The probe is two units ahead at body height. The way is clear only if that cube is type
		// 1 or 62 and the cube below it is neither.
		Vector3 vector = this.mPosition + this.mForwards + this.mForwards + this.lHeightMod;
		long x = this.mnOffsetX + (long)Mathf.Floor(vector.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(vector.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(vector.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		if (cube == 0)
		{
			return;
		}
		ushort cube2 = WorldScript.instance.GetCube(x, y - 1L, z);
		bool flag = true;
		if (cube2 == 1 || cube2 == 62)
		{
			flag = false;
		}
		if (!((cube == 1 || cube == 62) && flag))
		{
			vector = this.mPosition - this.mRight + this.lHeightMod;
			x = this.mnOffsetX + (long)Mathf.Floor(vector.x);
			y = this.mnOffsetY + (long)Mathf.Floor(vector.y);
			z = this.mnOffsetZ + (long)Mathf.Floor(vector.z);
			ushort cube3 = WorldScript.instance.GetCube(x, y, z);
			vector = this.mPosition + this.mRight + this.lHeightMod;
			x = this.mnOffsetX + (long)Mathf.Floor(vector.x);
			y = this.mnOffsetY + (long)Mathf.Floor(vector.y);
			z = this.mnOffsetZ + (long)Mathf.Floor(vector.z);
			ushort cube4 = WorldScript.instance.GetCube(x, y, z);
			// If the right side is open, the turn becomes 90 and overrides the left side's −90. If
			// neither side is open, the turn is 180, a reversal.
			if (cube3 == 1 || cube3 == 62)
			{
				this.mrSpinRemaining = -90f;
			}
			if (cube4 == 1 || cube4 == 62)
			{
				this.mrSpinRemaining = 90f;
			}
			if (this.mrSpinRemaining == 0f)
			{
				this.mrSpinRemaining = 180f;
			}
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
		string text = "X:";
		string text2 = text;
		Vector3 position2 = base.transform.position;
		string str = position2.x.ToString("F2");
		string str2 = "Z:";
		Vector3 position3 = base.transform.position;
		string text3 = text2 + str + str2 + position3.z.ToString("F2");
		float a = (float)text3.Length;
		a *= this.lrNameScale;
		GUI.Box(new Rect(vector.x - a, vector.y - 24f, a * 2f, 24f), text3);
	}

	private int mnUpdates;

	private int mnWorldX;

	private int mnWorldZ;

	private Vector3 mPosition;

	private Vector3 mForwards;

	private Vector3 mRight;

	public bool mbOnFloor;

	public long mnOffsetX;

	public long mnOffsetY;

	public long mnOffsetZ;

	private int mnSpins;

	public float mrSpinRemaining;

	public Vector3 lHeightMod = new Vector3(0f, 1.5f, 0f);

	private float lrNameScale = 3.75f;
}
