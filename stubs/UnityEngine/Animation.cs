// Stand-in for the engine's part: legacy animation (Animation, AnimationState, AnimationClip). No assets
// exist, so each animation named by a script is a blank clip of zero length: it is known to the component
// from then on, and it is finished as soon as it starts, so nothing is ever playing.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class AnimationClip : Object
	{
	}

	public class AnimationState
	{
		public AnimationClip clip;
		public float speed = 1f;
	}

	public class Animation : Behaviour, IEnumerable
	{
		readonly List<AnimationState> mStates = new List<AnimationState>();

		public AnimationState this[string name] { get { return State(name); } }

		AnimationState State(string name)
		{
			if (name == null) return null;
			foreach (AnimationState s in mStates) if (s.clip.name == name) return s;
			AnimationState lState = new AnimationState();
			lState.clip = new AnimationClip();
			lState.clip.name = name;
			mStates.Add(lState);
			return lState;
		}

		public bool isPlaying { get { return false; } }

		public bool Play(string animation) { return State(animation) != null; }
		public void CrossFade(string animation) { State(animation); }
		public void CrossFade(string animation, float fadeLength) { State(animation); }
		public void CrossFade(string animation, float fadeLength, PlayMode mode) { State(animation); }
		public void Blend(string animation, float targetWeight, float fadeLength) { State(animation); }
		public void Stop() { }

		public AnimationClip GetClip(string name)
		{
			foreach (AnimationState s in mStates) if (s.clip.name == name) return s.clip;
			return null;
		}

		public int GetClipCount() { return mStates.Count; }

		public IEnumerator GetEnumerator() { return mStates.GetEnumerator(); }
	}
}
