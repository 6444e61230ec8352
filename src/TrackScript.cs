/*
 * Describes one piece of a linked track. From its position, direction and type it works out where
 * the next piece goes and turns its owner object to match. ConfigureNextPosition needs mPos,
 * meDirection and meType set first, and curves also need PreviousTrackPiece. Missing values are
 * logged, but the method still runs. Slope and curve pieces write a debug label to the owner's
 * TrackInfoRenderer.
 */
using System;
using UnityEngine;

public class TrackScript
{
	public enum eType
	{
		eUnknown = 0,
		eStraight = 1,
		eCurve = 2,
		eStation = 3,
		eSlope45Up = 4
	}

	public enum eDirection
	{
		eUnknown = 0,
		eNorth = 1,
		eWest = 2,
		eSouth = 3,
		eEast = 4
	}

	public enum eAttachedType
	{
		eNone = 0,
		eStation = 1
	}

	public eAttachedType meAttachedType = eAttachedType.eNone;

	public TrackScript PreviousTrackPiece = default(TrackScript);

	public TrackScript NextTrackPiece = default(TrackScript);

	public GameObject Owner = default(GameObject);

	public Vector3 mPos = default(Vector3);

	public Vector3 mNextPos = default(Vector3);

	public Vector3 mPrevPos = default(Vector3);

	public eDirection meDirection = eDirection.eUnknown;

	public eType meType = eType.eUnknown;

	public void ConfigureNextPosition()
	{
		// A piece placed exactly at the origin counts as unset here.
		if (this.mPos == Vector3.zero)
		{
			Debug.LogError("Track piece can't configure without position being set!");
		}
		if (this.meDirection == eDirection.eUnknown)
		{
			Debug.LogError("Track piece can't configure without direction being set!");
		}
		if (this.meType == eType.eUnknown)
		{
			Debug.LogError("Track piece can't configure without type being set!");
		}
		float lrAngle = 0f;
		// Straight pieces step one unit along meDirection: north is +z, south -z, west -x and east
		// +x.
		if (this.meType == eType.eStraight)
		{
			if (this.meDirection == eDirection.eNorth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 0f, 1f);
				lrAngle = 180f;
			}
			if (this.meDirection == eDirection.eSouth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 0f, -1f);
				lrAngle = 0f;
			}
			if (this.meDirection == eDirection.eWest)
			{
				this.mNextPos = this.mPos + new Vector3(-1f, 0f, 0f);
				lrAngle = -90f;
			}
			if (this.meDirection == eDirection.eEast)
			{
				this.mNextPos = this.mPos + new Vector3(1f, 0f, 0f);
				lrAngle = 90f;
			}
			if (this.Owner != null)
			{
				// Rotate adds to the current rotation, so calling this method twice turns the
				// owner twice.
				this.Owner.transform.Rotate(Vector3.up, lrAngle);
			}
		}
		// Slopes step the same way plus one unit up, so a north slope at (0,0,0) leads to (0,1,1).
		// Their north and south angles are swapped compared with straight pieces.
		if (this.meType == eType.eSlope45Up)
		{
			if (this.meDirection == eDirection.eNorth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 1f, 1f);
				lrAngle = 0f;
			}
			if (this.meDirection == eDirection.eSouth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 1f, -1f);
				lrAngle = 180f;
			}
			if (this.meDirection == eDirection.eWest)
			{
				this.mNextPos = this.mPos + new Vector3(-1f, 1f, 0f);
				lrAngle = -90f;
			}
			if (this.meDirection == eDirection.eEast)
			{
				this.mNextPos = this.mPos + new Vector3(1f, 1f, 0f);
				lrAngle = 90f;
			}
			if (this.Owner != null)
			{
				this.Owner.transform.Rotate(Vector3.up, lrAngle);
			}
			this.Owner.GetComponent<TrackInfoRenderer>().Info = "Slope :" + lrAngle.ToString("F2");
		}
		if (this.meType == eType.eCurve)
		{
			// Curves step in their own direction like straight pieces. The angle stays 45 only
			// when no rule below matches.
			lrAngle = 45f;
			if (this.meDirection == eDirection.eNorth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 0f, 1f);
			}
			if (this.meDirection == eDirection.eSouth)
			{
				this.mNextPos = this.mPos + new Vector3(0f, 0f, -1f);
			}
			if (this.meDirection == eDirection.eWest)
			{
				this.mNextPos = this.mPos + new Vector3(-1f, 0f, 0f);
			}
			if (this.meDirection == eDirection.eEast)
			{
				this.mNextPos = this.mPos + new Vector3(1f, 0f, 0f);
			}
			// The turn angle depends on the previous piece's direction: West from North is 180,
			// West from South -90, East from North 90 and East from South 0. Going straight on or
			// reversing is logged as an error and leaves 45.
			if (this.meDirection == eDirection.eWest)
			{
				if (this.PreviousTrackPiece.meDirection == eDirection.eNorth)
				{
					lrAngle = 180f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eSouth)
				{
					lrAngle = -90f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eWest)
				{
					Debug.LogError("Track can't curve West if previous piece was west!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eEast)
				{
					Debug.LogError("Track can't curve West if previous piece was east!");
				}
			}
			if (this.meDirection == eDirection.eEast)
			{
				if (this.PreviousTrackPiece.meDirection == eDirection.eNorth)
				{
					lrAngle = 90f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eSouth)
				{
					lrAngle = 0f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eWest)
				{
					Debug.LogError("Track can't curve East if previous piece was west!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eEast)
				{
					Debug.LogError("Track can't curve East if previous piece was eEast!");
				}
			}
			// South from West is 90 and South from East is 180; North from West is 0 and North
			// from East is -90.
			if (this.meDirection == eDirection.eSouth)
			{
				if (this.PreviousTrackPiece.meDirection == eDirection.eNorth)
				{
					Debug.LogError("Track can't curve South if previous piece was north!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eSouth)
				{
					Debug.LogError("Track can't curve South if previous piece was south!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eWest)
				{
					lrAngle = 90f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eEast)
				{
					lrAngle = 180f;
				}
			}
			if (this.meDirection == eDirection.eNorth)
			{
				if (this.PreviousTrackPiece.meDirection == eDirection.eNorth)
				{
					Debug.LogError("Track can't curve North if previous piece was north!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eSouth)
				{
					Debug.LogError("Track can't curve North if previous piece was south!");
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eWest)
				{
					lrAngle = 0f;
				}
				if (this.PreviousTrackPiece.meDirection == eDirection.eEast)
				{
					lrAngle = -90f;
				}
			}
			// The label reads, for example, "West from North angle 180".
			this.Owner.GetComponent<TrackInfoRenderer>().Info = this.meDirection.ToString() + " from " + this.PreviousTrackPiece.meDirection.ToString() + " angle " + lrAngle.ToString("F0");
			if (this.Owner != null)
			{
				this.Owner.transform.Rotate(Vector3.up, lrAngle);
			}
		}
	}
}
