/*
 * Moves an agent each frame by blending its facing with the direction its MinionBrainScript
 * reports in mVecToTarg. It also tracks a step height that changes by whole units whenever the
 * agent crosses into a new world column. Start builds the power and brain pair and copies the
 * player frustum origin. MoveToNewCube adds that origin to the floored Unity position to get world
 * cube coordinates. Update runs power, then brain, then the column check, then the move, and
 * xOnGUI draws the tracked height above the agent.
 */
using System;
using UnityEngine;

public class ARTHERScript : MonoBehaviour
{
	private void Start()
	{
		// The step height starts at the spawn Y and afterwards changes only in whole steps, inside
		// MoveToNewCube.
		this.mrCubeHeight = base.transform.position.y;
		// The -1 values make the first Update see a column change and run MoveToNewCube, unless
		// both floored coordinates are also -1.
		this.mnWorldX = -1;
		this.mnWorldZ = -1;
		this.mnUpdates = UnityEngine.Random.Range(0, 1000);
		this.mPower = new MinionPowerScript();
		this.mBrain = new MinionBrainScript(this.mPower);
		WorldFrustrum mPlayerFrustrum = WorldScript.instance.mPlayerFrustrum;
		this.mnOffsetX = mPlayerFrustrum.mOriginX;
		this.mnOffsetY = mPlayerFrustrum.mOriginY;
		this.mnOffsetZ = mPlayerFrustrum.mOriginZ;
	}

	private void Update()
	{
		this.mPosition = base.transform.position;
		this.mPower.Update(Time.deltaTime);
		this.mBrain.Update(this.mPosition, Time.deltaTime);
		this.mnUpdates++;
		int lnCubeX = Mathf.FloorToInt(this.mPosition.x);
		int lnCubeZ = Mathf.FloorToInt(this.mPosition.z);
		if (lnCubeX != this.mnWorldX || lnCubeZ != this.mnWorldZ)
		{
			this.MoveToNewCube(lnCubeX, lnCubeZ);
		}
		Vector3 vector = base.transform.forward;
		vector += this.mBrain.mVecToTarg;
		// Averages the unit facing with the brain's target vector. If both are the same unit
		// direction the result is that unit vector, and the agent moves at 1.1 units per second.
		vector /= 2f;
		Vector3 lNewPosition = this.mPosition;
		lNewPosition += vector * Time.deltaTime * 1.1f;
		base.transform.position = lNewPosition;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		// A NULL lookup returns before mnWorldX and mnWorldZ are stored, so the same column is
		// tried again next frame.
		if (cube == eCubeTypes.NULL)
		{
			return;
		}
		ushort lCubeBelow = WorldScript.instance.GetCube(x, y - 1L, z);
		bool lbCubeIsAirOrWater = false;
		bool lbBelowIsAirOrWater = false;
		if (cube == eCubeTypes.Air)
		{
			lbCubeIsAirOrWater = true;
		}
		if (cube == eCubeTypes.Water)
		{
			lbCubeIsAirOrWater = true;
		}
		if (lCubeBelow == eCubeTypes.Air)
		{
			lbBelowIsAirOrWater = true;
		}
		if (lCubeBelow == eCubeTypes.Water)
		{
			lbBelowIsAirOrWater = true;
		}
		// An open cube over an open cube steps down one, solid over solid steps up one, and a mix
		// leaves the height alone. For example, height 5 over air becomes 4, and the floor of 1
		// below stops it going lower than 1.
		if (lbCubeIsAirOrWater && lbBelowIsAirOrWater)
		{
			this.mrCubeHeight -= 1f;
		}
		if (!lbCubeIsAirOrWater && !lbBelowIsAirOrWater)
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
		string lsHeightLabel = this.mrCubeHeight.ToString();
		float lrHalfWidth = (float)lsHeightLabel.Length;
		lrHalfWidth *= this.lrNameScale;
		lrHalfWidth = 16f;
		GUI.Box(new Rect(vector.x - lrHalfWidth, vector.y - 24f, lrHalfWidth * 2f, 24f), lsHeightLabel);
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
