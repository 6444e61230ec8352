/*
 * Data for one pending floating text, filled by FloatingCombatTextManager.QueueText and read when
 * its Update spawns the text.
 */
using UnityEngine;

public class FloatingCombatTextQueue
{
    public string mText;
    public float mrDuration;
    public bool mbGravity;
    public Vector3 mVel;
    public Vector3 mPos;
    public Color mCol;
    public float mScale;
    public bool Arc;
    public bool FloatUp;
    public float mrStartRadiusRand = 0.2f;
}
