using UnityEngine;

// Below the board: a released circle that counts ("Dead") scores its value once when it falls in.
public class DeadCircleTrigger : MonoBehaviour
{
	[SerializeField] CircleGenerator circleGenerator;

	static readonly string deadTag = "Dead";

	void OnTriggerEnter2D( Collider2D col )
	{
		if( !col.CompareTag( deadTag ) ) return;
		col.tag = "Untagged";
		circleGenerator.AddScore( Circle.scores[(int)col.GetComponent<Circle>().size] );
	}
}
