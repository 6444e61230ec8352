#define DEBUG
using UnityEngine;

/// <summary>
/// Request for one model, waiting in the spawn queue; -1 means no type has been chosen.
/// </summary>
public class GameObjectSpawnOrder
{
	public int mnSpawnTypeID = -1;
}
