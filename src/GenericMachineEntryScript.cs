/*
 * Tags a GameObject with the machine-window entry kind it stands for.
 */
using UnityEngine;
public class GenericMachineEntryScript : MonoBehaviour
{
    public GenericMachineManager.GenericMachineEntry type;
	
}
