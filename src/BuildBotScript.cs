/*
 * Moves a builder bot to wherever its MinionBrainScript puts it once the player has spawned, and
 * labels it on screen with the brain's job, goal and task.
 */
using UnityEngine;

public class BuildBotScript : MonoBehaviour
{
	private void Awake()
	{
		// Built in Awake, so mBrain is set before any Start call runs.
		this.mPower = new MinionPowerScript();
		this.mBrain = new MinionBrainScript(this.mPower);
	}

	private void Start()
	{
	}

	private void Update()
	{
		if (!GameState.PlayerSpawned)
		{
			return;
		}
		this.mBrain.Update(base.transform.position, Time.deltaTime);
		// The brain gets the current position and the result is read back from mPos, so the brain
		// alone decides movement.
		base.transform.position = this.mBrain.mPos;
	}

	public void xOnGUI()
	{
		string text = "Builder";
		if (Camera.current == null)
		{
			return;
		}
		Vector3 position = base.transform.position;
		Vector3 vector = Camera.current.WorldToScreenPoint(position);
		// A z below 0 means the point is behind the camera, so no label is drawn.
		if (vector.z < 0f)
		{
			return;
		}
		vector.y = (float)Screen.height - vector.y;
		string lLabel = string.Concat(new object[]
		{
			text,
			this.mBrain.meJob,
			":",
			this.mBrain.meGoal,
			":",
			this.mBrain.meTask
		});
		float lrHalfWidth = (float)lLabel.Length;
		// The half width is 4 pixels per character; for example, a 20-character label gets a box
		// 160 wide.
		lrHalfWidth *= this.lrNameScale;
		GUI.Box(new Rect(vector.x - lrHalfWidth, vector.y - 24f, lrHalfWidth * 2f, 24f), lLabel);
	}

	public MinionBrainScript mBrain;

	private MinionPowerScript mPower;

	private float lrNameScale = 4f;
}
