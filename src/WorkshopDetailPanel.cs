/*
 * Component whose enable and per-frame hooks are empty; it does nothing.
 */
using UnityEngine;

public class WorkshopDetailPanel : MonoBehaviour
{
    void OnEnable()
    {
    }
        
	// Update is called once per frame
	void Update ()
    {
	}
}
