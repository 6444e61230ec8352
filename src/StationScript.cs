/*
 * Simulates a station whose stock grows by 10 per second, shows the amount as a label above it and
 * lets callers draw resources from it.
 */
using UnityEngine;

public class StationScript : MonoBehaviour
{
	public ParticleSystem LoadingParticles = default(ParticleSystem);

	public float mrAvailableResources = 0f;

	public string Info = string.Empty;

	private float lrNameScale = 4f;

	private void Start()
	{
	}

	private void Update()
	{
		this.mrAvailableResources += Time.deltaTime * 10f;
		// Formatted to one decimal, for example 12.5.
		this.Info = this.mrAvailableResources.ToString("F1");
	}

	/// <summary>
	/// Unity calls only methods named OnGUI on its own, so this label is drawn only if something
	/// calls it directly.
	/// </summary>
	public void xOnGUI()
	{
		if (!(this.Info == string.Empty) && !(Camera.current == null))
		{
			Vector3 position = base.transform.position;
			Vector3 lScreenPos = Camera.current.WorldToScreenPoint(position);
			if (!(lScreenPos.z < 0f))
			{
				lScreenPos.y = (float)Screen.height - lScreenPos.y;
				string info = this.Info;
				float lrHalfWidth = info.Length;
				lrHalfWidth *= this.lrNameScale;
				GUI.Box(new Rect(lScreenPos.x - lrHalfWidth, lScreenPos.y - 24f, lrHalfWidth * 2f, 24f), info);
			}
		}
	}

	public void RemoveResources(float lrAmount)
	{
		this.mrAvailableResources -= lrAmount;
		if (this.mrAvailableResources < 0f)
		{
			Debug.LogError("No! Station removed TOO MANY resources!");
		}
		// 60 particles are emitted on every removal, whatever the amount.
		this.LoadingParticles.Emit(60);
	}
}
