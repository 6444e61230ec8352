/*
 * Describes one behaviour applied to a custom-object design, with a size and a speed value, and
 * sorts behaviour kinds into categories through static switch lookups. Designs hold lists of these
 * behaviours. CopyBehaviour and CompareBehaviour work on whole lists: copying clones every entry
 * so that source and copy never share objects, and comparing matches entries by kind in any order.
 * CalcBooleans in CustomObjectDesign reads IsDynamic and HasEntity to set a design's flags.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomObjectBehaviour
{
    public eCustomObjectBehaviours mBehaviour;
    public float mSpeed;
    public float mSize;
    
    /// <summary>
    /// All three fields are value types, so the clone is independent of the original, and changing
    /// one's size or speed leaves the other untouched.
    /// </summary>
    public CustomObjectBehaviour Clone()
    {
        CustomObjectBehaviour b = new CustomObjectBehaviour();
        b.mBehaviour = mBehaviour;
        b.mSize = mSize;
        b.mSpeed = mSpeed;
        return b;
    }

    /// <summary>
    /// Appends a clone of each input entry to behaviourOut without clearing it first, so any
    /// entries already in the output list stay ahead of the copies.
    /// </summary>
    public static void CopyBehaviour(List<CustomObjectBehaviour> behaviourIn, List<CustomObjectBehaviour> behaviourOut)
    {
        int count = behaviourIn.Count;
        for(int i = 0; i < count; i++)
        {
           behaviourOut.Add(behaviourIn[i].Clone());
        }
    }

    /// <summary>
    /// Lists match when they have the same length and each entry in A has an entry of the same kind
    /// in B with exactly equal size and speed, in any order. For example, [Big 0.5/0, RotateCW 0/1]
    /// matches [RotateCW 0/1, Big 0.5/0], but a B whose Big has size 0.4 returns false. Two empty
    /// lists compare as equal.
    /// </summary>
    public static bool CompareBehaviour(List<CustomObjectBehaviour> behaviourA, List<CustomObjectBehaviour> behaviourB)
    {
        if(behaviourA.Count != behaviourB.Count)
        {
            return false;
        }

        int count = behaviourA.Count;
        for(int i = 0; i < count; i++)
        {
            CustomObjectBehaviour a = behaviourA[i];
            bool bFoundMatch = false;
            for(int j = 0; j < behaviourB.Count; j++)
            {
                CustomObjectBehaviour b = behaviourB[j];
                if(b.mBehaviour == a.mBehaviour)
                {
                    // Floats are compared exactly, so values that differ only by rounding count as
                    // different.
                    if(b.mSize != a.mSize || b.mSpeed != a.mSpeed)
                    {
                        return false;
                    }
                    bFoundMatch = true;
                    break;
                }
            }

            if(bFoundMatch == false)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only Small, Big and RandomiseFacing count as static, and none of them is in the IsDynamic
    /// set.
    /// </summary>
    public static bool IsStatic(eCustomObjectBehaviours b)
    {
        switch(b)
        {
            case eCustomObjectBehaviours.Small:
            case eCustomObjectBehaviours.Big:
            case eCustomObjectBehaviours.RandomiseFacing:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Any one of these kinds makes CalcBooleans mark a design dynamic and not static.
    /// </summary>
    public static bool IsDynamic(eCustomObjectBehaviours b)
    {
        switch (b)
        {
            case eCustomObjectBehaviours.RotateCCW:
            case eCustomObjectBehaviours.RotateCW:
            case eCustomObjectBehaviours.Wind:
            case eCustomObjectBehaviours.Twizzle:
            case eCustomObjectBehaviours.Squish:
            case eCustomObjectBehaviours.Planetary:
            case eCustomObjectBehaviours.Piston:
            case eCustomObjectBehaviours.Orbit:
            case eCustomObjectBehaviours.Jiggle:
            case eCustomObjectBehaviours.GrowShrink:
            case eCustomObjectBehaviours.Dervish:
            case eCustomObjectBehaviours.Dangle:
                return true;
        }

        return false;
    }

    /// <summary>
    /// The size and speed sets overlap. Wind and the other animations appear in both, Small, Big,
    /// Fountain, Smoke, Fire and GreenSmoke appear only here, and RotateCW appears only in
    /// HasSpeedStat.
    /// </summary>
    public static bool HasSizeStat(eCustomObjectBehaviours b)
    {
        switch (b)
        {
            case eCustomObjectBehaviours.Wind:
            case eCustomObjectBehaviours.Twizzle:
            case eCustomObjectBehaviours.Squish:
            case eCustomObjectBehaviours.Planetary:
            case eCustomObjectBehaviours.Piston:
            case eCustomObjectBehaviours.Orbit:
            case eCustomObjectBehaviours.Jiggle:
            case eCustomObjectBehaviours.GrowShrink:
            case eCustomObjectBehaviours.Dangle:
            case eCustomObjectBehaviours.Small:
            case eCustomObjectBehaviours.Big:
            case eCustomObjectBehaviours.Fountain:
            case eCustomObjectBehaviours.Smoke:
            case eCustomObjectBehaviours.Fire:
            case eCustomObjectBehaviours.GreenSmoke:
            case eCustomObjectBehaviours.JumpPad:
                return true;
        }

        return false;
    }

    public static bool HasSpeedStat(eCustomObjectBehaviours b)
    {
        switch (b)
        {
            case eCustomObjectBehaviours.RotateCCW:
            case eCustomObjectBehaviours.RotateCW:
            case eCustomObjectBehaviours.Wind:
            case eCustomObjectBehaviours.Twizzle:
            case eCustomObjectBehaviours.Squish:
            case eCustomObjectBehaviours.Planetary:
            case eCustomObjectBehaviours.Piston:
            case eCustomObjectBehaviours.Orbit:
            case eCustomObjectBehaviours.Jiggle:
            case eCustomObjectBehaviours.GrowShrink:
            case eCustomObjectBehaviours.Dervish:
            case eCustomObjectBehaviours.Dangle:
            case eCustomObjectBehaviours.SlowFall:
            case eCustomObjectBehaviours.Ladder:
            case eCustomObjectBehaviours.Conveyor:
            case eCustomObjectBehaviours.JumpPad:
            case eCustomObjectBehaviours.FaceForwards:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Door and Factory are the only kinds with an entity. CalcBooleans sets mbHasEntity when
    /// either is present, while GetEntityType maps only Factory to an entity type.
    /// </summary>
    public static bool HasEntity(eCustomObjectBehaviours b)
    {
        switch (b)
        {
            case eCustomObjectBehaviours.Door:
            case eCustomObjectBehaviours.Factory:
                return true;
        }

        return false;
    }
}
