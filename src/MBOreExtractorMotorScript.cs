using UnityEngine;

/*
This goes on the MBOreExtractorMotor GameObject
with "MBOreExtractorMotor" as the payload
*/
public class MBOreExtractorMotorScript : MonoBehaviour
{
	private MBOreExtractorMotor mMotor;

	void Start()
	{
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		if (wrapper == null)
			return;
		mMotor = wrapper.mPayload as MBOreExtractorMotor;
		if(mMotor == null)
			throw new AssertException("MBOreExtractorMotorScript could not find payload object!");
	}
		
	void Update()
	{
		// Nothing is updated until the motor has a drill, including pending rotations.
		if(mMotor == null || mMotor.mDrill == null)
			return;
		if (mMotor.mbRotateModel)
		{
			//just update it directly to be safe
			transform.rotation = mMotor.mTargetRotation;
			mMotor.mbRotateModel = false;
		}
	}
}
