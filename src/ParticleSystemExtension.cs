/*
 * Adds extension methods that switch a particle system's emission on or off and get or set its
 * constant emission rate.
 */
using UnityEngine;

public static class ParticleSystemExtension
{
    public static void EnableEmission(this ParticleSystem particleSystem, bool enabled)
    {
        var emission = particleSystem.emission;
        emission.enabled = enabled;
    }

    public static float GetEmissionRate(this ParticleSystem particleSystem)
    {
        var emission = particleSystem.emission;
        return emission.rate.constantMax;
    }

    public static void SetEmissionRate(this ParticleSystem particleSystem, float emissionRate)
    {
        var emission = particleSystem.emission;
        ParticleSystem.MinMaxCurve rate = emission.rate;
        // The curve is read, edited and assigned back, so only its constantMax value changes.
        rate.constantMax = emissionRate;
        emission.rate = rate;
    }
}
