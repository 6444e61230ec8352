/*
 * Resets world rotation to identity every frame, ignoring parent rotation.
 */
using UnityEngine;

public class LockRotation : MonoBehaviour
{
    void Start()
    {

    }

    void Update()
    {
        transform.rotation = Quaternion.identity;
    }
}
