/*
 * A class whose constructor takes the manager and keeps no state.
 */
using UnityEngine;

public class CustomObjectParser
{
	public CustomObjectParser (CustomObjectManager lManager)
	{
	}
}
