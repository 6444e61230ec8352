// Stand-in for the engine's part: UnityEngine.Random, one shared seeded generator (safe to call from threads).
namespace UnityEngine
{
	public static class Random
	{
		static System.Random mRandom = new System.Random();
		static readonly object mLock = new object();

		// min inclusive, max exclusive (returns min when max <= min).
		public static int Range(int min, int max)
		{
			if (max <= min) return min;
			lock (mLock) return mRandom.Next(min, max);
		}

		// min and max both inclusive.
		public static float Range(float min, float max)
		{
			double d;
			lock (mLock) d = mRandom.Next(0, 16777217) / 16777216.0;
			return (float)(min + (max - min) * d);
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				// Uniform direction: uniform z in [-1,1] and angle around the z axis.
				float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI);
				float r = Mathf.Sqrt(1f - z * z);
				return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
			}
		}
	}
}
