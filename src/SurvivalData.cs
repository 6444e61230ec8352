/*
 * Static survival tuning values. The joule figures are totals divided by 12, and the resource burn
 * time is 60.
 */
using System.Xml.Serialization;
using UnityEngine;

public class SurvivalData : MonoBehaviour
{

    public static float DefaultJoule = 100f / 12f;
    public static float WoodenJoule = 1000f / 12f;
    public static float FossileJoule = 2800f / 12f; //2800
    public static float EnrichedFossileJoule = 5600f / 12f; //5600.

    public static float ResourceBurnTime = 30f*2;

    public static float MinLightLeve;

    public static bool CanPlayerDigOre = true;

    public static bool GiveRubbleOnExtractionFail = true;

}
