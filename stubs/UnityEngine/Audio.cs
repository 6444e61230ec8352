// Stand-in for the engine's part: audio (AudioSource, AudioClip, AudioListener, AudioReverbZone) with no
// audio device: state is kept, nothing is heard. Clips carry no sound data, so a one-shot sound ends at
// once and only a looping source keeps playing until stopped.
namespace UnityEngine
{
	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public float volume = 1f;
		public float pitch = 1f;
		public int priority = 128;
		public float maxDistance = 500f;
		bool mbPlaying;

		public bool isPlaying { get { return mbPlaying && loop && clip != null; } }

		public void Play() { mbPlaying = true; }
		public void Stop() { mbPlaying = false; }
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
	}

	public class AudioListener : Behaviour
	{
		public static float volume = 1f;
	}

	public class AudioReverbZone : Behaviour
	{
		public int reflections = -10000;
		public float reflectionsDelay;
		public int reverb = -10000;
		public float reverbDelay;
	}
}
