using UnityEngine;

// Where the gun takes its aim from: the player's touch, or the tutorial's hand.
public interface IInput
{
	TouchPhase InputPhase { get; }
	bool GetInput();
	Vector2 GetInputPos();
	Vector2 GetTouchPos();
}
