/*
 * Makes a stationary circle blink when its collider, tagged "Circles", enters this trigger area.
 * Fired circles are ignored, and each warned circle is recorded in a list.
 */
using System.Collections.Generic;
using UnityEngine;

public class DangerAreaTrigger : MonoBehaviour
{
	List<Circle> circlesWarned = new List<Circle>();

	static readonly string circleTag = "Circles";
	void OnTriggerEnter2D( Collider2D col )
	{
		if( col.CompareTag( circleTag ) )
		{
			Circle circle = col.GetComponent<Circle>();
			if( circle.isActive )
			{
				return;
			}
			circlesWarned.Add( circle );
			StartBlinking( circle );
		}
	}

	void StartBlinking( Circle circle )
	{
		circle.StartBlinking();
	}
}
