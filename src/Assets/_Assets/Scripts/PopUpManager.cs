/*
 * Drives two kinds of popup UI with DOTween. A mini popup slides in from the left, holds, then
 * slides back out, and requests made while it is busy wait in a queue. A modal skin popup and a
 * no-ads popup fade and scale in. The skin popup shows either a just-unlocked message or the
 * skin's condition, progress bar and remaining ad count, and it wires the watch-video button to
 * the ad manager for that skin id. Awake caches layout and colour values that later calls restore,
 * and an OnUnsupportedDevice notification switches the color preview from material to sprite.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PopUpManager : MonoBehaviour
{ 
    [SerializeField]
    private _AdManager adManager;
    [SerializeField]
    private SkinManager skinManager;

    [Header("Mini Popup")]
    [SerializeField]
    private RectTransform miniPopup;
    [SerializeField]
    private float miniPopupTransitionDuration = 0.25f;
    [SerializeField]
    private float miniPopupDuration = 2f;
    [SerializeField]
    private Ease miniPopupShowEase;
    [SerializeField]
    private Ease miniPopupHideEase;

    [Header("Popup")]
    [SerializeField]
    private CanvasGroup popupPanel;
    [SerializeField]
    private CanvasGroup noAdsPanel;
    [SerializeField]
    private RectTransform noAdsPopUp;
    [SerializeField]
    private RectTransform popup;
    [SerializeField]
    private Image colorSchemeImage;
    [SerializeField]
    private Text popUpChallengeText;
    [SerializeField]
    private GameObject progressIndicator;
    [SerializeField]
    private GameObject conditionsWrapper;
    [SerializeField]
    private float popupSmallHeight;
    [SerializeField]
    private Text unlockedTxt;    
    [SerializeField]
    private Text progressText;
    [SerializeField]
    private Image progressBar;
    [SerializeField]
    private Text numberOfVideosLeftText;
    [SerializeField]
    private Button watchVideoButton;
    [SerializeField]
    private float popupTransitionDuration = 0.5f;
    [SerializeField]
    private float popUpInitialScale;
    [SerializeField]
    private float popUpNormalScale = 1.0f;
    [SerializeField]
    private Ease popupShowEase;
    [SerializeField]
    private Ease popupHideEase;

    /// <summary>
    /// Height of the popup as laid out in the scene, read in Awake; restored for locked skins after
    /// the unlocked layout shrinks the popup to popupSmallHeight.
    /// </summary>
    private float popupNormalHeight;
    /// <summary>
    /// Original colour of the unlocked text, saved in Awake because ShowPopUp tweens that text from
    /// clear back to this colour.
    /// </summary>
    private Color unlockedTextColor;

    /// <summary>
    /// True from the start of a mini popup until its slide-out completes; while true, non-forced
    /// requests go into newSkinQueue.
    /// </summary>
    private bool isMiniPopupShown;
    private Queue<SkinData> newSkinQueue = new Queue<SkinData>();
    private SkinData currentSkin;
    private bool isUnsupportedDevice;

    /// <summary>
    /// Static, so other scripts can read it. It is set true only after the fade-in completes and
    /// false at the start of HidePopUp, so Escape does nothing during the fade-in.
    /// </summary>
    public static bool isPopupShown = false;

    private void Update()
    {
        // Escape closes only the skin popup; the no-ads popup is not checked here.
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            if (isPopupShown)
            {
                HidePopUp();
            }
        }
    }

    /// <summary>
    /// Each showing lasts two transitions plus the hold: with the defaults 0.25 + 2 + 0.25 = 2.5
    /// seconds before the next queued skin starts. force skips the busy check and starts a new
    /// tween chain at once.
    /// </summary>
    public void ShowMiniPopup(SkinData skin, bool force = false)
    {
        if (!force && isMiniPopupShown)
        {
            newSkinQueue.Enqueue(skin);
            return;
        }

        isMiniPopupShown = true;

        miniPopup.DOAnchorPosX(0, miniPopupTransitionDuration).SetEase(miniPopupShowEase).OnComplete(() =>
        {
            // Slides out by its own width to the left after waiting miniPopupDuration, then frees
            // the slot and pulls the next queued skin, so queued popups play one after another.
            miniPopup.DOAnchorPosX(-miniPopup.rect.width, miniPopupTransitionDuration).SetEase(
                miniPopupHideEase).SetDelay(miniPopupDuration).OnComplete(() =>
                {
                    isMiniPopupShown = false;
                    DequeueMiniPopUps();
                });
        });
    }

    private void DequeueMiniPopUps()
    {
        if (newSkinQueue.Count > 0)
        {
            // Called without force, but isMiniPopupShown was just cleared, so this starts
            // immediately.
            ShowMiniPopup(newSkinQueue.Dequeue());
        }
    }

    public void ShowPopUp(SkinData skin, int skinId, bool unlocked = false)
    {
        currentSkin = skin;
        popupPanel.gameObject.SetActive(true);
        // Starts scaled down so the DOScale below grows it to popUpNormalScale over the same
        // duration as the panel fade.
        popup.localScale = Vector3.one * popUpInitialScale;

        // On devices flagged by OnUnsupportedDevice the material was cleared, so the preview uses
        // the skin's flat sprite instead.
        if (isUnsupportedDevice)
        {
            colorSchemeImage.sprite = skin.circleColorMapSprite;
        }
        else
        {
            colorSchemeImage.material = skin.skinViewMaterial;
        }

        popupPanel.DOFade(1, popupTransitionDuration).OnComplete(() =>
        {
            // Input is enabled only once the panel is fully visible, so the panel ignores pointer
            // input during the fade-in.
            popupPanel.blocksRaycasts = true;
            popupPanel.interactable = true;

            isPopupShown = true;

        }).SetEase(popupShowEase);
        popup.DOScale(popUpNormalScale, popupTransitionDuration).SetEase(popupShowEase);

        popUpChallengeText.text = skin.conditionText;

        if (unlocked)
        {
            unlockedTxt.gameObject.SetActive(true);
            conditionsWrapper.SetActive(false);

            // Zero-duration tweens snap the text to double size and transparent. It then shrinks
            // to normal size and fades to its saved colour over 0.5 seconds.
            unlockedTxt.rectTransform.DOScale(2f, 0);
            unlockedTxt.DOColor(Color.clear, 0);

            unlockedTxt.DOColor(unlockedTextColor, 0.5f).SetEase(Ease.InExpo);
            unlockedTxt.rectTransform.DOScale(1f, 0.5f).SetEase(Ease.InExpo);

            popup.sizeDelta = new Vector2(popup.sizeDelta.x, popupSmallHeight);
            // Unlocked skins stop here, so the ad count and the watch-video button keep whatever
            // the previous locked popup set.
            return;
        }
        else
        {
            popup.sizeDelta = new Vector2(popup.sizeDelta.x, popupNormalHeight);

            // Only Greater conditions show partial progress; Equals conditions hide the bar.
            if (skin.IsConditionTypeGreater)
            {
                progressIndicator.SetActive(true);
                progressText.text = skin.GetProgressString();
                progressBar.fillAmount = skin.GetUnlockedProgress();
            }
            else
            {
                progressIndicator.SetActive(false);
            }
        }

        numberOfVideosLeftText.text = skinManager.GetRemainingNumberOfAdVideosToUnlock(skinId).ToString();

        // Clearing first keeps a single listener, so repeated openings do not make one click
        // request ads for several skin ids.
        watchVideoButton.onClick.RemoveAllListeners();
        watchVideoButton.onClick.AddListener(() =>
        {
            adManager.ShowRewardedVideoAd(skinId);
        });
    }

    public void ShowNoAdsPopUp()
    {
        noAdsPopUp.localScale = Vector3.one * popUpInitialScale;
        noAdsPanel.gameObject.SetActive(true);

        noAdsPopUp.DOScale(popUpNormalScale, popupTransitionDuration).SetEase(popupShowEase);
        noAdsPanel.DOFade(1, popupTransitionDuration).OnComplete(() =>
        {
            noAdsPanel.blocksRaycasts = true;
            noAdsPanel.interactable = true;

        }).SetEase(popupShowEase);
    }

    public void HideNoAdsPopUp()
    {
        noAdsPopUp.DOScale(popUpInitialScale, popupTransitionDuration).SetEase(popupHideEase);
        // Input is turned off at once, before the fade, so the closing panel cannot be clicked.
        noAdsPanel.blocksRaycasts = false;
        noAdsPanel.interactable = false;

        noAdsPanel.DOFade(0, popupTransitionDuration).OnComplete(() =>
        {
            noAdsPanel.gameObject.SetActive(false);

        }).SetEase(popupHideEase);
    }

    /// <summary>
    /// When no videos remain (zero or less), the label keeps its previous number.
    /// </summary>
    public void UpdateRewardedVideoButton(int skinId)
    {
        int remainingVideoToWatch = skinManager.GetRemainingNumberOfAdVideosToUnlock(skinId);
        if (remainingVideoToWatch <= 0)
        {
            return;
        }

        numberOfVideosLeftText.text = remainingVideoToWatch.ToString();
    }

    public void HidePopUp(bool animate = true)
    {
        isPopupShown = false;

        // With animate false, zero-length tweens make the popup snap shut, and its completion
        // callback still resets the layout.
        float transitionDuration = animate ? popupTransitionDuration : 0;

        popup.DOScale(popUpInitialScale, transitionDuration).SetEase(popupHideEase);
        popupPanel.blocksRaycasts = false;
        popupPanel.interactable = false;

        popupPanel.DOFade(0, transitionDuration).OnComplete(() =>
        {
            // Restores the locked layout so the next ShowPopUp starts from it; ShowPopUp's
            // unlocked branch hides the conditions again when needed.
            popupPanel.gameObject.SetActive(false);
            unlockedTxt.gameObject.SetActive(false);
			conditionsWrapper.SetActive(true);

		}).SetEase(popupHideEase);
    }

    private void Awake()
    {

		// Registers OnUnsupportedDevice with NotificationManager; SkinManager fires that event
		// from its Start on low shader levels.
		NotificationManager.Subscribe(this, "OnUnsupportedDevice");

		popupPanel.alpha = 0;
        popupPanel.blocksRaycasts = false;
        popupPanel.interactable = false;
        popupPanel.gameObject.SetActive(false);
        popup.localScale = Vector3.one * popUpInitialScale;

        noAdsPanel.alpha = 0;
        noAdsPanel.blocksRaycasts = false;
        noAdsPanel.interactable = false;
        noAdsPanel.gameObject.SetActive(false);

        // Read here, before any ShowPopUp call changes sizeDelta.
        popupNormalHeight = popup.rect.height;

        conditionsWrapper.SetActive(true);
        unlockedTxt.gameObject.SetActive(false);

        unlockedTextColor = unlockedTxt.color;
    }

	private void OnUnsupportedDevice()
	{
		// Clears the material and sets the flag so ShowPopUp assigns the sprite instead; the Mask
		// on the parent clips that sprite to the parent's shape.
		colorSchemeImage.transform.parent.gameObject.AddComponent<Mask>();
        colorSchemeImage.material = null;
        isUnsupportedDevice = true;
    }
}
