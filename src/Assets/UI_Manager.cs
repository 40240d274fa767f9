/*
 * Runs the game's menus and HUD. It listens for game-wide events through NotificationManager,
 * fades CanvasGroup panels with DOTween, and fires its own events when the player plays, pauses,
 * continues, retries or goes home. Audio, vibration, high score, a rate-us session counter and the
 * new-skin dot are kept in PlayerPrefs. Awake subscribes and sets the starting panel states, and
 * Start reads saved preferences and signs in to Google Play Games so high scores can go to a
 * leaderboard. Boolean flags record which screen is up, and Update reads them to decide what
 * Escape does; many flags change only in tween completion callbacks, so they trail the visible
 * fade.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UI_Manager : MonoBehaviour
{
    // constants
    static readonly string PRIVACY_POLICY_URL = "http://jalrotra.com/privacy_policy/2kpop_privacy_policy.html";
    static readonly string LEADERBOARD_ID = "YOUR_LEADERBOARD_ID";
    static readonly string ONE_SIGNAL_APP_ID = "YOUR_ONESIGNAL_APP_ID";
    /// <summary>
    /// OnShareScoreButton fills the {0} placeholder with the current score through string.Format
    /// before opening it.
    /// </summary>
    static readonly string TWITTER_SHARE_TEXT = "twitter://post?text=OMG%21+I+scored+{0}+points+in+%232KPop%21+Can+you+beat+my+score%3F%0D%0Ahttps%3A%2F%2Fshare.example%2Fpop";

    [SerializeField] AudioManager audioManager;

    #region Panels
    [Header("Panels")]
    [SerializeField] CanvasGroup gameOverPanel;
    [SerializeField] CanvasGroup mainMenuPanel;
    [SerializeField] CanvasGroup commonPanel;
    [SerializeField] CanvasGroup pausePanel;
    [SerializeField] CanvasGroup skinsPanel;
    [SerializeField] Image backgroundFader;
    /// <summary>
    /// Every panel fade uses this duration, so state flags set in fade completion callbacks change
    /// this long after the button press.
    /// </summary>
    [SerializeField] float panelFadeDuration;
    #endregion

    #region Game Over
    [Header("Game Over")]
    [SerializeField] Image flashImage;
    /// <summary>
    /// gameOverStartDelay holds back the first partial fade, and the later fade to full opacity
    /// starts after gameOverDelay plus gameOverStartDelay.
    /// </summary>
    [SerializeField] float gameOverDelay = 1;
    [SerializeField] float gameOverStartDelay;
    [SerializeField] float gameOverOpacity;
    [SerializeField] float gameOverFadeDuration;
    #endregion

    #region Score
    [Header("Score")]
    [SerializeField] Text scoreText;
    [SerializeField] Text finalScoreText;
    [SerializeField] Text[] highScoreTexts;
    [SerializeField] AnimationCurve scoreAnimEase;
    [SerializeField] float scoreAnimScale = 1.2f;
    [SerializeField] float scoreAnimDuration = .25f;
    [SerializeField] Color scoreAnimColor;
    /// <summary>
    /// Last value received through OnScoreChange; it feeds the final score text, the high score
    /// check and the share text.
    /// </summary>
    int score;
    #endregion

    #region Buttons Internals
    [Header("Buttons")]
    [SerializeField] Image pauseButton;
    /// <summary>
    /// OnButtonDown scales a pressed button to this value, and OnPointerUp scales it back to 1.
    /// </summary>
    [Range(0, 2)] [SerializeField] float buttonPressedScale;
    [Range(0, 1)] [SerializeField] float buttonPressAnimationDuration = .1f;
    #endregion

    #region Bundled Button Internals
    [Header("Bundled Buttons")]
    [SerializeField] float openingRadius;
    [Range(0, 180)] [SerializeField] float marginAngle;
    [SerializeField] float linearMargin;
    [SerializeField] Transform settingsBundleTransform;
    [SerializeField] Transform socialBundleTransform;
    /// <summary>
    /// While a bundle is open its buttons are reparented here; OnCloseForeground moves them back to
    /// settingsBundleTransform or socialBundleTransform.
    /// </summary>
    [SerializeField] Transform foregroundBundleWrapper;
    [SerializeField] RectTransform foregroundCollapseBtn;
    #endregion

    #region Toggle Internals
    [Header("Toggle Graphics")]
    [SerializeField] Image audioToggleGraphic;
    [SerializeField] Image vibrationToggleGraphic;
    [SerializeField] Sprite audioOnSprite;
    [SerializeField] Sprite vibrationOnSprite;
    [SerializeField] Sprite audioOffSprite;
    [SerializeField] Sprite vibrationOffSprite;
    [SerializeField] GameObject newSkinDot;
    [SerializeField] Image rateUsImage;
    [SerializeField] Color rateUsActiveColor;
    #endregion

    #region Android Popup Dialogs
    [Header("Android Native Dialogs")]
    [SerializeField] FantomLib.YesNoDialogController rateUsDialogController;
    [SerializeField] FantomLib.YesNoDialogController exitGameDialogController;
    #endregion

    // booleans
    bool everLost;
    bool isInMainMenu = true;
    bool isVibrationOn;
    bool isAudioOn;
    bool isSettingsOpen;
    bool isSocialsOpen;
    bool isSkinPanelOpen;
    bool isPlaying;
    bool isPaused;

    // tweeners
    Tweener gameOverTween;
    /// <summary>
    /// gameOverTween is completed and killed on retry; rateUsTween loops until play or retry kills
    /// it.
    /// </summary>
    Tweener rateUsTween;

    // internals
    Color rateUsColor;
    /// <summary>
    /// Starts negative so the first check passes even while Time.time is near 0: 0 - (-5) = 5,
    /// which is more than 1.
    /// </summary>
    float rateUsCheckTime = -5;

    /// <summary>
    /// Set by OnApplicationPause; the open-page coroutines read it one second after trying an app
    /// link.
    /// </summary>
    bool leftApp;

    // social settings
    bool leaderboardInitialized;

    void Awake()
    {
        // Each subscribed event name matches a method of this class with the same name.
        NotificationManager.Subscribe(this, "OnGameOver");
        NotificationManager.Subscribe(this, "OnScoreChange");
        NotificationManager.Subscribe(this, "OnSkinUnlocked");
        NotificationManager.Subscribe(this, "OnSkinSelected");

        // InitUI runs in Awake so panels are in their starting state before the first frame, and
        // it caches rateUsImage's color before any pulse tween changes it.
        InitUI();

        Application.targetFrameRate = 60;
        Input.multiTouchEnabled = false;
    }

    void Start()
    {
        // Start runs after Awake, so the toggle graphics set in LoadPrefs already exist from the
        // scene setup.
        LoadPrefs();

        // Passing true reads the counter without incrementing it, so on launch the button pulses
        // only if the stored count is a multiple of 5, including 0 when nothing is stored yet.
        RateUsButtonCheckForActivation(true);

        // Sign-in finishes later, and its result goes to ProcessAuthentication.
        var config = new GooglePlayGames.BasicApi.PlayGamesClientConfiguration
                    .Builder()
                    .Build();

        GooglePlayGames.PlayGamesPlatform.InitializeInstance(config);
        GooglePlayGames.PlayGamesPlatform.Activate();
        Social.localUser.Authenticate(ProcessAuthentication);
    }

    void Update()
    {
        // Escape is handled in priority order: nothing while a popup is shown, then skin panel,
        // then an open bundle, then the exit dialog from the main menu, then pause or continue
        // while playing. On the game over screen neither isInMainMenu nor isPlaying is true, so
        // Escape does nothing.
        if (Input.GetKeyUp(KeyCode.Escape)) {
            if (PopUpManager.isPopupShown) {
                return;
            }

            if (isSkinPanelOpen) {
                OnSkinPanelCloseButton();
            } else if (isSettingsOpen || isSocialsOpen) {
                OnCloseForeground();
            } else if (isInMainMenu) {
                exitGameDialogController.Show();
            } else if (isPlaying) {
                if (isPaused) {
                    OnContinueButton();
                } else {
                    OnPauseButton();
                }
            }
        }
    }

    /// <summary>
    /// After sign-in, the saved high score is reported again if it is above the last score the
    /// leaderboard confirmed. With HighScore 120 and LeaderboardRecordedScore 80, 120 is reported;
    /// scores set while signed out catch up this way.
    /// </summary>
    private void ProcessAuthentication(bool success)
    {
        if (success)
        {
            Debug.Log("Authenticated, checking achievements");
            leaderboardInitialized = true;

            int oldHighScore = PlayerPrefs.GetInt("HighScore", 0);
            int recordedScore = PlayerPrefs.GetInt("LeaderboardRecordedScore", 0);
            if (recordedScore < oldHighScore)
            {
                ReportScore(oldHighScore, LEADERBOARD_ID);
            }
        } else {
            Debug.Log("Failed to authenticate");
            leaderboardInitialized = false;
        }
    }

    /// <summary>
    /// LeaderboardRecordedScore is written only when the report succeeds, so a failed report is
    /// retried at the next successful sign-in.
    /// </summary>
    void ReportScore(long score, string leaderboardID)
    {
        Debug.Log("Reporting score " + score + " on leaderboard " + leaderboardID);
        Social.ReportScore(score, leaderboardID, (bool success) =>
        {
            Debug.Log(success ? "Reported score successfully" : "Failed to report score");
            if (success)
            {
                PlayerPrefs.SetInt("LeaderboardRecordedScore", (int)score);
            }
        });
    }

    public void ShowLeaderboard()
    {
        // When not signed in, the tap only retries sign-in, and the player must tap again after it
        // succeeds to see the leaderboard.
        if (leaderboardInitialized) {
            GooglePlayGames.PlayGamesPlatform.Instance.ShowLeaderboardUI(LEADERBOARD_ID);
        } else {
            Social.localUser.Authenticate(ProcessAuthentication);
        }
    }

    #region UI operation methods
    /// <summary>
    /// Puts every panel in its launch state without tweens: only the main menu and common panels
    /// are visible.
    /// </summary>
    void InitUI()
    {
        // set panels
        SetPanelActive(pausePanel, false);
        SetPanelActive(gameOverPanel, false);
        SetPanelActive(mainMenuPanel, true);
        SetPanelActive(commonPanel, true);
        SetPanelActive(skinsPanel, false);
        flashImage.gameObject.SetActive(false);
        // A zero-duration fade sets alpha to 0 at once, so the first retry flash starts from
        // transparent.
        flashImage.DOFade(0, 0);
        backgroundFader.gameObject.SetActive(false);

        // texts
        scoreText.text = score.ToString();
        UpdateHighScoreText();

        // dots
        SetNewSkinDotActive(PlayerPrefs.GetInt("NewSkinUnlockedDotState", 0) > 0);

        // internals
        rateUsColor = rateUsImage.color;
    }

    void LoadPrefs()
    {
        // vibration and audio
        isVibrationOn = PlayerPrefs.HasKey("VibrationOn") ? PlayerPrefs.GetInt("VibrationOn") > 0 : true;
        isAudioOn = PlayerPrefs.HasKey("AudioOn") ? PlayerPrefs.GetInt("AudioOn") > 0 : true;
        // Passing false applies the loaded values to graphics, listener volume and subscribers
        // without flipping them.
        ToggleAudio(false);
        ToggleVibration(false);
    }

    /// <summary>
    /// Switches a panel fully on or off in one step, keeping active state, alpha, raycast blocking
    /// and interactability in agreement.
    /// </summary>
    void SetPanelActive(CanvasGroup panel, bool state)
    {
        panel.gameObject.SetActive(state);
        panel.alpha = (state ? 1 : 0);

        panel.blocksRaycasts = state;
        panel.interactable = state;
    }
    #endregion

    /// <summary>
    /// The game over screen appears in two stages. After gameOverStartDelay, the common panel fades
    /// to 1 and the game over panel to gameOverOpacity, and input is enabled when that fade
    /// completes. The game over panel fades to full later. With start delay 0.5, fade 0.3 and
    /// gameOverDelay 1, the partial fade runs from 0.5 to 0.8 seconds and the full fade starts at
    /// 1.5 seconds.
    /// </summary>
    void OnGameOver()
    {
        isPlaying = false;
        everLost = true;

        // score text
        finalScoreText.text = score.ToString();
        // CheckForNewHighScore also saves and reports the score, so the texts are refreshed only
        // when it changed.
        if (CheckForNewHighScore())
            UpdateHighScoreText();

        gameOverPanel.gameObject.SetActive(true);
        commonPanel.gameObject.SetActive(true);
        commonPanel.DOFade(1f, panelFadeDuration).SetDelay(gameOverStartDelay);
        gameOverPanel.DOFade(gameOverOpacity, panelFadeDuration).SetDelay(gameOverStartDelay).OnComplete(() =>
        {
            gameOverPanel.interactable = true;
            gameOverPanel.blocksRaycasts = true;
            commonPanel.interactable = true;
            commonPanel.blocksRaycasts = true;
        });

        // delayed fade
        gameOverTween = gameOverPanel.DOFade(1, gameOverFadeDuration).SetDelay(gameOverDelay + gameOverStartDelay);

        // rate us button activity check
        RateUsButtonCheckForActivation();
    }

    /// <summary>
    /// Calls closer than one second apart are ignored. Outside of start, each call counts one game
    /// over. The button pulses when the count reaches a multiple of 5: a stored 4 becomes 5 on the
    /// next game over and starts the pulse.
    /// </summary>
    void RateUsButtonCheckForActivation(bool isOnStart = false)
    {
        if (Time.time - rateUsCheckTime > 1f)
        {
            rateUsCheckTime = Time.time;
            int rateUsCounter = PlayerPrefs.GetInt("RateUsSessionCounter", 0);
            if (!isOnStart)
            {
                rateUsCounter++;
                PlayerPrefs.SetInt("RateUsSessionCounter", rateUsCounter);
            }
            if (rateUsCounter % 5 == 0)
            {
                // Skips creating a second endless yoyo tween while one is already running.
                if (rateUsTween == null || !rateUsTween.IsActive())
                {
                    rateUsTween = rateUsImage.DOColor(rateUsActiveColor, .5f).SetLoops(-1, LoopType.Yoyo);
                }
            }
        }
    }

    /// <summary>
    /// Only a strictly higher score counts; equalling the stored high score returns false and
    /// reports nothing.
    /// </summary>
    bool CheckForNewHighScore()
    {
        int highScore = PlayerPrefs.GetInt("HighScore", 0);
        if (score > highScore)
        {
            PlayerPrefs.SetInt("HighScore", score);
            NotificationManager.FireEvent("OnNewHighScore");
            ReportScore(score, LEADERBOARD_ID);
            return true;
        }
        else
            return false;
    }

    void UpdateHighScoreText()
    {
        for (int i = 0; i < highScoreTexts.Length; i++)
            highScoreTexts[i].text = PlayerPrefs.GetInt("HighScore", 0).ToString();
    }

    public void SetNewSkinDotActive(bool state)
    {
        newSkinDot.SetActive(state);
        PlayerPrefs.SetInt("NewSkinUnlockedDotState", (state ? 1 : 0));
    }

    #region Score animation
    /// <summary>
    /// DOKill(true) snaps any running scale and color tweens to their end before new ones start, so
    /// rapid score changes do not stack tweens. The text's resting scale and color then depend on
    /// the shape of scoreAnimEase.
    /// </summary>
    void OnScoreChange(int newScore)
    {
        score = newScore;
        scoreText.text = score.ToString();

        scoreText.transform.DOKill(true);
        scoreText.DOKill(true);
        scoreText.transform.DOScale(scoreAnimScale, scoreAnimDuration).SetEase(scoreAnimEase);
        scoreText.DOColor(scoreAnimColor, scoreAnimDuration).SetEase(scoreAnimEase);
    }
    #endregion

    #region Button Methods
    /// <summary>
    /// Input on all three panels is cut before any fade, so a second tap during the transition hits
    /// nothing. OnPlay is fired before OnReplay, and isPlaying turns true only when the game over
    /// panel has faded out.
    /// </summary>
    public void OnRetryButton()
    {
        mainMenuPanel.interactable = false;
        mainMenuPanel.blocksRaycasts = false;

        gameOverPanel.interactable = false;
        gameOverPanel.blocksRaycasts = false;

        commonPanel.interactable = false;
        commonPanel.blocksRaycasts = false;

        flashImage.gameObject.SetActive(true);
        flashImage.DOFade(1, .1f).OnComplete(() =>
        {
            flashImage.DOFade(0, .5f).OnComplete(() =>
            {
                flashImage.gameObject.SetActive(false);
            });
        });

        NotificationManager.FireEvent("OnPlay");
        NotificationManager.FireEvent("OnReplay");

        // Completing the pending full-opacity fade first keeps it from fighting the fade-out below
        // over the same alpha.
        gameOverTween.Kill(true);

        commonPanel.DOFade(0, panelFadeDuration);
        mainMenuPanel.DOFade(0, panelFadeDuration).OnComplete(() => {
            mainMenuPanel.gameObject.SetActive(false);
            commonPanel.gameObject.SetActive(false);
        });
        gameOverPanel.DOFade(0, panelFadeDuration).OnComplete(() => {
            gameOverPanel.gameObject.SetActive(false);
            commonPanel.gameObject.SetActive(false);
            isPlaying = true;
        });

        // Stops the pulse and restores the color cached in InitUI.
        rateUsTween.Kill(true);
        rateUsImage.color = rateUsColor;
    }

    /// <summary>
    /// Unlike retry, this path also leaves the main menu state, and both flags change only after
    /// the menu fade completes.
    /// </summary>
    public void OnPlayButton()
    {
        mainMenuPanel.interactable = false;
        mainMenuPanel.blocksRaycasts = false;

        commonPanel.interactable = false;
        commonPanel.blocksRaycasts = false;

        NotificationManager.FireEvent("OnPlay");

        commonPanel.DOFade(0, panelFadeDuration);
        mainMenuPanel.DOFade(0, panelFadeDuration).OnComplete(() => {
            mainMenuPanel.gameObject.SetActive(false);
            commonPanel.gameObject.SetActive(false);
            isInMainMenu = false;
            isPlaying = true;
        });

        rateUsTween.Kill(true);
        rateUsImage.color = rateUsColor;
    }

    public void OnPauseButton()
    {
        // Raycasts are blocked at once so taps stop reaching the game, but the pause buttons
        // become usable only after the fade-in completes.
        NotificationManager.FireEvent("OnPause");

        isPaused = true;
        pausePanel.gameObject.SetActive(true);
        pausePanel.blocksRaycasts = true;
        pausePanel.interactable = false;
        pausePanel.DOFade(1, panelFadeDuration).OnComplete(() =>
        {
            pausePanel.interactable = true;
        });
    }

    /// <summary>
    /// isPaused clears only after the fade-out, so Escape during the fade still sees a paused game
    /// and calls this again.
    /// </summary>
    public void OnContinueButton()
    {
        NotificationManager.FireEvent("OnContinue");

        pausePanel.interactable = false;
        pausePanel.blocksRaycasts = false;

        pausePanel.DOFade(0, panelFadeDuration).OnComplete(() => {
            pausePanel.gameObject.SetActive(false);
            isPaused = false;
        });
    }

    /// <summary>
    /// Brings back the menu panels from the pause screen. OnResetPool fires only after the main
    /// menu has fully faded in.
    /// </summary>
    public void OnHomeButton()
    {
        commonPanel.gameObject.SetActive(true);
        commonPanel.DOFade(1f, panelFadeDuration).OnComplete(() =>
        {
            commonPanel.interactable = true;
            commonPanel.blocksRaycasts = true;
        });
        mainMenuPanel.gameObject.SetActive(true);

        mainMenuPanel.DOFade(1f, panelFadeDuration).OnComplete(() => {
            mainMenuPanel.interactable = true;
            mainMenuPanel.blocksRaycasts = true;
            isInMainMenu = true;

            NotificationManager.FireEvent("OnResetPool");
        });

        pausePanel.interactable = false;
        pausePanel.blocksRaycasts = false;
        pausePanel.DOFade(0, panelFadeDuration).OnComplete(() => {
            pausePanel.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// OnEnableTutorial is fired before starting, and the retry path is used once any game has
    /// ended so the game over panel is also cleared.
    /// </summary>
    public void OnTutorialButton()
    {
        NotificationManager.FireEvent("OnEnableTutorial");

        if (everLost)
            OnRetryButton();
        else
            OnPlayButton();
    }

    public void OnRateUsButton()
    {
        rateUsDialogController.Show();
    }

    public void OnExitGameDialogYes()
    {
        Application.Quit();
    }

    public void OnRateUsDialogYes()
    {
        Application.OpenURL("https://play.google.com/store/apps/details?id=com.jalrotra.pop2k");
    }

    void OnSkinUnlocked()
    {
        SetNewSkinDotActive(true);
    }

    /// <summary>
    /// Score text and pause button both take the skin's score color.
    /// </summary>
    void OnSkinSelected(SkinData skin)
    {
        scoreText.color = skin.scoreColor;
        pauseButton.color = skin.scoreColor;
    }

    /// <summary>
    /// Pairs with OnPointerUp: press shrinks or grows to buttonPressedScale and plays a click,
    /// release returns to scale 1.
    /// </summary>
    public void OnButtonDown(RectTransform target)
    {
        target.DOScale(buttonPressedScale, buttonPressAnimationDuration);
        audioManager.PlayClickSound(1f);
    }

    public void OnPointerUp(RectTransform target)
    {
        target.DOScale(1, buttonPressAnimationDuration);
    }

    /// <summary>
    /// With toggle false the current state is only re-announced and drawn, so subscribers are in
    /// step at start. Turning vibration on gives one vibration as feedback.
    /// </summary>
    public void ToggleVibration(bool toggle = true)
    {
        if (toggle)
        {
            isVibrationOn = !isVibrationOn;
            NotificationManager.FireEvent("OnVibrationToggle", isVibrationOn);

            PlayerPrefs.SetInt("VibrationOn", isVibrationOn ? 1 : 0);

            if (isVibrationOn)
            {
                audioManager.Vibrate(false);
            }
        } else {
            NotificationManager.FireEvent("OnVibrationToggle", isVibrationOn);
        }

        vibrationToggleGraphic.sprite = isVibrationOn ? vibrationOnSprite : vibrationOffSprite;
    }

    /// <summary>
    /// Audio is muted through the global listener volume rather than an event, so every sound
    /// source is affected.
    /// </summary>
    public void ToggleAudio(bool toggle = true)
    {
        if (toggle)
        {
            isAudioOn = !isAudioOn;
            PlayerPrefs.SetInt("AudioOn", isAudioOn ? 1 : 0);
        }
        audioToggleGraphic.sprite = isAudioOn ? audioOnSprite : audioOffSprite;
        AudioListener.volume = isAudioOn ? 1f : 0f;
    }

    public void OnStartNativeLoading()
    {
        Handheld.StartActivityIndicator();
    }

    /// <summary>
    /// Opening the skin panel clears the new-skin dot. Raycasts are blocked immediately, but the
    /// panel becomes interactable and isSkinPanelOpen becomes true only after SetPanelActive runs
    /// at the end of the fade. The common panel is faded, not deactivated.
    /// </summary>
    public void OnSkinButton()
    {
        SetNewSkinDotActive(false);

        commonPanel.DOFade(0, panelFadeDuration);
        skinsPanel.gameObject.SetActive(true);
        skinsPanel.blocksRaycasts = true;
        skinsPanel.alpha = 0;
        skinsPanel.DOFade(1, panelFadeDuration).OnComplete(() => {
            SetPanelActive(skinsPanel, true);
            isSkinPanelOpen = true;
        });
    }

    /// <summary>
    /// The flag clears at once, so a second Escape during the fade-out goes to the next check in
    /// Update.
    /// </summary>
    public void OnSkinPanelCloseButton()
    {
        isSkinPanelOpen = false;
        skinsPanel.interactable = false;

        commonPanel.DOFade(1, panelFadeDuration);
        skinsPanel.DOFade(0, panelFadeDuration).OnComplete(()=> SetPanelActive(skinsPanel, false));
    }

    /// <summary>
    /// Spreads the bundle's buttons on an arc centred on straight up. With 3 buttons and
    /// marginAngle 30, the start angle is (2 * 30 / 2) + 90 = 120 degrees, and the buttons go to
    /// 120, 90 and 60 degrees at openingRadius, each 0.1 seconds after the previous. The fader
    /// button stays disabled until the fade-in ends, so the bundle cannot close mid-animation.
    /// </summary>
    public void OnSettingsButton(Transform bundleTransform)
    {
        backgroundFader.GetComponent<Button>().interactable = false;

        Transform[] bundle = new Transform[bundleTransform.childCount];
        float angle = (((bundle.Length - 1) * marginAngle / 2f) * Mathf.Deg2Rad) + 90 * Mathf.Deg2Rad;
        for (int i = 0; i < bundle.Length; i++)
        {
            bundle[i] = bundleTransform.GetChild(0);   // since the child list changes, child at index 0 will always be unused
            bundle[i].SetParent(foregroundBundleWrapper);

            var button = bundle[i].GetComponent<RectTransform>();
            var canvasGroup = bundle[i].GetComponent<CanvasGroup>();

            canvasGroup.alpha = 0;

            float targetAngle = angle - (i * marginAngle * Mathf.Deg2Rad);
            Vector2 buttonTargetPosition = button.anchoredPosition + new Vector2(Mathf.Cos(targetAngle) * openingRadius, Mathf.Sin(targetAngle) * openingRadius);

            button.DOAnchorPos(buttonTargetPosition, .3f).SetEase(Ease.OutElastic).SetDelay(i * .1f);
            canvasGroup.DOFade(1, .3f).SetEase(Ease.OutElastic).SetDelay(i * .1f);
        }
        // Read before any tween moves it, so the collapse button sits where the first button
        // started, which is the bundle's position.
        foregroundCollapseBtn.anchoredPosition = bundle[0] ? bundle[0].GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
        foregroundCollapseBtn.GetComponent<CanvasGroup>().DOFade(1, .25f);

        backgroundFader.gameObject.SetActive(true);
        backgroundFader.DOFade(.8f, .25f).OnComplete(() => {
            isSettingsOpen = true;
            backgroundFader.GetComponent<Button>().interactable = true;
        });
    }

    /// <summary>
    /// Stacks the buttons in a column above the bundle. With 3 buttons and linearMargin 100, the
    /// offsets are 3.5, 2.5 and 1.5 times the margin: 350, 250 and 150, so the first child goes
    /// highest.
    /// </summary>
    public void OnSocialButton(Transform bundleTransform)
    {
        backgroundFader.GetComponent<Button>().interactable = false;

        Transform[] bundle = new Transform[bundleTransform.childCount];
        for (int i = 0; i < bundle.Length; i++)
        {
            bundle[i] = bundleTransform.GetChild(0);   // since the child list changes, child at index 0 will always be unused
            bundle[i].SetParent(foregroundBundleWrapper);

            var button = bundle[i].GetComponent<RectTransform>();
            var canvasGroup = bundle[i].GetComponent<CanvasGroup>();

            canvasGroup.alpha = 0;

            Vector2 buttonTargetPosition = button.anchoredPosition + new Vector2(0, (bundle.Length - i + .5f) * linearMargin);

            button.DOAnchorPos(buttonTargetPosition, .3f).SetEase(Ease.InOutQuint).SetDelay(i * .1f);
            canvasGroup.DOFade(1, .3f).SetEase(Ease.InOutQuint).SetDelay(i * .1f);
        }
        foregroundCollapseBtn.anchoredPosition = bundle[0] ? bundle[0].GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
        foregroundCollapseBtn.GetComponent<CanvasGroup>().DOFade(1, .25f);

        backgroundFader.gameObject.SetActive(true);
        backgroundFader.DOFade(.8f, .25f).OnComplete(() => {
            isSocialsOpen = true;
            backgroundFader.GetComponent<Button>().interactable = true;
        });
    }

    /// <summary>
    /// Returns every foreground button to the bundle it came from and tweens it to that bundle's
    /// origin while fading out. Settings buttons collapse in opening order; social buttons use
    /// reversed delays, so the lowest goes first. With neither flag set it does nothing.
    /// </summary>
    public void OnCloseForeground()
    {
        if (isSettingsOpen)
        {
            backgroundFader.GetComponent<Button>().interactable = false;

            int len = foregroundBundleWrapper.childCount;
            for (int i = 0; i < len; i++)
            {
                // Reparenting removes the child from the wrapper, so index 0 is always the next
                // unprocessed one.
                Transform instance = foregroundBundleWrapper.GetChild(0);
                instance.SetParent(settingsBundleTransform);

                CanvasGroup panel = instance.GetComponent<CanvasGroup>();
                RectTransform button = instance.GetComponent<RectTransform>();

                 button.DOAnchorPos(Vector2.zero, .3f).SetEase(Ease.OutQuint).SetDelay(i * .1f);
                panel.DOFade(0, .3f).SetDelay(i * .1f);
            }
            foregroundCollapseBtn.GetComponent<CanvasGroup>().DOFade(0, .25f);
            backgroundFader.DOFade(0, .25f).OnComplete(() => {
                backgroundFader.gameObject.SetActive(false);
                isSettingsOpen = false;
            });
        }
        else if (isSocialsOpen)
        {
            backgroundFader.GetComponent<Button>().interactable = false;

            int len = foregroundBundleWrapper.childCount;
            for (int i = 0; i < len; i++)
            {
                Transform instance = foregroundBundleWrapper.GetChild(0);
                instance.SetParent(socialBundleTransform);

                CanvasGroup panel = instance.GetComponent<CanvasGroup>();
                RectTransform button = instance.GetComponent<RectTransform>();

                button.DOAnchorPos(Vector2.zero, .3f).SetEase(Ease.OutQuint).SetDelay((len - i - 1) * .1f);
                panel.DOFade(0, .3f).SetDelay((len - i - 1) * .1f);
            }
            foregroundCollapseBtn.GetComponent<CanvasGroup>().DOFade(0, .25f);
            backgroundFader.DOFade(0, .25f).OnComplete(() => {
                backgroundFader.gameObject.SetActive(false);
                isSocialsOpen = false;
            });
        }
    }

    /// <summary>
    /// Twitter, Facebook and Instagram each run a coroutine that tries the app first.
    /// </summary>
    public void OnTwitterButton()
    {
        StartCoroutine(OpenTwitterPage());
    }

    public void OnFacebookButton()
    {
        StartCoroutine(OpenFacebookPage());
    }

    public void OnInstagramButton()
    {
        StartCoroutine(OpenInstagramPage());
    }

    public void OnPrivacyPolicyButton()
    {
        Application.OpenURL(PRIVACY_POLICY_URL);
    }

    /// <summary>
    /// Uses the score from the last OnScoreChange.
    /// </summary>
    public void OnShareScoreButton()
    {
        Application.OpenURL(string.Format(TWITTER_SHARE_TEXT, score));
    }
    #endregion

    /// <summary>
    /// Tries the app link, waits one second, and checks leftApp: if the app was paused meanwhile
    /// the link is taken to have opened; otherwise the web page opens.
    /// </summary>
    IEnumerator OpenFacebookPage()
    {
        leftApp = false;
        Application.OpenURL("fb://page/100000000000000");
        yield return new WaitForSeconds(1f);
        if (leftApp) {
            leftApp = false;
        } else {
            Application.OpenURL("https://facebook.com/jalrotra/");
        }
    }

    IEnumerator OpenInstagramPage()
    {
        leftApp = false;
        Application.OpenURL("instagram://user?username=jalrotragames");
        yield return new WaitForSeconds(1f);
        if (leftApp) {
            leftApp = false;
        } else {
            Application.OpenURL("https://instagram.com/jalrotragames/");
        }
    }

    IEnumerator OpenTwitterPage()
    {
        leftApp = false;
        Application.OpenURL("twitter://user?user_id=1000000000");
        yield return new WaitForSeconds(1f);
        if (leftApp) {
            leftApp = false;
        } else {
            Application.OpenURL("https://twitter.com/jalrotra");
        }
    }

    /// <summary>
    /// Any pause notification counts as leaving the app, which the open-page coroutines rely on.
    /// </summary>
    void OnApplicationPause()
    {
        leftApp = true;
    }
}
