/*
 * Fades a light geometrically each physics step, from a start intensity restored on every enable.
 * The result is clamped to the range 0 to 8.
 */
using UnityEngine;

public class AutoFadeLight : MonoBehaviour
{
	public float FadeRate = 0.5f;

	public float StartIntensity = 8f;

	private void Start()
	{
		StartIntensity = GetComponent<Light>().intensity;
	}

	private void OnEnable()
	{
		GetComponent<Light>().intensity = StartIntensity;
	}

	private void FixedUpdate()
	{
		// With FadeRate 0.5, 8 halves each step to 4, 2, 1 and so on. After seven steps it is
		// 0.0625, which is below 0.1 and snaps to 0.
		GetComponent<Light>().intensity *= FadeRate;
		if (GetComponent<Light>().intensity < 0.1f)
		{
			GetComponent<Light>().intensity = 0f;
		}
		// A FadeRate above 1 would grow the light instead. This cap keeps it at 8.
		if (GetComponent<Light>().intensity > 8f)
		{
			GetComponent<Light>().intensity = 8f;
		}
	}
}
