/*
 * Runs a scripted tutorial: it hands out a fixed sequence of circle sizes, marks target grid cells
 * with pulsating guide circles, and serves as an input source whose position is an animated hand.
 * StartTutorial resets the counters, and each NextPhase call moves the guide circles onto the next
 * set of target poses. When a circle snaps, CircleSnappedCallback advances the phase if any active
 * guide circle is covered, and otherwise hands input back to the hand. HoldReleaseCallback records
 * hold and release frames, which InputPhase and GetInput read. A skin must arrive through
 * OnSkinSelected before any circle is requested, since every circle color is read from it.
 */
using UnityEngine;
using DG.Tweening;

public class TutorialManager : MonoBehaviour, IInput {

    [SerializeField]
    private GunController gunController = default;

    [SerializeField]
    private GameObject pauseButton = default;

    [SerializeField]
    private LayerMask circleLayer = default;

    [SerializeField]
    private GameObject[] passiveCircles = default;

    [SerializeField]
    private GameObject[] activeCircles = default;

    [SerializeField]
    private CircleGenerator circleGenerator = default;

    [SerializeField]
    private Transform[] guideCircles = default;

    [SerializeField]
    private CircleSize[] predefinedCircles = default;

    [SerializeField]
    private CircleSize[] predefinedCirclesToFire = default;

    [SerializeField]
    private TutorialGuidePoses[] targetPosesForAllPhases = default;

    [SerializeField]
    private Animator handAnimator = default;

    [SerializeField]
    private float pulsateStartAlpha = 0.25f;

    [SerializeField]
    private float pulsateEndAlpha = 0.75f;

    /// <summary>
    /// All three start at -1 so the first pre-increment or NextPhase call lands on index 0.
    /// </summary>
    private int predefinedCircleInd = -1;
    private int predefinedFireCircleInd = -1;
    private int currentPhase = -1;

    private SkinData skin;

    private Transform handTransform;
    private Vector3 guideHandStartPos;

    private Tweener[] pulsateTweens;
    private Coroutine tutorialHandCoroutine;
    private Vector3 startTouchPos;

    private int nextPhaseAnimParamID;

    private bool held;
    private bool inTutorial;
    private int holdStartFrame;
    private int releaseFrame;

    /// <summary>
    /// Began only on the exact frame the hold was recorded. Ended covers the release frame and the
    /// one after it: a release at frame 100 reports Ended on frames 100 and 101 and Moved from 102
    /// on. Moved is also returned when nothing is held.
    /// </summary>
    public TouchPhase InputPhase {
        get {
            if (Time.frameCount == holdStartFrame) {
                return TouchPhase.Began;
            }
            else if (Time.frameCount - releaseFrame < 2) {
                return TouchPhase.Ended;
            }
            else {
                return TouchPhase.Moved;
            }
        }
    }

