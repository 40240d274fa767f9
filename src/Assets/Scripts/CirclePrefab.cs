/*
 * Pairs a prefab with a probability, shown as a 0–1 slider in Unity's inspector.
 */
using UnityEngine;

[System.Serializable]
public class CirclePrefab
{
	public GameObject prefab;
	[Range( 0, 1 )] public float probability;
}
