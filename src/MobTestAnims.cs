/*
 * Cycles through an object's animation clips for testing: every 120 fixed updates it cross-fades
 * over 0.3 seconds to the next clip.
 */
using UnityEngine;

public class MobTestAnims : MonoBehaviour {

	int mnUpdates =0;

	void FixedUpdate () {
		mnUpdates ++;

		int lnTimer = 120;

		if ( mnUpdates % lnTimer == 0 )
		{
			// At update 240 the index is 2, and it then wraps by clip count, so with three clips
			// the order is 1, 2, 0.
			int lnIndex = mnUpdates / lnTimer;

			if ( GetComponent<Animation>() == null )
			{
				Debug.LogError("Error, " + gameObject.name + " of " + gameObject.transform.root + " can't animate, it has no animator!");
				return;
			}

			lnIndex %= GetComponent<Animation>().GetClipCount();

			GetComponent<Animation>().CrossFade(GetClipByIndex(lnIndex).name,0.3f);

		}
	}

	private AnimationClip GetClipByIndex(int index)
	{
		int i=0;
		
		// Clips are found by counting the Animation component's states in enumeration order.
		foreach(AnimationState state in GetComponent<Animation>())
		{
			if(i==index)
			{
				return state.clip;
			}
			
			i++;
		}
		
		return null;
	}
}
