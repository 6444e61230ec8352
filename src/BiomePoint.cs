/*
 * Groups one biome sample's three float measures, integer biome type and three Vector2 colours.
 */
using UnityEngine;

public struct BiomePoint {
    public float humidity;
    public float temperature;
    public float roughness;
    public int biomeType;
    public Vector2 grassColor;
    public Vector2 rockColor;
    public Vector2 leafColor;
}
