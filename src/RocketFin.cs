using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// RocketFin scripterino
/// 
/// 
/// Used as an app-side attachment that places drag on the rocket using its rigidbody
/// 
/// </summary>

public class RocketFin : MonoBehaviour
{
    private Rigidbody mRigidBody;
    private RocketSim mParent;

    /// <summary>
    /// Drag is per-axis velocity squared times this factor times atmosphere rarity, e.g. 20 m/s up
    /// gives 400 * 0.05 = 20 before rarity.
    /// </summary>
    private float DragFactor = 0.05f;

    private void Awake()
    {
        mRigidBody = transform.root.GetComponent<Rigidbody>();
        mParent = transform.root.GetComponent<RocketSim>();
    }

    private void FixedUpdate()
    {
        if (mRigidBody == null)
        {
            return;
        }

        if (mParent.mrAtmosphereRarity <= 0)
        {
            return;
        }

        Vector3 VelSqared = mRigidBody.velocity;
        // Each component is squared keeping its sign, so the drag force opposes the direction of
        // travel.
        VelSqared.x *= Mathf.Abs(VelSqared.x);
        VelSqared.y *= Mathf.Abs(VelSqared.y);
        VelSqared.z *= Mathf.Abs(VelSqared.z);

        VelSqared *= DragFactor;

        VelSqared *= mParent.mrAtmosphereRarity;

        mRigidBody.AddForceAtPosition(-VelSqared, transform.position);
        
        Debug.DrawRay(transform.position, -VelSqared, Color.magenta, (5+0.1f));

    }
}
