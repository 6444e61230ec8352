/*
 * Walks a harvester across floor cubes, turning at edges and walls. Until it stands in an open
 * cube over a solid one, AlignToWorld moves it up or down at one unit per second; after that,
 * Update walks it forward at 1.5 units per second. On entering a new cube, MoveToNewCube probes
 * two units ahead. If that spot isn't open floor it checks one unit left and right to choose a
 * turn, which DoSpin then performs while forward movement stops. lHeightMod lifts every probe 1.5
 * units above the position.
 */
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
		this.mnUpdates++;
		this.mPosition = base.transform.position;
		if (!this.mbOnFloor)
		{
			this.AlignToWorld();
			return;
		}
		// Adding 0.5 before truncating rounds to the nearest whole number for positive positions,
		// so the cube check fires at each .5 crossing.
		int lnCubeX = (int)(this.mPosition.x + 0.5f);
		int lnCubeZ = (int)(this.mPosition.z + 0.5f);
		if (lnCubeX != this.mnWorldX || lnCubeZ != this.mnWorldZ)
		{
			this.MoveToNewCube(lnCubeX, lnCubeZ);
		}
		// No forward step happens while a turn is pending, but the cube check above still runs
		// first.
		if (this.mrSpinRemaining != 0f)
		{
			this.DoSpin();
			return;
		}
		Vector3 forward = base.transform.forward;
		Vector3 lNewPosition = this.mPosition;
		float lrSpeed = 0f;
		if (this.mrSpinRemaining == 0f)
		{
			lrSpeed = 1.5f;
		}
		lNewPosition += forward * Time.deltaTime * lrSpeed;
		base.transform.position = lNewPosition;
	}

	private void DoSpin()
	{
		// Each frame takes 1 off the remaining turn and turns one degree that way. A 90 turn
		// therefore takes 90 frames.
		float lrTurnStep = 1f;
		// A positive remainder turns one degree right (positive about up) and a negative one turns
		// one degree left. The remainder is clamped at 0 so the turn can't overshoot.
		if (this.mrSpinRemaining > 0f)
		{
			this.mrSpinRemaining -= lrTurnStep;
			if (this.mrSpinRemaining < 0f)
			{
				this.mrSpinRemaining = 0f;
			}
		}
		else
		{
			lrTurnStep *= -1f;
			this.mrSpinRemaining -= lrTurnStep;
			if (this.mrSpinRemaining > 0f)
			{
				this.mrSpinRemaining = 0f;
			}
		}
		this.mnSpins++;
		base.transform.Rotate(Vector3.up, lrTurnStep);
	}

	private void AlignToWorld()
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x + this.lHeightMod.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y + this.lHeightMod.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z + this.lHeightMod.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		if (cube == 255)
		{
			return;
		}
		ushort lCubeBelow = WorldScript.instance.GetCube(x, y - 1L, z);
		bool lbInOpenCube = false;
		bool lbOpenBelow = false;
		if (cube == eCubeTypes.Air)
		{
			lbInOpenCube = true;
		}
		if (cube == eCubeTypes.Water)
		{
			lbInOpenCube = true;
		}
		if (lCubeBelow == eCubeTypes.Air)
		{
			lbOpenBelow = true;
		}
		if (lCubeBelow == eCubeTypes.Water)
		{
			lbOpenBelow = true;
		}
		// Open over open sinks and solid over solid rises, both by deltaTime per frame. Open over
		// solid sets mbOnFloor, after which Update no longer calls AlignToWorld. Solid over open
		// leaves the position unchanged.
		if (lbInOpenCube && lbOpenBelow)
		{
			this.mPosition.y = this.mPosition.y - Time.deltaTime;
		}
		if (!lbInOpenCube && !lbOpenBelow)
		{
			this.mPosition.y = this.mPosition.y + Time.deltaTime;
		}
		if (!lbOpenBelow && lbInOpenCube)
		{
			this.mbOnFloor = true;
		}
		base.transform.position = this.mPosition;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		// These clamps change only the local copy used by the probes below; Update reloads
		// mPosition from the transform next frame.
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
		// The probe sits two units ahead along the unit forward and 1.5 up.
		Vector3 lProbe = this.mPosition + this.mForwards + this.mForwards + this.lHeightMod;
		long x = this.mnOffsetX + (long)Mathf.Floor(lProbe.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(lProbe.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(lProbe.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		if (cube == eCubeTypes.NULL)
		{
			// Returning before the new cube is recorded makes the probe run again next frame.
			return;
		}
		ushort lCubeBelow = WorldScript.instance.GetCube(x, y - 1L, z);
		bool lbSolidBelow = true;
		if (lCubeBelow == eCubeTypes.Air || lCubeBelow == eCubeTypes.Water)
		{
			lbSolidBelow = false;
		}
		// The spot ahead counts as walkable only when it is air or water over a cube that is
		// neither.
		if (!((cube == eCubeTypes.Air || cube == eCubeTypes.Water) && lbSolidBelow))
		{
			lProbe = this.mPosition - this.mRight + this.lHeightMod;
			x = this.mnOffsetX + (long)Mathf.Floor(lProbe.x);
			y = this.mnOffsetY + (long)Mathf.Floor(lProbe.y);
			z = this.mnOffsetZ + (long)Mathf.Floor(lProbe.z);
			ushort lLeftCube = WorldScript.instance.GetCube(x, y, z);
			lProbe = this.mPosition + this.mRight + this.lHeightMod;
			x = this.mnOffsetX + (long)Mathf.Floor(lProbe.x);
			y = this.mnOffsetY + (long)Mathf.Floor(lProbe.y);
			z = this.mnOffsetZ + (long)Mathf.Floor(lProbe.z);
			ushort lRightCube = WorldScript.instance.GetCube(x, y, z);
			// Right is checked last, so with both sides open the bot turns right 90. Only left
			// open gives -90, and neither side open gives 180.
			if (lLeftCube == eCubeTypes.Air || lLeftCube == eCubeTypes.Water)
			{
				this.mrSpinRemaining = -90f;
			}
			if (lRightCube == eCubeTypes.Air || lRightCube == eCubeTypes.Water)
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
		Vector3 lScreenPos = Camera.current.WorldToScreenPoint(position);
		lScreenPos.y = (float)Screen.height - lScreenPos.y;
		string lXPrefix = "X:";
		string lLabelStart = lXPrefix;
		Vector3 position2 = base.transform.position;
		string lXValue = position2.x.ToString("F2");
		string lZPrefix = "Z:";
		Vector3 position3 = base.transform.position;
		// The label reads like X:12.50Z:3.25, with no space between the parts.
		string lLabel = lLabelStart + lXValue + lZPrefix + position3.z.ToString("F2");
		float lrHalfWidth = (float)lLabel.Length;
		// The box extends 3.75 pixels per character on each side of the point.
		lrHalfWidth *= this.lrNameScale;
		GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y - 24f, lrHalfWidth * 2f, 24f), lLabel);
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
