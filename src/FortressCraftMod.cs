/*
 * Base for mods: a subclass overrides Register to fill a ModRegistrationData with the entity keys
 * and standard entity types it handles, and overrides the hooks it needs. Hooks left alone do
 * nothing, and those that return a result return null.
 */
using System.Collections.Generic;
using UnityEngine;

public class ModRegistrationData
{
    public List<string> HandledEntities = new List<string>();
    public List<eSegmentEntity> HandledStandardEntities = new List<eSegmentEntity>();

    public void RegisterEntityHandler(string key)
    {
        HandledEntities.Add(key);
    }

    public void RegisterEntityHandler(eSegmentEntity entityType)
    {
        HandledStandardEntities.Add(entityType);
    }
}

public abstract class FortressCraftMod : MonoBehaviour
{
    protected FortressCraftMod()
    {
    }

    public virtual ModCreateSegmentEntityResults CreateSegmentEntity(ModCreateSegmentEntityParameters parameters)
    {
        return null;
    }

    public virtual ModItemActionResults PerformItemAction(ModItemActionParameters parameters)
    {
        return null;
    }

    public virtual ModRegistrationData Register()
    {
        // By default nothing is registered, so both lists come back empty.
        ModRegistrationData mrd = new ModRegistrationData();
        return mrd;
    }
    
	public virtual void LowFrequencyUpdate()
	{
	}

}
