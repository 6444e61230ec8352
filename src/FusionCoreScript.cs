/*
 * Shows a fusion core's operating state on its model. Start takes the payload, hides the spheres
 * and discharge particles, and records the generator audio's base range. Update acts only while
 * the core is linked and sends each operating state to its handler. Each handler compares against
 * mLastOperatingState, so its show, hide or scale work runs once on entering a state instead of
 * every frame. States with no handler of their own go to UpdateIdle.
 */
using UnityEngine;

/*
This goes on the FusionCore GameObject
with "FusionPowerCore" as the payload
*/
public class FusionCoreScript : MonoBehaviour 
{
	public GameObject OuterSphere;
	public GameObject InnerSphere;
	public GameObject DischargeParticlesSmall;
	public GameObject DischargeParticlesMedium;
	public GameObject DischargeParticlesLarge;
	public GameObject IdleSpark;
	
	AudioSource GeneratorSource;
	private ParticleSystem particle;
	private float particleStartSize;
	private float particleStartLifetime;
	private ParticleSystemRenderer particleRenderer;
	private float particleRendererLengthScale;
	private float particleRendererVelocityScale;
	/// <summary>
	/// The base audio range is kept so that adding the core diameter does not pile up each time
	/// Operating is entered again.
	/// </summary>
	private float audioDistance;
	private FusionPowerCore mCore;
	/// <summary>
	/// Starts at CoolingDown, so a core first seen cooling down needs no setup beyond Start's
	/// hiding.
	/// </summary>
	private FusionPowerCore.OperatingState mLastOperatingState;

	void Start()
	{
		mLastOperatingState = FusionPowerCore.OperatingState.CoolingDown;
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		if (wrapper == null)
			return;
		mCore = wrapper.mPayload as FusionPowerCore;
		if(mCore == null)
			throw new AssertException("FusionCoreScript could not find payload object!");
		OuterSphere.gameObject.SetActive(false);
		InnerSphere.gameObject.SetActive(false);
		DischargeParticlesSmall.gameObject.SetActive(false);
		DischargeParticlesMedium.gameObject.SetActive(false);
		DischargeParticlesLarge.gameObject.SetActive(false);
		GeneratorSource = InnerSphere.GetComponent<AudioSource>();
		audioDistance = GeneratorSource.maxDistance;
	}

	void Update()
	{
		if(mCore == null)
			return;
		// While unlinked, the visuals keep whatever state they last had.
		if(mCore.mLinkState != MachineEntity.MBMState.Linked)
			return;
		if(mCore.mOperatingState == FusionPowerCore.OperatingState.Operating)
		{
			UpdateOperating();
		}
		else if (mCore.mOperatingState == FusionPowerCore.OperatingState.WaitingForIgnition)
		{
			UpdateWaitingForIgnition();
		}
		else if (mCore.mOperatingState == FusionPowerCore.OperatingState.CoolingDown)
		{
			UpdateCoolingDown();
		}
		else
		{
			UpdateIdle();
		}
	}

	private void UpdateOperating()
	{
		if(mLastOperatingState != FusionPowerCore.OperatingState.Operating)
		{
			mLastOperatingState = FusionPowerCore.OperatingState.Operating;
			OuterSphere.SetActive(true);
			InnerSphere.SetActive(true);
			// Only the discharge system matching the core size is left active, and the other two
			// are switched off.
			if(mCore.mSize == FusionPowerCore.Size.Small)
			{
				DischargeParticlesSmall.SetActive(true);
				DischargeParticlesMedium.SetActive(false);
				DischargeParticlesLarge.SetActive(false);
			}
			if(mCore.mSize == FusionPowerCore.Size.Medium)
			{
				DischargeParticlesSmall.SetActive(false);
				DischargeParticlesMedium.SetActive(true);
				DischargeParticlesLarge.SetActive(false);
			}
			if(mCore.mSize == FusionPowerCore.Size.Large)
			{
				DischargeParticlesSmall.SetActive(false);
				DischargeParticlesMedium.SetActive(false);
				DischargeParticlesLarge.SetActive(true);
			}

			// Spheres are scaled to 75% of the core diameter; the light range is 20 plus the
			// diameter, and the audio range is the base plus the diameter.
			float rScale = FusionPowerCore.GetDiameter(mCore.mSize)*0.75f;
			Vector3 vScale = Vector3.one*rScale;
			OuterSphere.transform.localScale = vScale;
			InnerSphere.transform.localScale = vScale;
			InnerSphere.GetComponent<Light>().range = 20 + FusionPowerCore.GetDiameter(mCore.mSize);
			GeneratorSource.maxDistance = audioDistance + FusionPowerCore.GetDiameter(mCore.mSize);
		}
	}

	private void ScaleParticles(float scaleFactor)
	{
		particle.startLifetime = particleStartLifetime*scaleFactor;
	}

	private void UpdateWaitingForIgnition()
	{
		if(mLastOperatingState != FusionPowerCore.OperatingState.WaitingForIgnition)
		{
			mLastOperatingState = FusionPowerCore.OperatingState.WaitingForIgnition;
			OuterSphere.SetActive(false);
			InnerSphere.SetActive(false);
			DischargeParticlesSmall.SetActive(false);
			DischargeParticlesMedium.SetActive(false);
			DischargeParticlesLarge.SetActive(false);
		}
		// Pulses the idle spark between 0.75 and 1.25 of its size, using the time at 10 radians
		// per second.
		Vector3 vOscillate = Vector3.one*(1 + Mathf.Sin(Time.time*10)*0.25f);
		IdleSpark.transform.localScale = vOscillate;
	}

	private void UpdateCoolingDown()
	{
		if(mLastOperatingState != FusionPowerCore.OperatingState.CoolingDown)
		{
			mLastOperatingState = FusionPowerCore.OperatingState.CoolingDown;
			DischargeParticlesSmall.SetActive(false);
			DischargeParticlesMedium.SetActive(false);
			DischargeParticlesLarge.SetActive(false);
			InnerSphere.SetActive(false);
			OuterSphere.SetActive(false);
		}
	}

	private void UpdateIdle()
	{
		// This shares the CoolingDown marker with UpdateCoolingDown, so the block runs only when
		// coming from Operating or WaitingForIgnition.
		if(mLastOperatingState != FusionPowerCore.OperatingState.CoolingDown)
		{
			mLastOperatingState = FusionPowerCore.OperatingState.CoolingDown;
			OuterSphere.SetActive(false);
			InnerSphere.SetActive(false);
			DischargeParticlesSmall.SetActive(false);
			DischargeParticlesMedium.SetActive(false);
			DischargeParticlesLarge.SetActive(false);
			IdleSpark.transform.localScale = Vector3.one;
		}
	}

}
