using System.Linq;
using UnityEngine;

public class LiftEntityUnity : MonoBehaviour {
        public Vector3 mStartPos;
    public GameObject PistonObject;
    public T1_LiftEntity mMachineEntity;

    public bool mbFirstRun = true;
    // Use this for initialization
    void Start () {
        // Captured once; UpdatePositions always offsets from here, never from the current
        // position, so offsets never accumulate.
        mStartPos = transform.position;
	}

    public void DroppingEntity()
    {
        mMachineEntity = null;
    }

    void FixedUpdate()
    {
        T1_LiftEntity machineEntity = mMachineEntity;
        if (ReferenceEquals(machineEntity, null) == true)
        {
            // This machine entity has been unlinked from this unity behaviour
            // Soon we should get destroyed.
            return;
        }
        machineEntity.HandleFixedUpdate();
    }

    /// <summary>
    /// Piston centre sits at half the extension minus 0.5 and its Y scale equals the extension: at
    /// extend 4, centre 1.5 above the start, scale 4.
    /// </summary>
    public void UpdatePositions(float currentExtend)
    {
        // Update the main head
        transform.position = mStartPos + new Vector3(0, currentExtend, 0);

        // Now the Piston
        PistonObject.transform.position = mStartPos + new Vector3(0, currentExtend/2-0.5f, 0);
        PistonObject.transform.localScale = new Vector3(1, currentExtend, 1);

        mbFirstRun = false;
    }

    public void ExtentsUpdated()
    {

    }
}
