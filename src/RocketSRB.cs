/*
 * A solid booster on a rocket part that pushes the root Rigidbody along its up axis until its fuel
 * is gone. Update burns fuel in proportion to current thrust and keeps FuelMass current. After the
 * countdown, FixedUpdate ramps thrust with random jitter. LaunchPad reads GetMass from the prefab
 * to count propellant.
 */
using System;

using UnityEngine;

using System.Xml.Serialization;

/// <summary>
/// 
/// RocketSRB scripterino
/// 
/// 
/// Used as an app-side attachment script that provides bulk thrust and mass to the rocket until its internal fuel 
///   is expelled.
///   
///  VERY HIGH THRUST!!!!!
/// 
/// </summary>

public class RocketSRB : MonoBehaviour
{
    /// <summary>
    /// Static, so every booster shares the mass per unit of SolidFuel.
    /// </summary>
    public static float SolidFuelMass = 50f;


    private Rigidbody mRigidBody;

    private ParticleSystem ThrustParticles;
    private ParticleSystem SmokeParticles;

    private bool mbActive = false;

    public float CurrentThrust = 0;
    public float EnginePower = 25000;
    
    public float SolidFuel = 30;
    public float FuelMass = -1;

    private void Awake()
    {
        mRigidBody = transform.root.GetComponent<Rigidbody>();
        // Starts at 30 x 50 = 1500.
        FuelMass = SolidFuel * SolidFuelMass;
    }

    public float GetMass()
    {
        return SolidFuel * SolidFuelMass;
    }

    private void Update()
    {
        if (mRigidBody == null)
        {
            return;
        }
        if (!mbActive)
        {
            ThrustParticles = transform.Search("Thrust Particles").gameObject.GetComponent<ParticleSystem>();
            ThrustParticles.gameObject.SetActive(true);
            ThrustParticles.emissionRate = 0;

            SmokeParticles = transform.Search("Smoke Particles").gameObject.GetComponent<ParticleSystem>();
            SmokeParticles.gameObject.SetActive(true);
            SmokeParticles.emissionRate = 0;

            mbActive = true;
        }

        // Fraction of full power: at full thrust one unit burns per second, so 30 units last about
        // 30 seconds.
        float lrBurp = (CurrentThrust / EnginePower);

        SolidFuel -= lrBurp * Time.deltaTime;
        if (SolidFuel < 0)
        {
            // Once fuel runs out, thrust halves on every Update; FixedUpdate stops adding force
            // because SolidFuel is then 0.
            CurrentThrust *= 0.5f;
            SolidFuel = 0;
            SmokeParticles.emissionRate = 0;
        }

        FuelMass = SolidFuel * SolidFuelMass;
    }

    private void FixedUpdate()
    {
        if (mRigidBody == null)
        {
            return;
        }
        if (!mbActive)
        {
            return;
        }
        if(SolidFuel <= 0)
        {
            return;
        }

        if (RocketSim.FlightTime < 0)
        {
            SmokeParticles.emissionRate = 0;
            return;
        }

        if (CurrentThrust < EnginePower)
        {
            CurrentThrust += (EnginePower - CurrentThrust) / 32;
        }


        // Adds 0.8 to 1.2 every step, so thrust can sit a little above EnginePower.
        CurrentThrust += UnityEngine.Random.Range(0.8f, 1.2f);
        ThrustParticles.emissionRate = CurrentThrust / 2;

        if (CurrentThrust > 0)
        {
            SmokeParticles.emissionRate = 10;
            mRigidBody.AddForceAtPosition(transform.up * CurrentThrust, transform.position);
        }
    }
}
