/*
 * Tunes QualitySettings.lodBias while auto-balancing is on. The bias rises 0.25 per second while
 * the frame rate meets the target and falls at the same rate when it is 5 or more below, within
 * roughly 0.5 to 8.
 */
using UnityEngine;

public class BalanceLODForFPS : MonoBehaviour
{
	private int mnUpdates;

	private float mrMaxLODBias = 8f;

	private float mrMinLODBias = 0.5f;

	private float mrDefaultLOD = 1f;

	private void Start()
	{
		mrDefaultLOD = QualitySettings.lodBias;
	}

	private void Update()
	{
		if (PersistentSettings.AutoBalanceFrameRate)
		{
			float lrTargetFPS = PersistentSettings.TargetFrameRate;
			mnUpdates++;
			if (CamDetail.FPS >= lrTargetFPS && QualitySettings.lodBias < mrMaxLODBias)
			{
				QualitySettings.lodBias += Time.deltaTime * 0.25f;
			}
			// The 5 fps gap leaves a dead band in which the bias holds steady. FPS > 0 skips
			// readings where no rate has been measured.
			if (CamDetail.FPS <= lrTargetFPS - 5f && CamDetail.FPS > 0f && QualitySettings.lodBias > mrMinLODBias)
			{
				QualitySettings.lodBias -= Time.deltaTime * 0.25f;
			}
		}
	}
}
