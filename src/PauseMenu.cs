using UnityEngine;

/// <summary>
/// Holds no logic; it exists as a component on the pause menu object.
/// </summary>
public class PauseMenu : MonoBehaviour
{

	// Use this for initialization
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{

	}
}
