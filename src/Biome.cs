/*
 * Empty type; BiomeLayer keeps lists of these.
 */
using UnityEngine;

public class Biome
{
}
