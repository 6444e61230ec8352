/*
 * Stretches the pylon model along local Z to fit its core's size. Update retries every frame until
 * the payload and its core exist, then scales once, e.g. a pylon size of 10 doubles the Z scale.
 */
using UnityEngine;

/*
This goes on the FusionPylon GameObject
with "FusionPowerPylon" as the payload
*/
public class FusionPylonScript : MonoBehaviour 
{
	public GameObject PylonObject;
	private FusionPowerPylon mPylon;
	/// <summary>
	/// Set after scaling so that the multiplication is never applied a second time.
	/// </summary>
	private bool scaled;

	void Start()
	{
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		if (wrapper == null)
			return;
		mPylon = wrapper.mPayload as FusionPowerPylon;
		if(mPylon == null)
			throw new AssertException("FusionPylonScript could not find payload object!");
	}

	void Update()
	{
		if(!scaled)
			AttemptScale();
	}

	private void AttemptScale()
	{
		if(mPylon == null)
			return;
		if(mPylon.mCore == null)
			return;
		float rPylonSize = FusionPowerPylon.GetPylonSize(mPylon.mCore.mSize)/5.0f;
		Vector3 vScale = PylonObject.transform.localScale;
		vScale.z *= rPylonSize;
		PylonObject.transform.localScale = vScale;
		scaled = true;
	}

}
