/*
 * Gives a game object a public slot for one UILabel, named Link.
 */
using UnityEngine;

public class HandbookLinkScript : MonoBehaviour
{
	public UILabel Link;
}
