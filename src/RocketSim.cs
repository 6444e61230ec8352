/*
 * Simulates one rocket in Unity physics. Start sums the child components once to get the centre of
 * mass, the dry mass, the liquid and solid fuel, and the peak thrust, and it writes the mass and
 * centre of mass to the Rigidbody. Each FixedUpdate then burns fuel, recomputes the mass and the
 * thrust still available, and derives a target heading from altitude. It also applies random
 * torque and drag that fade with height. Falling too low starts a five-second self-destruct
 * countdown, and the same FixedUpdate ends that countdown by destroying the object.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

public class RocketSim : MonoBehaviour
{
    /*
    * Handles the behaviour of a single rocket, including analysing forces and checking for failure conditions.
    * 
    * **/

    Vector3 mCom; //Centre of mass
    public float mrMass; //Total mass of this ship
    float mrDryMass; //Total dry mass
    public float mrMaxThrust; //Maximum thrust available
    public float mrCurrentThrust; //Currently used thrust

    RocketComponent[] maComponents;
    RocketEngine[] maEngines;
    RocketFuelTank[] maFuelTanks;
    RocketSRB[] maBoosters;

    Rigidbody mRB;

    float mrY; //Used to calculate altitude

    /// <summary>
    /// Start sets this to -3, so it turns positive three seconds after launch; it is set to -99
    /// when the rocket is destroyed.
    /// </summary>
    public static float FlightTime = -99; //Current flight time of ship given the engine starts going up

    /// <summary>
    /// Divides the liquid fuel drained per step, so 2 halves the burn rate.
    /// </summary>
    public static float Fuel_Efficiency = 1f;
    public static float Engine_Smoothness = 1f;

    public bool Exploding;

    public float mrStartAltitude;

    public bool mbOutOfFuel;
    public bool mbTooHeavy;

    public float mrDestroyTime;

    /// <summary>
    /// Repeat calls are ignored while a countdown is running. The engines are zeroed at once, and
    /// the 5-second timer is counted down in FixedUpdate.
    /// </summary>
    public void InitiateSelfDestruct(string lReason)
    {
        if (mrDestroyTime > 0)
            return;
        Debug.LogWarning("Rocket Self Destruct Initiated. Reason :" + lReason);
        Exploding = true;

        for (int i = 0; i < maEngines.Length; i++)
        {
            maEngines[i].EnginePower = 0;
            maEngines[i].CurrentThrust = 0;
        }
        mrDestroyTime = 5;
        
    }

    int mnUpdates;

    /// <summary>
    /// Unit direction recomputed every physics step from the altitude ratio.
    /// </summary>
    public static Vector3 TargetFlightForwards;

    /// <summary>
    /// The centre of mass is the mass-weighted average of component positions. For example, masses
    /// 1 at y=0 and 3 at y=4 give y=3.
    /// </summary>
    void Start()
    {
        Debug.Log("*** Sim Analysing Rocket ***");
        mrMass = 0;
        FlightTime = -3;
        mCom = Vector3.zero;
        mbOutOfFuel = false;

        maComponents = GetComponentsInChildren<RocketComponent>();
        for (int i = 0; i < maComponents.Length; i++)
        {
            mCom += maComponents[i].transform.position * maComponents[i].Mass;
            mrMass += maComponents[i].Mass;
        }
        mCom /= mrMass;
        mRB = GetComponent<Rigidbody>();
        if (mrMass == 0)
        {
            mrMass = 1f;
        }
        Debug.DrawRay(mCom, Vector3.up * 64, Color.green, 60);
        Debug.DrawRay(mCom, Vector3.right * 64, Color.green, 60);
        Debug.DrawRay(mCom, Vector3.forward * 64, Color.green, 60);
        Debug.Log("The rocket weighs " + mrMass);
        mrY = transform.position.y;
        float lCurrentThrust = 0;
        maBoosters = GetComponentsInChildren<RocketSRB>();
        for(int i=0;i<maBoosters.Length;i++)
        {
            lCurrentThrust += maBoosters[i].EnginePower;
        }

        maEngines = GetComponentsInChildren<RocketEngine>();
        for (int i = 0; i < maEngines.Length; i++)
        {
            lCurrentThrust += (maEngines[i].EnginePower);
        }
        // Max thrust is scaled by RocketManager.EnginePowerScalar; the lift check further down
        // compares it with the weight.
        mrMaxThrust = lCurrentThrust* RocketManager.EnginePowerScalar;
        mrFuel = 0;
        maFuelTanks = GetComponentsInChildren<RocketFuelTank>();
        for (int i = 0; i < maFuelTanks.Length; i++)
        {
            mrFuel += maFuelTanks[i].FuelLeft;
        }
        mrSolidFuel = 0;
        for (int i = 0; i < maBoosters.Length; i++)
        {
            mrSolidFuel += maBoosters[i].GetMass();
        }
        // Dry mass is captured before liquid fuel is added, and solid fuel stays separate, so
        // FixedUpdate can rebuild the total from the three parts.
        mrDryMass = mrMass;
        mrMass += mrFuel;
        Debug.Log("Fuel mass " + mrFuel);
        Debug.Log("Total mass " + mrMass + mrSolidFuel);
        mRB.mass = mrMass + mrSolidFuel;
        // The Rigidbody expects the centre of mass relative to the transform, so the world
        // position is subtracted.
        mRB.centerOfMass = mCom - transform.position;
        Debug.Log(lCurrentThrust.ToString("F2") + " peak thrust available");

        // Only logs; the check leaves out solid fuel mass and does not stop the flight.
        if (mrMaxThrust < 9.81f * mrMass)
        {
            //Fail state! Ship cannot provide enough thrust to lift itself!
            Debug.LogError("Error, ship cannot lift the weight!");
        }
        // mrY was read from this same position, so the start altitude here evaluates to zero, and
        // the low-altitude check fires once altitude drops below -10.
        mrStartAltitude = transform.position.y - mrY;
    }

    public float mrAltitude;
    public float mrFuel;
    public float mrSpeed;
    public float mrOrbitalVel;

    public float mrSolidFuel;

    public float mrAtmosphereRarity;

    void FixedUpdate()
    {
        // In FixedUpdate, Time.deltaTime returns the fixed step. The early return keeps the rest
        // of the step from touching a destroyed object.
        if (mrDestroyTime > 0)
        {
            mrDestroyTime -= Time.deltaTime;
            if (mrDestroyTime <= 0)
            {
                FlightTime = -99;
                Debug.LogWarning("Rocket Sim destroying self after timeout");
                RocketManager.CleanupRequested = true;
                Destroy(gameObject);
                return;
            }
        }
        FlightTime += Time.fixedDeltaTime;
        mnUpdates++;
        
        mrAltitude = transform.position.y - mrY;

        // Altitude as a fraction of orbital height blends up into horizontal. At the ground the
        // heading is (0,1,0). At half height (0.5,0.5,0) normalizes to about (0.707,0.707,0). At
        // orbital height the heading is (1,0,0).
        float lOrbitalHeight = mrAltitude / RocketManager.instance.mrOrbitalHeight;
        TargetFlightForwards = new Vector3(lOrbitalHeight, 1f - lOrbitalHeight, 0f);
        TargetFlightForwards.Normalize();

        if (mrAltitude < mrStartAltitude-10f)
        {
            InitiateSelfDestruct("Rocket Too Low");
        }
        // Any integer mod 1 is zero, so this runs every step. mrSpeed keeps only vertical
        // velocity, and mrOrbitalVel is the horizontal magnitude.
        if (mnUpdates % 1 == 0)
        {
            Vector3 lVelVector = mRB.velocity;
            mrSpeed = lVelVector.y;
            lVelVector.y = 0;
            mrOrbitalVel = lVelVector.magnitude;
        }
        // Drain depends on engine count, not throttle. For example, 4 engines at efficiency 2 burn
        // 2 units per second.
        mrFuel -= (maEngines.Length) * Time.fixedDeltaTime / Fuel_Efficiency;
        if (mrFuel < 0)
        {
            mrFuel = 0;
            for (int i = 0; i < maEngines.Length; i++)
            {
                maEngines[i].EnginePower = 0;
                maEngines[i].CurrentThrust = 0;
            }
        }
        mrCurrentThrust = 0;
        float lCurrentPotentialThrust = 0;
        // Engine power counts toward lift only while liquid fuel remains. It is compared with
        // weight below without the EnginePowerScalar applied to mrMaxThrust.
        for (int i = 0; i < maEngines.Length; i++)
        {
            mrCurrentThrust += maEngines[i].CurrentThrust;
            if(mrFuel>0)
                lCurrentPotentialThrust += maEngines[i].EnginePower;
        }

        mrSolidFuel = 0;
        for (int i = 0; i < maBoosters.Length; i++)
        {
            mrSolidFuel += maBoosters[i].GetMass();
            mrCurrentThrust += maBoosters[i].CurrentThrust;
            // Only a booster with mass of its own left adds its power.
            if (maBoosters[i].GetMass() > 0)
                lCurrentPotentialThrust += maBoosters[i].EnginePower;
        }

        // FixedUpdate never clears this flag once set.
        if (mrFuel == 0 && mrSolidFuel == 0)
            mbOutOfFuel = true;
        mrMass = mrDryMass + mrFuel+ mrSolidFuel;
        mRB.mass = mrMass;


        mbTooHeavy = false;
        // While thrust cannot lift the weight, 5% of liquid fuel is dumped each step. For example,
        // 100 becomes 95, then 90.25, which lightens the rocket.
        if (lCurrentPotentialThrust < (9.81f * mrMass))
        {
            //We're too heavy!
            mbTooHeavy = true;
            mrFuel *= 0.95f;
        }

        // Torque is a random direction of size 1 + speed²/10, scaled by a factor that is 1 at
        // launch altitude and 0 at orbital height. For example, 10 m/s at half height gives
        // (1+10)×0.5 = 5.5. Drag falls from 2 to 0 on the same scale.
        float lVelocity = mRB.velocity.sqrMagnitude;
        float lVelTorque = 1f + lVelocity / 10f;
        mrAtmosphereRarity = (RocketManager.instance.mrOrbitalHeight - mrAltitude) / RocketManager.instance.mrOrbitalHeight;
        if (mrAtmosphereRarity < 0)
            mrAtmosphereRarity = 0f;
        lVelTorque *= mrAtmosphereRarity;
        mRB.AddTorque(UnityEngine.Random.onUnitSphere * lVelTorque);
        mRB.drag = mrAtmosphereRarity * 2f;

        // Each exploding step emits 50 particles at a randomly chosen component.
        if (Exploding)
        {
            int lnID = UnityEngine.Random.Range(0, maComponents.Length);
            SurvivalParticleManager.instance.ExplosionParticles.transform.position = maComponents[lnID].transform.position;
            SurvivalParticleManager.instance.ExplosionParticles.Emit(50);
        }
    }
}
