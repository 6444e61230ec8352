// Stand-in for the engine's part: particles (ParticleSystem with its emission module, the legacy
// ParticleEmitter, ParticleSystemRenderer). Nothing is simulated or drawn; the settings are kept.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		public float emissionRate = 10f;
		public bool enableEmission = true;
		public bool loop = true;
		public Color startColor = Color.white;
		public float startLifetime = 5f;

		public void Emit(int count) { }

		// A view on this system's emission settings: setting through a copy changes the system.
		public EmissionModule emission { get { return new EmissionModule(this); } }

		public struct EmissionModule
		{
			readonly ParticleSystem mSystem;

			internal EmissionModule(ParticleSystem system) { mSystem = system; }

			public bool enabled { get { return mSystem.enableEmission; } set { mSystem.enableEmission = value; } }

			public MinMaxCurve rate
			{
				get { MinMaxCurve c = new MinMaxCurve(); c.constantMax = mSystem.emissionRate; return c; }
				set { mSystem.emissionRate = value.constantMax; }
			}
		}

		public struct MinMaxCurve
		{
			public float constantMax;
		}
	}

	public class ParticleSystemRenderer : Renderer
	{
	}

	public class ParticleEmitter : Component
	{
		public float minEmission;
		public float maxEmission;
	}
}
