using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// RocketComponent scripterino
/// 
/// 
/// Used as a app-side attachment script to mark additional mass to the RocketSim scripterino
/// 
/// </summary>

public class RocketComponent : MonoBehaviour
{
    /// <summary>
    /// Default mass, also used by RocketManager for parts spawned without this component.
    /// </summary>
    public float Mass = 5f;
}
