using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// RocketFuelTank scripterino
/// 
/// 
/// Used as an app-side attachment script to provide fuel to the RocketSim
/// 
/// </summary>

public class RocketFuelTank : MonoBehaviour
{
    /// <summary>
    /// Used as the fuel mass per tank when the pad totals rocket mass.
    /// </summary>
    public float MaxFuel = 500;
    public float FuelLeft = 500;
}
