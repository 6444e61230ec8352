// Stands in for the weather plug-in's thunder script, which strikes lightning during storms.
// No lightning is drawn: it keeps the odds the scripts set.
using UnityEngine;

public class UniStormThunder_C : MonoBehaviour
{
	public static UniStormThunder_C instance;
	public float lightningStrikeOdds;

	void Awake()
	{
		instance = this;
	}
}
