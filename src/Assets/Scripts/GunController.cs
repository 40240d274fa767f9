/*
 * Aims and fires circles. While a round is alive, each Update loads a circle from the generator
 * when none is loaded or flying, reads the current input, and fires toward the aimed point when
 * the player's touch ends. Firing walks the aim line for a free grid slot next to a circle, then
 * gives the circle a velocity and a seek target. It loads nothing more until OnSnap clears the
 * flying circle. NotificationManager events run the round: OnPlay resets the score and starts
 * play, OnPause and OnContinue toggle pausing, OnGameOver and OnResetPool stop play, and
 * OnScoreAdd adds to the score and broadcasts the total.
 */
using UnityEngine;
using System;

public class GunController : MonoBehaviour
{
	//The player's input, always set
	public static IInput popInput;

	//Other managers
	[SerializeField] CircleGenerator circleGenerator;
	[SerializeField] TutorialManager tutorialManager;
	[SerializeField] ProgressManager progressManager;
	[SerializeField] AudioManager audioManager;

	//Firing
	[SerializeField] float fireSpeed = 30;
	[SerializeField] float snapDuration = 0.05f;
	[SerializeField] float targetSearchStep = 0.1f;
	[SerializeField] float targetSearchDistance = 30;

	IInput input;
	Circle loadedCircle;
	Circle flyingCircle;
	bool isAlive;
	bool isPaused;
	bool firedThisRound;
	Vector2 aimPos;

	public int Score { get; private set; }

	void Awake()
	{
		NotificationManager.Subscribe( this, "OnPlay" );
		NotificationManager.Subscribe( this, "OnScoreAdd" );
		NotificationManager.Subscribe( this, "OnPause" );
		NotificationManager.Subscribe( this, "OnContinue" );
		NotificationManager.Subscribe( this, "OnGameOver" );
		NotificationManager.Subscribe( this, "OnResetPool" );
		NotificationManager.Subscribe( this, "OnTutorialPhaseFailed" );
		// popInput is static and set anew by each Awake; input starts as that touch, and
		// SetTutorialInput swaps it with the tutorial manager.
		popInput = new TouchInput();
		input = popInput;
	}

	void Update()
	{
		if( !isAlive ) return;

		if( !loadedCircle && !flyingCircle )
		{
			LoadCircle( circleGenerator.GetActiveCircleDelegate() );
		}

		if( isPaused || flyingCircle || !input.GetInput() ) return;

		aimPos = input.GetInputPos();
		// Only the player's touch fires, on the frame its phase is Ended; tutorial input still
		// moves aimPos but never fires here.
		if( input == popInput && input.InputPhase == TouchPhase.Ended )
		{
			Fire();
		}
	}

	public void SetTutorialInput( bool state )
	{
		input = state ? tutorialManager : popInput;
	}

	void LoadCircle( GameObject prefab )
	{
		loadedCircle = Instantiate( prefab, transform.position, Quaternion.identity, transform ).GetComponent<Circle>();
		SpriteRenderer shadow = Instantiate( circleGenerator.circleShadowPrefab, transform.position, Quaternion.identity, loadedCircle.transform ).GetComponent<SpriteRenderer>();
		shadow.color = circleGenerator.circleShadowColor;
		NotificationManager.FireEvent( "OnNewFireCircle", loadedCircle.size );
	}

	void Fire()
	{
		Vector2 gunPos = transform.position;
		Vector2 direction = ( aimPos - gunPos ).normalized;
		Vector2 target;
		// With no target nothing changes and the circle stays loaded.
		if( !FindTarget( gunPos, direction, out target ) ) return;

		// Update reloads only when both fields are empty, so the next circle waits until OnSnap
		// clears flyingCircle.
		flyingCircle = loadedCircle;
		loadedCircle = null;
		flyingCircle.transform.SetParent( circleGenerator.transform );
		flyingCircle.SetCircleGenerator( circleGenerator );
		flyingCircle.GetComponent<Rigidbody2D>().velocity = direction * fireSpeed;
		Vector2 localTarget = target - (Vector2)circleGenerator.transform.position;
		flyingCircle.StartSeek( localTarget, snapDuration, OnSnap, circleGenerator.isTutorial ? tutorialManager.CircleSnappedCallback : (Func<Circle, bool>)null );

		audioManager.PlayFireSound();
		progressManager.AddShotCircles( 1 );
		// Raised once per round; OnPlay clears the flag.
		if( !firedThisRound )
		{
			firedThisRound = true;
			NotificationManager.FireEvent( "OnFirstFire" );
		}
	}

	//The first free grid position along the line that touches a circle or the ceiling, clear of the gun's own circle
	bool FindTarget( Vector2 from, Vector2 direction, out Vector2 target )
	{
		float halfWidth = circleGenerator.CirclesInOneRow * circleGenerator.CirclePhysicalSize / 2;
		// The search starts two circle sizes out, clear of the gun's own circle; with the defaults
		// and size 1 it tries about 280 points between 2 and 30 units.
		for( float d = 2 * circleGenerator.CirclePhysicalSize; d < targetSearchDistance; d += targetSearchStep )
		{
			Vector2 point = from + direction * d;
			// Stops once the point is farther sideways from the generator than half a row's width,
			// e.g. more than 5 units for 10 circles of size 1.
			if( Mathf.Abs( point.x - circleGenerator.transform.position.x ) > halfWidth ) break;
			target = circleGenerator.SnapPosition( point );
			if( circleGenerator.IsPositionFree( target ) && circleGenerator.DoesPositionHaveNeighbor( target ) ) return true;
		}
		target = Vector2.zero;
		return false;
	}

	void OnSnap( bool bigPop )
	{
		flyingCircle = null;
	}

	void OnTutorialPhaseFailed()
	{
		// The flying circle is popped and replaced in the gun by a tutorial circle of the same
		// size.
		CircleSize size = flyingCircle.size;
		flyingCircle.Pop();
		flyingCircle = null;
		LoadCircle( tutorialManager.GetActiveCirclePrefabOfSize( size ) );
	}

	void OnScoreAdd( int addScore )
	{
		Score += addScore;
		NotificationManager.FireEvent( "OnScoreChange", Score );
	}

	void OnPlay()
	{
		ClearLoadedCircle();
		Score = 0;
		NotificationManager.FireEvent( "OnScoreChange", Score );
		isAlive = true;
		isPaused = false;
		firedThisRound = false;
		flyingCircle = null;
	}

	void OnPause()
	{
		isPaused = true;
	}

	void OnContinue()
	{
		isPaused = false;
	}

	void OnGameOver()
	{
		isAlive = false;
	}

	/// <summary>
	/// Unlike OnGameOver, this also destroys the loaded circle.
	/// </summary>
	void OnResetPool()
	{
		isAlive = false;
		ClearLoadedCircle();
	}

	void ClearLoadedCircle()
	{
		if( loadedCircle ) Destroy( loadedCircle.gameObject );
		loadedCircle = null;
	}
}
