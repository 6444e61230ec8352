/*
 * Shows PersistentSettings.TargetFrameRate in its label, counting by one per frame from 0 after
 * each enable so the number rolls toward the target. While auto-balance is off, the label shows
 * "--" and the count resets.
 */
using UnityEngine;

public class TargetFramerateLabel : MonoBehaviour
{
    int VisibleFPS = 0;
	// Use this for initialization
    void OnEnable()
    {
        VisibleFPS = 0;
    }
	
	// Update is called once per frame
	void Update () 
    {
        if (VisibleFPS < PersistentSettings.TargetFrameRate)
        { 
            VisibleFPS++;
            gameObject.GetComponent<UILabel>().text = VisibleFPS.ToString();
        }
        if (VisibleFPS > PersistentSettings.TargetFrameRate)
        {
            VisibleFPS--;
            gameObject.GetComponent<UILabel>().text = VisibleFPS.ToString();
        }
        if (!PersistentSettings.AutoBalanceFrameRate)
        {
            VisibleFPS = 0;
            gameObject.GetComponent<UILabel>().text = "--";
        }
	}
}