    private void Awake() {
        NotificationManager.Subscribe(this, "OnSkinSelected");

        nextPhaseAnimParamID = Animator.StringToHash("NextPhase");

        handTransform = handAnimator.transform;
        handTransform.gameObject.SetActive(false);
        guideHandStartPos = handTransform.position;

        // One looping yoyo fade per guide circle. The tween index matches the guide circle index,
        // which NextPhase relies on when it restarts them.
        pulsateTweens = new Tweener[guideCircles.Length];
        for (int i = 0; i < guideCircles.Length; i++) {
            SpriteRenderer rend = guideCircles[i].GetComponent<SpriteRenderer>();
            rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, pulsateStartAlpha);
            pulsateTweens[i] = rend.DOFade(pulsateEndAlpha, 0.4f).SetEase(Ease.InOutCirc).SetLoops(-1, LoopType.Yoyo);
        }
    }

    public void StartTutorial() {
        handAnimator.gameObject.SetActive(true);
        pauseButton.SetActive(false);
        inTutorial = true;

        predefinedCircleInd = -1;
        predefinedFireCircleInd = -1;
        currentPhase = -1;

        NotificationManager.FireEvent("OnTutorialStarted", null);
    }

    private void Update() {
        // Reacts only to the player's real input while the tutorial runs. A touch start takes
        // control from the hand and hides it, and a touch end shows it again.
        if (!inTutorial || !GunController.popInput.GetInput()) {
            return;
        }
        else if (GunController.popInput.InputPhase == TouchPhase.Began) {
            gunController.SetTutorialInput(false);
            HideHand();
        }
        else if (GunController.popInput.InputPhase == TouchPhase.Ended || GunController.popInput.InputPhase == TouchPhase.Canceled) {
            ShowHand();
        }
    }

    private void OnSkinSelected(SkinData selectedSkin) {
        skin = selectedSkin;
    }

    public GameObject GetPredefinedCircle(Vector3 pos) {
        // Fires when the index about to be used is the last entry. With 5 entries, an index of 3
        // gives 3 + 2 >= 5, so the event fires and entry 4 is returned.
        if (predefinedCircleInd + 2 >= predefinedCircles.Length) {
            NotificationManager.FireEvent("OnPredefinedCirclesRanOut", null);
        }

        // Returns the array element itself, recolored in place, not a new object.
        GameObject circleObject = GetPassiveCirclePrefabOfSize(predefinedCircles[++predefinedCircleInd]);
        CircleSize size = circleObject.GetComponent<Circle>().size;
        circleObject.GetComponent<SpriteRenderer>().color = skin.circleColors[(int)size];
        circleObject.GetComponent<Circle>().color = skin.circleColors[(int)size];
        return circleObject;
    }

    private GameObject GetPassiveCirclePrefabOfSize(CircleSize circleSize) {
        // The CircleSize value is used directly as an index, so passiveCircles, activeCircles and
        // skin.circleColors must all be ordered by that enum.
        GameObject circle = passiveCircles[(int)circleSize];
        circle.GetComponent<SpriteRenderer>().color = skin.circleColors[(int)circleSize];
        circle.GetComponent<Circle>().color = skin.circleColors[(int)circleSize];
        return circle;
    }

    public GameObject GetActiveCirclePrefabOfSize(CircleSize circleSize) {
        GameObject circle = activeCircles[(int)circleSize];
        circle.GetComponent<SpriteRenderer>().color = skin.circleColors[(int)circleSize];
        circle.GetComponent<Circle>().color = skin.circleColors[(int)circleSize];
        return circle;
    }

    public GameObject GetPredefinedCircleToFire() {
        if (predefinedFireCircleInd + 2 >= predefinedCirclesToFire.Length) {
            NotificationManager.FireEvent("OnPredefinedFireCirclesRanOut", null);
        }

        return GetActiveCirclePrefabOfSize(predefinedCirclesToFire[++predefinedFireCircleInd]);
    }

    public void NextPhase() {
        currentPhase++;

        // Past the last pose set, the tutorial ends: the guides and hand are hidden, the pause
        // button returns, and input handling in Update stops.
        if (currentPhase >= targetPosesForAllPhases.Length) {

            for (int i = 0; i < guideCircles.Length; i++) {
                guideCircles[i].gameObject.SetActive(false);
            }

            pauseButton.SetActive(true);
            NotificationManager.FireEvent("OnTutorialCompleted", null);
            handAnimator.gameObject.SetActive(false);
            inTutorial = false;
            return;
        }

        // Lets the hand drive the gun for this phase until the player touches.
        gunController.SetTutorialInput(true);

        // Resets the hand to its parent's origin before triggering the next animation.
        handTransform.localPosition = Vector3.zero;
        handAnimator.SetTrigger(nextPhaseAnimParamID);
        for (int i = 0; i < targetPosesForAllPhases[currentPhase].targetPositions.Length; i++) {
            pulsateTweens[i].Restart();
            guideCircles[i].gameObject.SetActive(true);
            // The pose's y is passed first and its x second, each rounded to the nearest integer.
            // guideCircles needs at least as many entries as the pose has positions.
            guideCircles[i].position = circleGenerator.GetCirclePosition(Mathf.RoundToInt(targetPosesForAllPhases[currentPhase].targetPositions[i].y), Mathf.RoundToInt(targetPosesForAllPhases[currentPhase].targetPositions[i].x));
        }

        // Hides any guide circles this phase does not use.
        for (int i = targetPosesForAllPhases[currentPhase].targetPositions.Length; i < guideCircles.Length; i++) {
            guideCircles[i].gameObject.SetActive(false);
        }
    }

    public void HoldReleaseCallback(bool held) {
        if (held) {
            this.held = held;
            holdStartFrame = Time.frameCount;
        }
        else {
            releaseFrame = Time.frameCount;
            // Clearing held one frame later keeps GetInput true on the release frame, while
            // InputPhase already reports Ended.
            StartCoroutine(DelayedCall(() => this.held = held));
        }
    }

    public void HideHand() {
        SpriteRenderer[] rends = handTransform.GetComponentsInChildren<SpriteRenderer>();
        for (int i = 0; i < rends.Length; i++) {
            rends[i].enabled = false;
        }
    }

    public void ShowHand() {
        SpriteRenderer[] rends = handTransform.GetComponentsInChildren<SpriteRenderer>();
        for (int i = 0; i < rends.Length; i++) {
            rends[i].enabled = true;
        }
    }

    public Vector2 GetInputPos() {
        // Reads the hand's world position and drops z.
        return handTransform.position;
    }

    public bool GetInput() {
        if (held) {
            return true;
        }
        return false;
    }

    public bool CircleSnappedCallback(Circle circle) {
        for (int i = 0; i < guideCircles.Length; i++) {
            // The first active guide circle whose center overlaps a collider on circleLayer passes
            // the phase. NextPhase runs before the passed event fires.
            if (guideCircles[i].gameObject.activeInHierarchy && Physics2D.OverlapPoint(guideCircles[i].position, circleLayer)) {
                NextPhase();
                NotificationManager.FireEvent("OnTutorialPhasePassed", null);
                return true;
            }
        }

        NotificationManager.FireEvent("OnTutorialPhaseFailed", null);
        // Gives control back to the hand so the player can watch and retry the same phase.
        gunController.SetTutorialInput(true);
        return false;
    }

    public Vector2 GetTouchPos() {
        // Converts the hand's world position to screen pixels through the main camera.
        return Camera.main.WorldToScreenPoint(handTransform.position);
    }

    /// <summary>
    /// Yields null once per frame. With frames set to 0, the action runs on the coroutine's first
    /// step.
    /// </summary>
    private System.Collections.IEnumerator DelayedCall(System.Action action, int frames = 1) {
        for (int i = 0; i < frames; i++) {
            yield return null;
        }
        action();
    }
}
