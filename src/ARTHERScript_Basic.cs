/*
 * Uses the same column-stepping logic as ARTHERScript but with no brain. The agent goes straight
 * ahead at 1.1 units per second, yaws slowly in short bursts, and eases its Y toward the tracked
 * step height. Start copies the frustum origin used to turn Unity positions into world cube
 * coordinates. Update runs the column check before moving, so a new step height applies in the
 * same frame.
 */
using System;
using UnityEngine;

public class ARTHERScript_Basic : MonoBehaviour
{
	private void Start()
	{
		this.mrCubeHeight = base.transform.position.y;
		this.mnWorldX = -1;
		this.mnWorldZ = -1;
		// The random start staggers each instance's turning bursts so they don't all turn on the
		// same frames.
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
		int lnCubeX = Mathf.FloorToInt(this.mPosition.x);
		int lnCubeZ = Mathf.FloorToInt(this.mPosition.z);
		if (lnCubeX != this.mnWorldX || lnCubeZ != this.mnWorldZ)
		{
			this.MoveToNewCube(lnCubeX, lnCubeZ);
		}
		// Turns only on 10 of every 120 updates, at 2 degrees per second of frame time.
		if (this.mnUpdates % 120 < 10)
		{
			base.transform.Rotate(Vector3.up, Time.deltaTime * 2f);
		}
		Vector3 forward = base.transform.forward;
		Vector3 vector = this.mPosition;
		float lrHeight = vector.y;
		// Closes the height gap in proportion to frame time, so the agent approaches the step
		// height smoothly rather than snapping. With a gap of 1 and deltaTime 0.02 it rises 0.02.
		float lrHeightGap = this.mrCubeHeight - lrHeight;
		vector.y += lrHeightGap * Time.deltaTime;
		vector += forward * Time.deltaTime * 1.1f;
		base.transform.position = vector;
	}

	private void MoveToNewCube(int lnCubeX, int lnCubeZ)
	{
		long x = this.mnOffsetX + (long)Mathf.Floor(this.mPosition.x);
		long y = this.mnOffsetY + (long)Mathf.Floor(this.mPosition.y);
		long z = this.mnOffsetZ + (long)Mathf.Floor(this.mPosition.z);
		ushort cube = WorldScript.instance.GetCube(x, y, z);
		// Returning before mnWorldX and mnWorldZ are stored makes the next frame try this column
		// again.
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
		// Open over open lowers the step height by one and solid over solid raises it by one, with
		// 1 as the lowest value. For example, 1 over air stays 1.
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
