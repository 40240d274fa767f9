/*
 * Builds and runs the hex-packed grid of stationary circles. It spawns rows under this object's
 * transform, snaps fired circles onto the grid, merges matching circles into larger ones, throws
 * detached clusters away with physics, and shows looping guide rings over circles that match the
 * next shot's size. Control comes in through NotificationManager events, which reset state, start
 * a coroutine that adds a row each time a timer runs out, or end the round. Passive and fired
 * circles come from swappable delegates, so tutorial circles are used until events switch back to
 * random picks. OnSkinSelected must run before any circle is picked, because picking reads
 * skin.circleColors.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;

public class CircleGenerator : MonoBehaviour
{
	//Other managers
	[SerializeField] GunController gunController;
	[SerializeField] GateController gateController;
	[SerializeField] ProgressManager progressManager;
	[SerializeField] public TutorialManager tutorialManager;
	[SerializeField] public EffectsManager fxManager;
	[SerializeField] public AudioManager audioManager;

	//Circle prefabs
	[SerializeField] GameObject[] circlePrefabs;
	[SerializeField] GameObject[] passiveCirclePrefabs;
	[SerializeField] CirclePrefab[] activeCirclePrefabs;
	[SerializeField] public GameObject circleShadowPrefab;
	[SerializeField] public Color circleShadowColor;

	//Timers and checks
	[SerializeField] float[] timersForNewRow;
	[SerializeField] public LayerMask ceilLayer;
	[SerializeField] public float gameOverLineY;
	[SerializeField] LayerMask neighborCheckLayer;
	[SerializeField] float circleSize;

	/// <summary>
	/// Size index at which a merged circle stops growing. At this index or above, ChangeSizeAfter
	/// clears its neighbors and awards the last score entry.
	/// </summary>
	public static readonly int maxSizeValue = 10;

	//Pop and release
	[SerializeField] [Range( 0, 1 )] public float popDuration;
	[SerializeField] LayerMask releaseLayer;
	
	//Tutorial mode
	[SerializeField] public bool isTutorial;

	//Circle others
	[HideInInspector] public LayerMask	circleLayer;
	
	//Danger Blinking
	[Header("Danger Blinking")]
	public float blinkFrequency;
	[SerializeField] public Color blinkColor;
	[SerializeField] [Range( 0, 1 )] public float blinkIntensity;
	
	//Environment
	[Header("Environment")]
	[SerializeField] Camera cam;
	[SerializeField] SpriteRenderer[] stageSprites;
	[SerializeField] SpriteRenderer[] accentSprites;

	//Fire Guide
	[Header("Fire Guide")]
	[SerializeField] GameObject	guideRingPrefab;
	[SerializeField] float fireGuideTimePeriod;
	[SerializeField] Ease fireGuideAnimEase;
	bool isGuidingEnabled;
	CircleSize currentGuideCircleSize;
	Queue<Transform> guideRingPool = new Queue<Transform>();
	List<Transform> activeGuideRings = new List<Transform>();
	[SerializeField] int guideUntilScore = 10000;
	[SerializeField] float fireGuideMaxScale = 1.5f;

	private SkinData skin;

	/// <summary>
	/// Rows in hex packing sit circleSize * sqrt(3) / 2 apart. For example, circleSize 0.5 puts
	/// rows 0.433 apart.
	/// </summary>
	private const float sqrtThree = 1.7320508f;

	[SerializeField] float rowWidth = 2;
	[SerializeField] int initialRowCount = 5;
	[SerializeField] int tutorialRowCount = 3;
	[SerializeField] [Range(0, 1)] float mergeDuration = 0.15f;
	[SerializeField] float newRowAnimDuration = 0.25f;
	[SerializeField] public float releaseForce = 10;
	/// <summary>
	/// GetPassiveCircle redraws a size while the circle plus its counted same-size circles would
	/// exceed this. With 3, a pick that finds 3 matches is rejected and one that finds 2 is kept.
	/// </summary>
	[SerializeField] int maxNumberOfAllowedIdenticalNeighbors = 3;

	/// <summary>
	/// Starts at -1 and is decremented after every row, so it stays negative. In C#, -1 % 2 is -1,
	/// so rows -1, -3 and so on take the full-circle offset, and rows -2, -4 and so on take the
	/// half-circle offset.
	/// </summary>
	int rowCount = -1;

	int currentTimerInd = -1;

	public bool isAlive;
	public bool isPaused;

	List<Circle> latestRow = new List<Circle>();

	/// <summary>
	/// Merges are buffered here and sent to progressManager in batches larger than 9, with a final
	/// flush at game over.
	/// </summary>
	int pendingMergesToBeRecorded = 0;

	float rowPosMargin;

	Vector3 initialPos;
	Coroutine gateCoroutine;

	/// <summary>
	/// Both pickers return a prefab, not an instance. The caller clones it.
	/// </summary>
	Func<Vector3, GameObject> GetPassiveCircleDelegate;
	public Func<GameObject> GetActiveCircleDelegate;

	public float CirclePhysicalSize
	{
		get
		{
			return circleSize;
		}
	}

	public int CirclesInOneRow  { get; private set;}

	void Awake()
	{
		// Each event name subscribed here matches a handler method of this class.
		NotificationManager.Subscribe( this, "OnGameOver" );
		NotificationManager.Subscribe( this, "OnPlay" );
		NotificationManager.Subscribe( this, "OnPause" );
		NotificationManager.Subscribe( this, "OnContinue" );
		NotificationManager.Subscribe( this, "OnResetPool" );
		NotificationManager.Subscribe( this, "OnPredefinedCirclesRanOut" );
		NotificationManager.Subscribe( this, "OnPredefinedFireCirclesRanOut" );
		NotificationManager.Subscribe( this, "OnTutorialCompleted" );
		NotificationManager.Subscribe( this, "OnEnableTutorial" );
		NotificationManager.Subscribe( this, "OnFirstFire" );
		NotificationManager.Subscribe( this, "OnSkinSelected" );
		NotificationManager.Subscribe( this, "OnNewFireCircle" );
		NotificationManager.Subscribe( this, "OnMerge" );
		NotificationManager.Subscribe( this, "OnCirclesReleased" );
		initialPos = transform.position;
		rowPosMargin = sqrtThree * circleSize / 2;
		// This holds a layer index copied from a prefab. GetIdenticalNeighborCountForPosition
		// shifts it into a bit mask.
		circleLayer = passiveCirclePrefabs[0].layer;
		// For example, rowWidth 2 and circleSize 0.5 give 4 circles per row. Any remainder width
		// is dropped by the floor.
		CirclesInOneRow = Mathf.FloorToInt( rowWidth / circleSize );
		CheckForTutorial();
	}

	void CheckForTutorial()
	{
		// The tutorial is forced until OnTutorialCompleted stores the flag. OnEnableTutorial can
		// also force it.
		if( PlayerPrefs.GetInt( "TutorialPassed", 0 ) <= 0 )
		{
			isTutorial = true;
		}
	}

	void InitAndStart()
	{
		isAlive = true;

		isPaused = false;

		// This only ever switches guiding on. DisableGuiding is what turns it off.
		if( PlayerPrefs.GetInt( "HighScore", 0 ) < guideUntilScore )
		{
			isGuidingEnabled = true;
		}
		
		rowCount = -1;

		currentTimerInd = -1;

		pendingMergesToBeRecorded = 0;

		DestroyCircles();

		// Stops the previous round's row timer so that two timers never add rows at once.
		if( gateCoroutine != null )
		{
			StopCoroutine( gateCoroutine );
		}

		gateController.Reset( .15f );
		transform.position = initialPos;

		// The delegates must be set before GenerateInitialCircles, because GenerateRow calls
		// GetPassiveCircleDelegate for every slot.
		if( isTutorial )
		{
			GetPassiveCircleDelegate = tutorialManager.GetPredefinedCircle;
			GetActiveCircleDelegate = tutorialManager.GetPredefinedCircleToFire;
			tutorialManager.StartTutorial();
		}
		else
		{
			GetPassiveCircleDelegate = GetPassiveCircle;
			GetActiveCircleDelegate = GetActiveCircle;
		}

		GenerateInitialCircles();
		
		if( isTutorial ) tutorialManager.NextPhase();
	}

	void OnSkinSelected( SkinData selectedSkin )
	{
		skin = selectedSkin;
		cam.backgroundColor = skin.backgroundColor;
		for( int i = 0; i < stageSprites.Length; i++ )
		{
			stageSprites[i].color = skin.stageColor;
		}
		for( int i = 0; i < accentSprites.Length; i++ )
		{
			accentSprites[i].color = skin.accentColor;
		}
		// Affects only shadows created after this point. Existing shadows keep their color.
		circleShadowColor = selectedSkin.circleShadowColor;
	}

	void OnFirstFire()
	{
		// In tutorial mode, OnTutorialCompleted starts the row timer instead.
		if(  !isTutorial )
		{
			gateCoroutine = StartCoroutine( StartNewRowTimer() );
		}
	}

	void OnPredefinedCirclesRanOut()
	{
		// Each delegate falls back to random picks on its own as soon as its tutorial supply ends.
		GetPassiveCircleDelegate = GetPassiveCircle;
	}

	void OnPredefinedFireCirclesRanOut()
	{
		GetActiveCircleDelegate = GetActiveCircle;
	}

	void OnEnableTutorial()
	{
		isTutorial = true;
	}

	void OnTutorialCompleted()
	{
		GetPassiveCircleDelegate = GetPassiveCircle;
		GetActiveCircleDelegate = GetActiveCircle;
		isTutorial = false;
		gateCoroutine = StartCoroutine( StartNewRowTimer() );
		PlayerPrefs.SetInt( "TutorialPassed", 1 );
	}

	void GenerateInitialCircles()
	{
		// Each initial row moves the grid down and does not animate.
		for( int i = 0; i < (isTutorial ? tutorialRowCount : initialRowCount); i++ )
		{
			GenerateRow( true );
		}
		UpdateNeighborhood();
	}

	void GenerateRow( bool move = true, bool animate = false )
	{
		if( move )
		{
			// The whole grid, with the rows already placed, drops one row spacing. The new row
			// then spawns at the same world height as the one before. For example, starting at T0,
			// row one is placed at world T0 (local +m). Then row two moves the grid to T0 − 2m,
			// pushing row one down to T0 − m, and row two lands again at T0 (local +2m).
			transform.position = new Vector3( transform.position.x, transform.position.y - rowPosMargin, transform.position.z );
		}
		latestRow.Clear();
		for( int i = 0; i < CirclesInOneRow; i++ )
		{
			// With circleSize 0.5 and rowWidth 2, odd rows get x = -0.5, 0, 0.5, 1.0 and even rows
			// get -0.75, -0.25, 0.25, 0.75.
			float rowPosOffset = rowCount % 2 == 0 ? circleSize / 2 : circleSize;
			Vector3 circlePos = transform.position + new Vector3( -rowWidth / 2 + rowPosOffset + i * circleSize, -rowCount * rowPosMargin );
			// The picker receives the world position so it can probe the circles already around
			// that slot.
			Circle newCircle = Instantiate( GetPassiveCircleDelegate( circlePos ), circlePos, Quaternion.identity, transform ).GetComponent<Circle>();

			SpriteRenderer shadow = Instantiate( circleShadowPrefab, newCircle.transform.position, Quaternion.identity, newCircle.transform ).GetComponent<SpriteRenderer>();
			shadow.color = circleShadowColor;
			
			if( animate )
			{
				// Pops in from zero to a random scale of 1 to 1.2, after a random delay of up to
				// 0.25 s, then settles back to 1 over 0.15 s.
				newCircle.transform.localScale = Vector3.zero;
				newCircle.transform.DOScale( 1 + UnityEngine.Random.Range( 0f, 0.2f ), newRowAnimDuration )
							.SetEase( Ease.OutQuad )
							.SetDelay( UnityEngine.Random.Range( 0f, 0.25f ) )
							.OnComplete( () =>
							{
								newCircle.transform.DOScale( 1, 0.15f );
							} );
			}
			newCircle.SetCircleGenerator( this );
			newCircle.isActive = false;
			latestRow.Add( newCircle );
		}
		// Guide rings are rebuilt once the pop-in time has passed, so the new row is included. The
		// delay ignores time scale.
		DOVirtual.DelayedCall(newRowAnimDuration, RefreshGuiding, true );
		rowCount--;
	}

	public Vector3 GetCirclePosition( int row, int column )
	{
		float rowPosOffset = row % 2 == 0 ? circleSize / 2 : circleSize;
		// Local y grows with row. This matches GenerateRow's layout when row is the negated
		// rowCount of that row, and the parity of the offset is the same either way.
		return transform.position + new Vector3( -rowWidth / 2 + rowPosOffset + column * circleSize, circleSize * sqrtThree/2 * row );
	}

	/// <summary>
	/// Places the row without moving the grid, then tweens the whole grid down one spacing. The
	/// game-over check waits until the tween ends, so it compares final positions.
	/// </summary>
	void GenerateRow( float duration, bool animate = false )
	{
		GenerateRow( false, animate );
		UpdateNeighborhood();
		transform.DOMoveY(transform.position.y - rowPosMargin, duration).OnComplete( ()=>
		{
			GameOverCheck();
		}).SetEase(Ease.OutCubic);
	}

	/// <summary>
	/// Counts same-size circles at the probe points around pos, then recurses through each match.
	/// The shared checkedCircles list stops any circle from being counted twice. For example, if
	/// pos touches one same-size circle A, and A touches one unvisited same-size circle B, the
	/// result is 2 when nothing else matches.
	/// </summary>
	int GetIdenticalNeighborCountForPosition( Vector3 pos, CircleSize circleSize, List<Circle> checkedCircles, int maxDepth )
	{
		int rval = 0;
		if(  checkedCircles == null )
		{
			checkedCircles = new List<Circle>();
		}
		List<Circle> commonNeighbors = new List<Circle>();
		for( int i = 0; i < Circle.neighborCheckPoses.Length; i++ )
		{
			Collider2D col = Physics2D.OverlapPoint( pos + ( Circle.neighborCheckPoses[ i ] * CirclePhysicalSize ), 1 << (int)circleLayer );
			if( col )
			{
				Circle nextNeighbor = col.GetComponent<Circle>();
				// Skipping visited circles also keeps the recursion from looping between circles
				// that touch each other.
				if( checkedCircles.Contains( nextNeighbor ) ) continue;
				checkedCircles.Add( nextNeighbor );
				if( nextNeighbor.size == circleSize )
				{
					rval++;
					commonNeighbors.Add( nextNeighbor );
				}
			}
		}

		// At depth 1, only direct neighbors of pos are counted.
		if( maxDepth <= 1 )
		{
			return rval;
		}

		for( int i = 0; i < commonNeighbors.Count; i++ )
		{
			rval += GetIdenticalNeighborCountForPosition( commonNeighbors[i].transform.position, circleSize, checkedCircles, --maxDepth );
		}

		return rval;
	}

	public bool IsPositionFree( Vector3 pos )
	{
		Collider2D col = Physics2D.OverlapPoint( pos, neighborCheckLayer );
		if( col )
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns at the first probe point that hits anything on neighborCheckLayer.
	/// </summary>
	public bool DoesPositionHaveNeighbor( Vector3 pos )
	{
		for( int j = 0; j < Circle.neighborCheckPoses.Length; j++ )
		{
			Collider2D col = Physics2D.OverlapPoint( pos + ( Circle.neighborCheckPoses[ j ] * CirclePhysicalSize ), neighborCheckLayer );
			if( col )
			{
				return true;
			}
		}
		return false;
	}

	public void UpdateNeighborhood()
	{
		Circle[] circles = GetComponentsInChildren<Circle>();
		for( int i = 0; i < circles.Length; i++ )
		{
			circles[i].UpdateNeighbors();
		}
	}

	GameObject GetPassiveCircle( Vector3 pos )
	{
		GameObject circlePrefab;
		CircleSize newCircleSize;
		// There is no cap on draws. The loop repeats until some size passes the identical-neighbor
		// limit.
		do
		{
			circlePrefab = passiveCirclePrefabs[UnityEngine.Random.Range( 0, passiveCirclePrefabs.Length )];
			newCircleSize = circlePrefab.GetComponent<Circle>().size;
		} while(  GetIdenticalNeighborCountForPosition( pos, newCircleSize, null, maxNumberOfAllowedIdenticalNeighbors ) + 1 > maxNumberOfAllowedIdenticalNeighbors );

		Circle theCircle = circlePrefab.GetComponent<Circle>();

		// The skin color is written onto the prefab itself, so the clone made by GenerateRow
		// inherits it.
		circlePrefab.GetComponent<SpriteRenderer>().color = skin.circleColors[(int)theCircle.size];
		theCircle.color = skin.circleColors[(int)theCircle.size];

		return circlePrefab;
	}

	public void SetCircleSize( Circle circle, CircleSize circleSize )
	{
		// Completes any running tweens first, so a pending scale tween ends before the look
		// changes.
		circle.transform.DOKill( true );

		// Sizes beyond the prefab array reuse the last prefab. For example, size 12 with 11
		// prefabs uses index 10. Only the sprite and color change here; circle.size is set by the
		// caller.
		int ind = Mathf.Clamp((int)circleSize, 0, circlePrefabs.Length - 1);

		SpriteRenderer cSr = circle.GetComponent<SpriteRenderer>();
		SpriteRenderer newSr = circlePrefabs[ind].GetComponent<SpriteRenderer>();

		cSr.sprite = newSr.sprite;
		cSr.color = skin.circleColors[ind];
		circle.color = cSr.color;
	}

	/// <summary>
	/// Draws a weighted pick from a running sum of probabilities. For example, with weights 0.5,
	/// 0.3 and 0.2, a value of 0.65 fails at 0.5, passes at 0.8, and returns the second prefab. If
	/// the value is not below the total, the first prefab is used.
	/// </summary>
	GameObject GetActiveCircle()
	{
		float value = UnityEngine.Random.Range(0f, 1f);
		float sum = 0;
		for( int i = 0; i < activeCirclePrefabs.Length; i++ )
		{
			sum += activeCirclePrefabs[i].probability;
			if( value <  sum )
			{
				Circle circle = activeCirclePrefabs[i].prefab.GetComponent<Circle>();
				circle.color = skin.circleColors[(int)circle.size];
				circle.GetComponent<SpriteRenderer>().color = circle.color;
				return activeCirclePrefabs[i].prefab; 
			}
		}
		Circle defaultCircle = activeCirclePrefabs[0].prefab.GetComponent<Circle>();

		defaultCircle.color = skin.circleColors[(int)defaultCircle.size];
		defaultCircle.GetComponent<SpriteRenderer>().color = defaultCircle.color;
		return activeCirclePrefabs[0].prefab;
	}
		
	public void SnapCircle( Transform circleTransform )
	{
		// SnapPosition is called in local mode, so the result goes straight into localPosition.
		circleTransform.localPosition = SnapPosition( circleTransform.position, true );
	}

	/// <summary>
	/// circle is the survivor, and every other entry in circles is absorbed into it. The caller's
	/// list is changed, because the survivor is removed from it.
	/// </summary>
	public void Merge( Circle circle, List<Circle> circles )
	{
		circles.Remove( circle );
		for( int i = 0; i < circles.Count; i++ )
		{
			fxManager.CreatePop( circles[i].transform.position, circles[i].OpaqueColor, 1 );
			// Circles that have already popped get the pop effect but are not absorbed.
			if( !circles[i].popped ) StartCoroutine( Absorb( circle, circles[i], mergeDuration ) );
		}
		RecordMerges( circles.Count );
		audioManager.PlayPopSound( false, 0.25f);
		StartCoroutine( ChangeSizeAfter( mergeDuration, circle, circles.Count ) );
		// OnMerge is also handled by this class, so guide rings refresh once the merge animation
		// time has passed.
		DOVirtual.DelayedCall(mergeDuration, () =>
		{
			NotificationManager.FireEvent( "OnMerge" );
		});
	}

	/// <summary>
	/// For example, batches of 4, 4 and 3 reach 11, which is above 9, so 11 is sent and the counter
	/// resets.
	/// </summary>
	void RecordMerges( int count )
	{
		pendingMergesToBeRecorded += count;
		if( pendingMergesToBeRecorded > 9 )
		{
			progressManager.AddMerges( pendingMergesToBeRecorded );
			pendingMergesToBeRecorded = 0;
		}
	}

	/// <summary>
	/// Rounds to the nearest row, then to the nearest column on that row's offset grid. For
	/// example, with circleSize 0.5 and rowWidth 2, local (0.3, 0.9) gives row 2 with y 0.866, the
	/// half-circle offset, and x = -0.75 + round(2.1) * 0.5 = 0.25.
	/// </summary>
	public Vector2 SnapPosition( Vector2 pos, bool local = false )
	{
		Vector2 localPos = pos - new Vector2( transform.position.x, transform.position.y );
		int rowNo = Mathf.RoundToInt( localPos.y / (circleSize * sqrtThree / 2) );
		localPos.y = rowNo * (sqrtThree * circleSize / 2);
		float rowPosOffset = rowNo % 2 == 0 ? circleSize / 2 : circleSize;
		localPos.x = -rowWidth / 2 + rowPosOffset + Mathf.Round( ( localPos.x + rowWidth / 2 - rowPosOffset ) / circleSize ) * circleSize;

		if( local ) return localPos;
		return new Vector2(transform.position.x, transform.position.y) + localPos;
	}

	/// <summary>
	/// Waits until the absorb animations end before growing the survivor.
	/// </summary>
	IEnumerator ChangeSizeAfter( float time, Circle circle, int count )
	{
		yield return new WaitForSeconds( time );

		// A single merge raises the size by at most two steps, however many circles were absorbed.
		count = Mathf.Clamp( count, 0, 2 );

		circle.size = (CircleSize)((int)circle.size + count);
		SetCircleSize( circle, circle.size );
		circle.UpdateNeighbors();
		circle.OnMerge();

		if ( (int)circle.size >= maxSizeValue )
		{
			circle.AboutToMerge = true;
			circle.DestroyNeighbors( 1 );
			AddScore( Circle.scores[Circle.scores.Length - 1] );
		}
		else
		{
			// For example, absorbing two circles into a circle that becomes size 4 scores 3 *
			// scores[3]. CheckForMerges then looks for chain merges at the new size.
			AddScore( (count +1) * Circle.scores[(int)circle.size - 1]  );
			circle.CheckForMerges(true);
		}
	}

	/// <summary>
	/// The collider is turned off at once so neighbor probes ignore the target while it slides. The
	/// sorting order is raised so it draws above the circle it moves into.
	/// </summary>
	IEnumerator Absorb( Circle by, Circle target, float duration )
	{
		float t = 0;
		target.transform.DOKill( true );
		SpriteRenderer targetSr = target.GetComponent<SpriteRenderer>();
		targetSr.sortingOrder += 1;
		target.GetComponent<Collider2D>().enabled = false;

		Vector3 startPos = target.transform.localPosition;
		Vector3 endPos = by.transform.localPosition;

		while( t < duration )
		{
			// Interpolates in local space, so the slide follows the grid even while the grid is
			// being tweened down.
			target.transform.localPosition = Vector3.Lerp( startPos, endPos, t / duration );
			t += Time.deltaTime;
			yield return null;
		}
		target.transform.localPosition = endPos;
		by.UpdateNeighbors();
		by.AboutToMerge = false;
		target.AboutToMerge = false;
		audioManager.Vibrate( true );

		// Neighbors are notified before the target is destroyed.
		target.NotifyNeighborsAboutMerge();

		Destroy( target.gameObject );
	}

	
   	IEnumerator StartNewRowTimer( float delay = 0 )
	{
		yield return new WaitForSeconds( delay );
		// The timer index walks through timersForNewRow and then stays on the last entry. For
		// example, with three timers the durations used are 0, 1, 2, 2, 2 and so on.
		float timer = timersForNewRow[currentTimerInd < timersForNewRow.Length - 1 ? ++currentTimerInd : currentTimerInd];
		float t = 0;
		gateController.Fill( 0, timer, true );
		while ( t < timer )
		{
			yield return null;
			// Time spent paused does not count toward the row timer.
			if( !isPaused ) t += Time.deltaTime;
		}
		gateController.Reset( 0.15f );
		if( isAlive )
		{
			GenerateRow( newRowAnimDuration, true );
			// Chains the next timer and keeps its handle, so InitAndStart can stop whichever timer
			// is current.
			gateCoroutine = StartCoroutine( StartNewRowTimer( 0.15f ) );
		}
	}

	public void ReleaseCircles( Circle[] circles, bool countScore )
	{
		Vector3 avg = Vector3.zero;
		for( int i= 0; i < circles.Length; i++ )
		{
			if( !circles[i] ) Debug.Break();
			// Detached circles become physics bodies. As triggers they fall through other
			// colliders, and on the Ignore Raycast layer the grid's probes no longer see them.
			if( !circles[i].GetComponent<Rigidbody2D>() ) circles[i].gameObject.AddComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezeRotation;
			circles[i].transform.SetParent( null );
			circles[i].GetComponent<Collider2D>().isTrigger = true;
			circles[i].gameObject.layer = LayerMask.NameToLayer( "Ignore Raycast" );
			if( countScore ) circles[i].gameObject.tag = "Dead";
			avg += circles[i].transform.position;

		}
		avg /= circles.Length;

		for( int i = 0; i < circles.Length; i++ )
		{
			// Each circle is pushed away from the cluster's centroid, with any vertical part
			// forced downward. For example, two circles at x = ±0.5 on one line get purely
			// horizontal impulses of releaseForce.
			Vector2 releaseVec = ( circles[i].transform.position - avg ).normalized * releaseForce;
			releaseVec.y = -Mathf.Abs( releaseVec.y );
			circles[i].GetComponent<Rigidbody2D>().AddForce( releaseVec, ForceMode2D.Impulse );
			SpriteRenderer sr = circles[i].GetComponent<SpriteRenderer>();
			sr.sortingOrder += 1;
			Destroy( circles[i].gameObject, 2f );
		}

		NotificationManager.FireEvent("OnCirclesReleased");
	}

	void DestroyCircles()
	{
		Circle[] circles = GetComponentsInChildren<Circle>();
		for( int i = 0; i < circles.Length; i++ )
		{
			Destroy( circles[i].gameObject );
		}
	}

	void GameOverCheck()
	{
		Circle[] circles = GetComponentsInChildren<Circle>();
		for( int i = 0; i < circles.Length; i++ )
		{
			// Any stationary circle at or below gameOverLineY, while the round is still alive,
			// fires OnGameOver.
			if( circles[i].transform.position.y <= gameOverLineY && !circles[i].isActive && isAlive )
			{
				NotificationManager.FireEvent( "OnGameOver" );
			}
		}
	}

	public void AddScore( int addScore )
	{
		NotificationManager.FireEvent( "OnScoreAdd", addScore );
	}

	void OnGameOver()
	{
		isAlive = false;
		// Releases every grid circle without marking it for score, then flushes buffered merges no
		// matter how many there are.
		ReleaseCircles( gameObject.GetComponentsInChildren<Circle>(), false );
		audioManager.Vibrate( false );
		progressManager.AddMerges( pendingMergesToBeRecorded );
		// Circles of the last spawned row pop and are destroyed at once instead of falling.
		for( int i = 0; i < latestRow.Count; i++ )
		{
			if( latestRow[i] )
			{
				fxManager.CreatePop( latestRow[i].transform.position, latestRow[i].OpaqueColor, 1 );
				audioManager.PlayPopSound( false, 0.25f);
				Destroy( latestRow[i].gameObject );
			}
		}
	}

	void OnResetPool()
	{
		isAlive = false;
		DestroyCircles();
	}

	void OnMerge()
	{
		RefreshGuiding();
	}

	void OnCirclesReleased()
	{
		RefreshGuiding();
	}

	void OnPlay()
	{
		InitAndStart();
	}

	void OnPause()
	{
		isPaused = true;
		// Rings are only hidden. They stay in the active list, and RefreshGuiding recycles them
		// when play continues.
		HideGuiding();
	}

	void OnContinue()
	{
		isPaused = false;
		RefreshGuiding();
	}

	void OnNewFireCircle( CircleSize circleSize )
	{
		if( !isGuidingEnabled ) return;

		if( gunController.Score > guideUntilScore )
		{
			DisableGuiding();
			return;
		}

		currentGuideCircleSize = circleSize;
		UpdateGuiding();
	}

	void RefreshGuiding()
	{
		if( !isGuidingEnabled ) return;

		// Once the gun's score passes guideUntilScore, guiding is torn down and stays off.
		if( gunController.Score > guideUntilScore )
		{
			DisableGuiding();
			return;
		}

		UpdateGuiding();
	}

	void UpdateGuiding()
	{
		// The index is not advanced, because RemoveAt shifts the next ring into slot i. Every
		// active ring goes back to the pool.
		for( int i = 0; i < activeGuideRings.Count; )
		{
			activeGuideRings[i].DOKill();
			activeGuideRings[i].GetComponent<SpriteRenderer>().DOKill();
			activeGuideRings[i].gameObject.SetActive(false );
			
			guideRingPool.Enqueue( activeGuideRings[i] );
			
			activeGuideRings.RemoveAt( i );
		}

		Circle[] circles = transform.GetComponentsInChildren<Circle>();
		for( int i = 0; i < circles.Length; i++ )
		{
			// Rings go only on circles of the upcoming shot's size that are not merging or
			// blocked.
			if( circles[i].AboutToMerge || circles[i].IsBlocked || circles[i].size != currentGuideCircleSize ) continue;
			Transform ring = GetGuideRing( circles[i].color );
			ring.localPosition = circles[i].transform.localPosition;
		}
	}

	void HideGuiding()
	{
		for( int i = 0; i < activeGuideRings.Count; i++ )
		{
			activeGuideRings[i].gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Destroys both the active rings and the pooled rings, so nothing is left to reuse.
	/// </summary>
	void DisableGuiding()
	{
		isGuidingEnabled = false;
		for( int i = 0; i < activeGuideRings.Count; i++ )
		{
			activeGuideRings[i].DOKill();
			activeGuideRings[i].GetComponent<SpriteRenderer>().DOKill();
			Destroy( activeGuideRings[i].gameObject );
		}
		while( guideRingPool.Count > 0 )
		{
			Destroy( guideRingPool.Dequeue().gameObject );
		}
	}

	Transform GetGuideRing( Color ringColor )
	{
		Transform guideRing;
		if( guideRingPool.Count > 0 )
		{
			guideRing = guideRingPool.Dequeue();
			
		}
		else
		{
			guideRing = Instantiate( guideRingPrefab, Vector3.zero, Quaternion.identity, transform ).transform;
		}
		activeGuideRings.Add(guideRing);
		guideRing.gameObject.SetActive( true );
		guideRing.localScale = Vector3.one;
		// Scale and fade share one period and loop forever, so each ring grows while it fades from
		// opaque to clear.
		guideRing.DOScale( fireGuideMaxScale, fireGuideTimePeriod ).SetEase( fireGuideAnimEase ).SetLoops( -1 );
		var ringSpriteRenderer = guideRing.GetComponent<SpriteRenderer>();
		ringSpriteRenderer.color = new Color( ringColor.r, ringColor.g, ringColor.b, 1 );
		ringSpriteRenderer.DOFade( 0, fireGuideTimePeriod ).SetEase( fireGuideAnimEase ).SetLoops( -1 );

		return guideRing;
	}
}
