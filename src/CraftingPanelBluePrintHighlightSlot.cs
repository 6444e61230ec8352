/*
 * Holds a HighlightSlot index, -1 by default; its Start, Update and press handlers do nothing.
 */
using UnityEngine;

public class CraftingPanelBluePrintHighlightSlot : MonoBehaviour
{
	public int HighlightSlot = -1;

	private void Start()
	{
	}

	private void Update()
	{
	}

	private void OnPress(bool isDown)
	{
		if (isDown)
		{
		}
	}
}
