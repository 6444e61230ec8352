/*
 * Pools clones of one source GameObject under a holder object. GetObject reuses a deactivated
 * clone when one is free and instantiates a new one otherwise; ReleaseObject deactivates a clone
 * and returns it to the free list. Each handed-out clone gets the source's local position and
 * scale.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameObjectManager
{
    private Vector3 basePos;
    private Vector3 baseSize;
    private GameObject holderObject;

    private GameObject sourceObject;
    private List<GameObject> freeObjects;
    
    public GameObjectManager(GameObject sourceObject, GameObject holderObject)
    {
        this.sourceObject = sourceObject;
        this.holderObject = holderObject;

        // Captured once here as values, so later changes to the source's transform do not reach
        // clones.
        basePos = sourceObject.transform.localPosition;
        baseSize = sourceObject.transform.localScale;

        freeObjects = new List<GameObject>();
    }

    public GameObject GetObject()
    {
        return( GetObject( null));
    }

    public GameObject GetObject(string intendedName)
    {
        GameObject lObj = null;
        if (freeObjects.Count == 0)
        {
            lObj = (GameObject)GameObject.Instantiate(sourceObject, sourceObject.transform.position, sourceObject.transform.rotation);
            lObj.transform.parent = holderObject.transform;
        }
        else
        {
            // Defaults to the last entry, the most recently released object; if a free object's
            // name equals intendedName, the first such match wins.
            int  nFoundIndex = freeObjects.Count - 1;

            if( intendedName != null )
            {
                for( int cnJK = 0; cnJK < freeObjects.Count; ++cnJK )
                {
                    if( freeObjects[ cnJK ].name == intendedName )
                    {
                        nFoundIndex = cnJK;
                        break;
                    }
                }
            }

            lObj = freeObjects[nFoundIndex];
            freeObjects.RemoveAt(nFoundIndex);
        }

        lObj.SetActive(true);

        lObj.transform.localScale = baseSize;
        // localPosition is relative to the parent, which is the holder for clones created above.
        lObj.transform.localPosition = basePos;
        
        return lObj;
    }

    public void ReleaseObject(GameObject obj)
    {
        obj.SetActive(false);

        freeObjects.Add(obj);
    }
}
