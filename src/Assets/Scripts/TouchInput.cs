/*
 * Reads the first touch's phase and screen position; GetInputPos turns it into world units through
 * the main camera.
 */
using UnityEngine;

// The player's finger on the screen.
public class TouchInput : IInput
{
	public TouchPhase InputPhase
	{
		get
		{
			return Input.GetTouch( 0 ).phase;
		}
	}

	public bool GetInput()
	{
		return Input.touchCount > 0;
	}

	public Vector2 GetInputPos()
	{
		return Camera.main.ScreenToWorldPoint( GetTouchPos() );
	}

	public Vector2 GetTouchPos()
	{
		return Input.GetTouch( 0 ).position;
	}
}
