/*
 * Animates an ore extractor drill from its payload. Start finds the renderers, particle systems
 * and hurt trigger by child name. Update applies any pending rotation and sets the head glow from
 * motor power. It spins the wheel up while mining with a motor and lets it coasts down otherwise.
 * It also sets particle emission, which fades with player distance, sets contact damage from wheel
 * speed, and shakes the wheel when it is extended.
 */
using UnityEngine;

/*
This goes on the MBOreExtractorDrill GameObject
with "MBOreExtractorDrill" as the payload
*/
public class MBOreExtractorDrillScript : MonoBehaviour
{
	public const float DRILL_ROTATE_SPEED = 360.0f;
	public Transform Wheel;
	private float wheelRotationRate;
	private float wheelAngle;
	private MBOreExtractorDrill mDrill;
	private MaterialPropertyBlock mMPB;
	private Renderer mDrillHeadRenderer;
	private Renderer mDrillHolderRenderer;
	private ParticleSystem mRubbleParticles;
	private ParticleSystem mDustParticles;
	private ParticleSystem mSparkParticles;
	private HurtPlayerOnStay mDrillHurt;
	private float mrJolt;
	/// <summary>
	/// Rises toward about 0.5 while mining and shrinks 2.5% per frame otherwise; it pushes the
	/// wheel forward and takes away from its spin.
	/// </summary>
	private float mrDrillRetract;
	private float mrPowerLerp;
	private float mrHolderGlow;

	void Start()
	{
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		if (wrapper == null)
			return;
		mDrill = wrapper.mPayload as MBOreExtractorDrill;
		if(mDrill == null)
			throw new AssertException("MBOreExtractorDrillScript could not find payload object!");
		mMPB = new MaterialPropertyBlock ();
		mDrillHeadRenderer = Wheel.transform.Search("TrencherDrillHeadT4").GetComponent<Renderer>();
		mDrillHolderRenderer = transform.Search ("TrencherDrillT4").GetComponent<Renderer>();
		mRubbleParticles = transform.Search("DrillParticles").GetComponent<ParticleSystem>();
		mDustParticles = transform.Search("Dust").GetComponent<ParticleSystem>();
		mSparkParticles = transform.Search("MiningSparks").GetComponent<ParticleSystem>();
		mDrillHurt = transform.Search ("DrillHurt").GetComponent<HurtPlayerOnStay> ();
	}

	void Update()
	{
		if(mDrill == null)
			return;
		if (mDrill.mbRotateModel)
		{
			//just update it directly to be safe
			transform.rotation = mDrill.mTargetRotation;
			// Clearing the flag makes each rotation request apply only once.
			mDrill.mbRotateModel = false;
		}
		if(Wheel != null)
		{
			float rPower = 0.0f;
			if(mDrill.mMotor != null)
				rPower = mDrill.mMotor.mrCurrentPower/mDrill.mMotor.mrMaxPower;
			mrPowerLerp += (rPower-mrPowerLerp)*Time.deltaTime;
			// One property block serves both renderers: the head gets the power glow here, then
			// the same block is overwritten with the holder glow below.
			mMPB.SetFloat("_GlowMult", rPower*8.0f);
			mDrillHeadRenderer.SetPropertyBlock(mMPB);
			if(mDrill.mOperatingState == MBOreExtractorDrill.OperatingState.Mining && mDrill.mMotor != null)
			{
				if(mrDrillRetract < 0.5f)
					mrDrillRetract += Time.deltaTime;
				// Closes a quarter of the gap to 360 per second, easing toward full speed.
				wheelRotationRate += (DRILL_ROTATE_SPEED-wheelRotationRate)*Time.deltaTime*0.25f;
				if(mrHolderGlow < 1.0f)
					mrHolderGlow += Time.deltaTime;
				// Emission falls with distance, e.g. rate 360 at distance 20 gives 260 rubble, 52
				// dust and 104 sparks, and 72 or more units gives zero.
				float emit = (wheelRotationRate * 1.0f)-(mDrill.mDistanceToPlayer*5.0f);
				if(mrDrillRetract < 0.0f)
					emit = 0.0f;
				if(emit < 0.0f)
					emit = 0.0f;
				mRubbleParticles.SetEmissionRate(emit);
				mDustParticles.SetEmissionRate(emit/5.0f);
				mSparkParticles.SetEmissionRate(emit/2.5f);
			}
			else
			{
				mrHolderGlow *= 0.75f;
				mrDrillRetract *= 0.975f;
				// Per-frame decay, snapped to zero below 0.015 so the wheel actually stops.
				wheelRotationRate *= 0.95f;
				if(wheelRotationRate < 0.015f)
					wheelRotationRate = 0.0f;
				mRubbleParticles.SetEmissionRate(0.0f);
				mDustParticles.SetEmissionRate(0.0f);
				mSparkParticles.SetEmissionRate(0.0f);
			}
			// Contact damage follows wheel speed truncated to an integer, reaching 360 per second
			// at full speed.
			mDrillHurt.DamagePerSecond = (int)wheelRotationRate;
			mMPB.SetFloat("_GlowMult", mrHolderGlow*8.0f);
			mDrillHolderRenderer.SetPropertyBlock(mMPB);
			wheelAngle += (wheelRotationRate-mrDrillRetract)*Time.deltaTime;
			this.Wheel.localRotation = Quaternion.AngleAxis(wheelAngle, Vector3.right);

			float rShake = 0.0f;
			// Shake applies only once the drill is almost fully extended; a 1-in-100 chance per
			// frame adds a 0.1 jolt that halves each frame.
			if(mrDrillRetract > 0.45f)
			{
				rShake = Mathf.Sin(wheelRotationRate*3.3f)*0.015f;
				rShake += Mathf.Sin(wheelRotationRate*5.0f)*0.01f;
				rShake += Random.Range(-0.02f, 0.02f);
				if(Random.Range(0,100) == 0)
					mrJolt = 0.1f;
			}
			// The Z offset runs from -0.25 when retracted to about 0.25 when extended, plus jolt
			// and shake.
			this.Wheel.localPosition = new Vector3(0, 0, mrJolt+rShake+mrDrillRetract-0.25f);
			mrJolt *= 0.5f;
		}
	}
}
