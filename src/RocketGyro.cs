using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// RocketGyro Script
/// 
/// 
/// Used as an app-side attachment script that applies a turning force to the RocketSim to keep it pointing towards the target direction
/// 
/// </summary>

public class RocketGyro : MonoBehaviour
{
    private Rigidbody mRigidBody;

    public bool Intelligent;

    public float Strength = 5;


    private void Awake()
    {

        mRigidBody = transform.root.GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Pushes the part toward the target direction at its own position, so parts off the centre of
    /// mass produce a turning torque; no damping is applied.
    /// </summary>
    private void FixedUpdate()
    {
        if (mRigidBody == null)
        {
            return;
        }

        Vector3 CurrentDir = transform.up;
        Vector3 TargetDir = RocketSim.TargetFlightForwards;
        Vector3 Diff = TargetDir - CurrentDir;

        mRigidBody.AddForceAtPosition(Diff * Strength, transform.position);

        Debug.DrawRay(transform.position, Diff, Color.cyan, 15);
        Debug.DrawRay(transform.position, transform.forward, Color.blue, 15);
    }
}
