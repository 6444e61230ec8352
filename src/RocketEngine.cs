/*
 * A liquid rocket engine attached to a rocket part. It pushes the root Rigidbody along its own up
 * axis once the countdown ends. The first Update finds its particle children and applies the
 * global power scalar once. FixedUpdate then ramps thrust toward EnginePower and weights the push
 * by how well the engine points along RocketSim.TargetFlightForwards.
 */
using System;

using UnityEngine;

using System.Xml.Serialization;
using Object = UnityEngine.Object;

/// <summary>
/// 
/// RocketEngine Script
/// 
/// 
///    Used as an app-side attachment that gives thrust to the RocketSim
/// 
/// </summary>

public class RocketEngine : MonoBehaviour
{
    private Rigidbody mRigidBody;

    public float SpecificImpulse = 0;

    private ParticleSystem ThrustParticles;
    private ParticleSystem SmokeParticles;

    public static int EngineID = 0;
    private bool mbActive = false;

    public float CurrentThrust = 0;
    private float mrSmoothness = 1f;
    public float EnginePower = 10;

    public void CalculateSpecificImpulse()
    {
        // RocketManager.Start calls this on the prefab, before any scalar is applied.
        SpecificImpulse = EnginePower * RocketSim.Fuel_Efficiency;
    }

    private void Awake()
    {
        mRigidBody = transform.root.GetComponent<Rigidbody>();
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

            mbActive = true;

            mrSmoothness = RocketSim.Engine_Smoothness;
            // mbActive gates this block, so each instance applies the scalar exactly once.
            EnginePower *= RocketManager.EnginePowerScalar;
        }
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
        
        if(RocketSim.FlightTime < 0)
        {
            SmokeParticles.emissionRate = 0;
            return;
        }

        if (CurrentThrust <= 0)
        {
            SmokeParticles.emissionRate = 0;
        }

        if (CurrentThrust < EnginePower)
        {
            // Closes 1/128 of the gap each step: from 0 with power 1000, the first step gives
            // 7.8125.
            CurrentThrust += (EnginePower - CurrentThrust) / 128;
        }

        if (CurrentThrust > 0)
        {
            // 1 when aligned with the target direction; 0 or below when perpendicular or opposed,
            // and then no force is applied.
            float ThrustMultiplyer = Vector3.Dot(transform.up, RocketSim.TargetFlightForwards);

            // When the roll exceeds mrSmoothness the push is skipped this step; a smoothness of 1
            // never skips.
            if (UnityEngine.Random.Range(0f, 1f) > mrSmoothness)
            {
                ThrustMultiplyer = 0;
            }

            if (ThrustMultiplyer > 0)
            {
                mRigidBody.AddForceAtPosition(transform.up * CurrentThrust * ThrustMultiplyer, transform.position);


                ThrustParticles.emissionRate = CurrentThrust / 2;
		            		
                SmokeParticles.emissionRate = 10;

                }
            else
            {
                ThrustParticles.emissionRate = 0;

                SmokeParticles.emissionRate *= 0.95f;
            }
        }
        else
        {
            ThrustParticles.emissionRate *= 0.95f;

            SmokeParticles.emissionRate *= 0.95f;
        }
    }
}
