/*
 * Turns and lights a robot head, with the server as the source of its facing. On the server the
 * head spins slowly while docked or otherwise steers toward the body's mVTT vector, and then it
 * publishes its forward vector through static fields on SpiderBody, toward which clients ease
 * their own heads. The eye light blends toward a colour picked from the body's static state flags.
 */
using UnityEngine;

public class SpiderHead : MonoBehaviour
{
	private SpiderBody mBody;

	private bool mbPlayerSpawned;

	private MeshRenderer mRenderer;

	private Light EyeLight;

	public bool mbHeadFacingWrongWay;

	private Light mStatusLight;

	private void Awake()
	{
		mBody = base.transform.root.GetComponentInChildren<SpiderBody>();
		EyeLight = Extensions.Search(base.transform, "EyeLight").GetComponent<Light>();
		mRenderer = base.GetComponent<MeshRenderer>();
	}

	private void Update()
	{
		if (!mbPlayerSpawned)
		{
			if (WorldScript.instance == null)
			{
				return;
			}
			if (WorldScript.instance.localPlayerInstance == null)
			{
				return;
			}
			mbPlayerSpawned = true;
		}
		if (SpiderBody.mbDockedAtBase)
		{
			if (WorldScript.mbIsServer)
			{
				// 0.35 degrees per frame at 60 frames per second, or 21 degrees a second at any
				// frame rate.
				base.transform.Rotate(0f, 0.35f * Time.deltaTime * 60f, 0f);
			}
			else
			{
				Vector3 lHeadForward = new Vector3(SpiderBody.HeadX, SpiderBody.HeadY, SpiderBody.HeadZ);
				// Each frame the head moves a frame-delta fraction of the remaining gap toward the
				// facing the server published.
				base.transform.forward += (lHeadForward - base.transform.forward) * Time.deltaTime;
			}
		}
		else if (!WorldScript.mbIsServer)
		{
			Vector3 lHeadForward = new Vector3(SpiderBody.HeadX, SpiderBody.HeadY, SpiderBody.HeadZ);
			base.transform.forward += (lHeadForward - base.transform.forward) * Time.deltaTime;
		}
		else
		{
			Vector3 lVTT = mBody.mVTT;
			float lrSideDot = Vector3.Dot(lVTT, base.transform.right);
			float lrForwardDot = Vector3.Dot(lVTT, base.transform.forward);
			if (lrForwardDot < 0f)
			{
				mbHeadFacingWrongWay = true;
			}
			else
			{
				mbHeadFacingWrongWay = false;
			}
			// Within 0.1 of straight ahead the head holds still; outside that band it turns at 12
			// degrees a second toward the side where the target lies.
			if (lrSideDot < -0.1f)
			{
				base.transform.Rotate(0f, -0.2f * Time.deltaTime * 60f, 0f);
			}
			if (lrSideDot > 0.1f)
			{
				base.transform.Rotate(0f, 0.2f * Time.deltaTime * 60f, 0f);
			}
		}
		if (WorldScript.mbIsServer)
		{
			SpiderBody.HeadX = base.transform.forward.x;
			SpiderBody.HeadY = base.transform.forward.y;
			SpiderBody.HeadZ = base.transform.forward.z;
		}
		if (mRenderer.isVisible)
		{
			Color32 color;
			// Defending takes precedence over docking, and docking over docked.
			if (SpiderBody.mbDefendingBase)
			{
				color = new Color32(byte.MaxValue, 19, 0, byte.MaxValue);
			}
			else if (SpiderBody.mbDockingAtBase)
			{
				color = new Color32(19, byte.MaxValue, 0, byte.MaxValue);
			}
			else if (SpiderBody.mbDockedAtBase)
			{
				// The green channel cycles with fixed time and wraps roughly every two seconds
				// (255 / 128), which pulses the docked colour.
				color = new Color32(32, (byte)(Time.fixedTime * 128f % 255f), byte.MaxValue, byte.MaxValue);
			}
			else
			{
				color = new Color32(192, 192, 192, byte.MaxValue);
			}
			// The light moves a frame-delta fraction toward the target colour, and only while the
			// head renderer is visible.
			EyeLight.color = Color32.Lerp(EyeLight.color, color, Time.deltaTime);
		}
	}
}
