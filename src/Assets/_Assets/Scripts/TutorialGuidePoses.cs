/*
 * Serializable holder for an array of 2D target positions, set in the inspector.
 */
using UnityEngine;

[System.Serializable]
public class TutorialGuidePoses
{
    public Vector2[] targetPositions;
}
