using UnityEngine;

public class ButtonClickCapture : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    /// <summary>
    /// Only logs presses, which makes it handy for checking that a collider receives input.
    /// </summary>
    void OnPress(bool isDown)
    {
        if (isDown)
        {
            Debug.Log("Button click capture!");
        }
    }
}
