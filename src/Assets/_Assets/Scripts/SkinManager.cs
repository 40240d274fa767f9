/*
 * Owns the skin list and its grid of SkinView cells, matched by index, and stores per-skin state
 * in PlayerPrefs. Skin_{id} marks a skin as unlocked, Skin_{id}_new marks the new badge, and
 * VideoAdsWatchedFor_Skin_{id} counts watched rewarded ads. SkinData.CheckUnlocked decides unlocks
 * from the condition counters that ProgressManager writes, persists the result and fires
 * OnSkinUnlocked. SkinManager answers that event by badging the cell and opening the popup in
 * unlocked mode. Selecting a locked skin opens the condition popup instead, and on low shader
 * levels every cell switches from shader materials to sprites and PopUpManager is told to do the
 * same.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;

public class SkinManager : MonoBehaviour
{
    /// <summary>
    /// When true, CheckUnlocked and GetUnlockedProgress treat every skin as unlocked.
    /// </summary>
    public static readonly bool IS_DEV_MODE = false;
    public static readonly string SKIN_NAME_FORMAT = "Skin_{0}";
    public static readonly string VIDEO_ADS_WATCHED_FOR_SKIN_FORMAT = "VideoAdsWatchedFor_Skin_{0}";

	[SerializeField]
    private ProgressManager progressManager;
    [SerializeField]
    private Transform selectedCheckmarkTransform;
    [SerializeField]
    private PopUpManager popupManager;

    [SerializeField]
    public SkinData[] skins;    
    [SerializeField]
    private GameObject skinScrollerGameObject;

    private SkinView[] skinCells;
    private SkinView selectedSkinView;

    private void Awake()
    {
        //To make sure that the first cell will be always unlocked, we replaced the prefs just to be sure
        PlayerPrefs.SetInt(string.Format(SKIN_NAME_FORMAT, 0), 1);

        Init();

        NotificationManager.Subscribe(this, "OnSkinUnlocked");
    }

    private void Start()
    {
        SelectSkin(PlayerPrefs.GetInt("SelectedSkin", 0));
        HandlerForUnsupportedDevices();
    }

    private void Init()
    {
        // Includes inactive children. Cells are matched to skins by index, so there must be at
        // least as many cells as skins.
        skinCells = gameObject.GetComponentsInChildren<SkinView>(true);
        UpdateSkinLocks();

        for (int i = 0; i < skins.Length; i++)
        {
            skinCells[i].InitCell(this, skins[i], i);
        }
    }

    public void SelectSkin(int skinId)
    {
        //if skin is locked, return
        if (!skins[skinId].CheckUnlocked(skinId))
        {
            // The selection and the saved SelectedSkin stay unchanged; only the condition popup
            // opens.
            popupManager.ShowPopUp(skins[skinId], skinId);
            return;
        }

        //return if skin is already selected
        if (selectedCheckmarkTransform.parent != skinCells[skinId].transform)
        {
            if (selectedSkinView)
            {
                // Fades out the previous cell's highlight; selectedSkinView changes only when the
                // new cell's fade-in finishes.
                selectedSkinView.shadow.DOFade(0, 0.2f).OnComplete(() =>
                {
                    selectedSkinView.shadow.gameObject.SetActive(false);
                });
            }

            selectedCheckmarkTransform.SetParent(skinCells[skinId].transform, false);
            skinCells[skinId].shadow.gameObject.SetActive(true);
            // As the first sibling, the checkmark is drawn beneath the cell's other children.
            selectedCheckmarkTransform.SetSiblingIndex(0);

            selectedCheckmarkTransform.localPosition = Vector3.zero;
            skinCells[skinId].shadow.DOFade(1, 0.2f).OnComplete(() =>
            {
                selectedSkinView = skinCells[skinId];
            });

            var rectTransform = selectedCheckmarkTransform.GetComponent<RectTransform>();
            // Completing any running tween first means sizeDelta is read at its full size, not a
            // mid-animation value, before it is reset to zero and grown back over 0.25 seconds.
            selectedCheckmarkTransform.DOKill(true);
            var finalValue = rectTransform.sizeDelta;
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.DOSizeDelta(finalValue, 0.25f).SetEase(Ease.OutQuart);
        }

        // Selecting clears the new badge and its stored flag. The selection is persisted and
        // broadcast even when the skin was already selected.
        SetNewState(skinId, false);
        PlayerPrefs.SetInt("SelectedSkin", skinId);

        NotificationManager.FireEvent("OnSkinSelected", skins[skinId]);
    }

    public void UpdateSkinLocks()
    {
        for (int i = 0; i < skins.Length; i++)
        {
            // Read before CheckUnlocked below, because that call may set this key for a skin that
            // just met its condition. A skin that is unlocked while its key was 0 makes
            // UI_Manager.OnSkinButton run.
            bool isSkinFirstTimeUnlocked = PlayerPrefs.GetInt(string.Format(SKIN_NAME_FORMAT, i)) > 0;
            
            if (skins[i].CheckUnlocked(i) && !isSkinFirstTimeUnlocked)
            {
                GetComponent<UI_Manager>().OnSkinButton();
            }

            // CheckUnlocked runs again here; if the first call stored the key, this call returns
            // at the stored-key check.
            skinCells[i].SetLocked(!skins[i].CheckUnlocked(i));
        }
    }

    private void OnSkinUnlocked(int skinId)
    {
        // Reached through the OnSkinUnlocked event that SkinData.CheckUnlocked fires after storing
        // the unlock.
        SetNewState(skinId, true);
        skinCells[skinId].SetLocked(false);

        popupManager.ShowPopUp(skins[skinId], skinId, true);
    }

    private void SetNewState(int skinId, bool state)
    {
        skinCells[skinId].SetNew(state);
        PlayerPrefs.SetInt(string.Format("Skin_{0}_new", skinId), state ? 1 : 0);
    }

    /// <summary>
    /// Example with numberOfVideoAdsToUnlock 3: the count goes from 2 to 3, AllVideoAdsWatched is
    /// true, and CheckUnlocked stores the unlock and fires OnSkinUnlocked. The label update then
    /// skips because 0 videos remain.
    /// </summary>
    public void RecordVideoAdWatched(int skinId)
    {
        string adsWatchedPref = string.Format(VIDEO_ADS_WATCHED_FOR_SKIN_FORMAT, skinId);

        int currentNumberOfAdsWatched = PlayerPrefs.GetInt(adsWatchedPref, 0);
        PlayerPrefs.SetInt(adsWatchedPref, ++currentNumberOfAdsWatched);

        print(skinId);

        if (skins[skinId].AllVideoAdsWatched(skinId))
        {
            skins[skinId].CheckUnlocked(skinId);
        }

        popupManager.UpdateRewardedVideoButton(skinId);
    }

    public int GetRemainingNumberOfAdVideosToUnlock(int skinId)
    {
        string adsWatchedPref = string.Format(VIDEO_ADS_WATCHED_FOR_SKIN_FORMAT, skinId);
        // For example, 3 required with 1 watched gives 2; with the default of -1 required and none
        // watched, this returns -1.
        return skins[skinId].numberOfVideoAdsToUnlock - PlayerPrefs.GetInt(adsWatchedPref, 0);
    }

    private void HandlerForUnsupportedDevices()
    {
        // A shader level of 30 or below switches every Image under the scroller and every cell to
        // sprites, then notifies PopUpManager.
        if (SystemInfo.graphicsShaderLevel > 30)
            return;

        var skinImages = skinScrollerGameObject.GetComponentsInChildren<Image>(true);

        for (int i = 0; i < skinImages.Length; i++)
        {
            skinImages[i].material = null;
        }

        for (int i = 0; i < skinCells.Length; i++)
		{
            skinCells[i].SwitchToUnsupportedDeviceMode();
		}

        NotificationManager.FireEvent("OnUnsupportedDevice", null);
    }
}

[Serializable]
public class SkinData
{
    [SerializeField]
    public Material skinViewMaterial;
    [SerializeField]
    public Color[] circleColors;
    [SerializeField]
    public Sprite circleColorMapSprite;
    [SerializeField]
    public Color backgroundColor;
    [SerializeField]
    public Color stageColor;
    [SerializeField]
    public Color accentColor;
    [SerializeField]
    public Color scoreColor;
    [SerializeField]
    public Color gateColor1;
    [SerializeField]
    public Color gateColor2;
    [SerializeField]
    public Color circleShadowColor;
    [Multiline]
    public string conditionText;

    [SerializeField]
    private UnlockConditions unlockCondition;
    [SerializeField]
    private ConditionType conditionType;
    [SerializeField]
    private int conditionValue;
    /// <summary>
    /// -1 disables the ad path in AllVideoAdsWatched, while 0 makes CheckUnlocked report the skin
    /// unlocked at once.
    /// </summary>
    [SerializeField]
    public int numberOfVideoAdsToUnlock = -1;

    public bool IsConditionTypeGreater
    {
        get
        {
            return conditionType == ConditionType.Greater;
        }
    }

    /// <summary>
    /// Checks run in order. Dev mode, a conditionValue of -1 or zero required videos return true
    /// without storing anything, and a stored Skin_{id} key also returns true. Otherwise enough
    /// watched ads or a met condition unlock the skin. A new unlock is stored before the event
    /// fires, so later calls return at the stored-key check and the event fires only once per skin.
    /// </summary>
    public bool CheckUnlocked(int skinId)
    {
        if (SkinManager.IS_DEV_MODE)
        {
            return true;
        }

        if (conditionValue == -1)
        {
            return true;
        }

        if (numberOfVideoAdsToUnlock == 0)
        {
            return true;
        }

        string skinNameFormatted = string.Format(SkinManager.SKIN_NAME_FORMAT, skinId);
        if (PlayerPrefs.GetInt(skinNameFormatted, 0) > 0)
        {
            return true;
        }

        bool result = false;

        // Missing counters read as -1, so a Greater condition of 0 stays unmet until the counter
        // is first written.
        float progressValue = PlayerPrefs.GetInt(Enum.GetName(typeof(UnlockConditions), unlockCondition), -1);

        if (AllVideoAdsWatched(skinId))
        {
            result = true;
        }
        else
        {
            switch (conditionType)
            {
                case ConditionType.Greater:
                    if (progressValue >= conditionValue)
                        result = true;
                    break;

                case ConditionType.Equals:
                    if (progressValue == conditionValue)
                        result = true;
                    break;
            }
        }

        if (result)
        {
            PlayerPrefs.SetInt(skinNameFormatted, 1);
            NotificationManager.FireEvent("OnSkinUnlocked", skinId);
        }

        return result;
    }

    /// <summary>
    /// For Greater, the counter is divided by the target: 30 of 100 gives 0.3, 150 gives 1 after
    /// clamping, and a missing counter (-1) gives 0. Equals is all or nothing.
    /// </summary>
    public float GetUnlockedProgress()
    {
        if (SkinManager.IS_DEV_MODE)
        {
            return 1;
        }

        if (conditionValue == -1)
        {
            return 1;
        }

        float progressValue = PlayerPrefs.GetInt(Enum.GetName(typeof(UnlockConditions), unlockCondition), -1);

        switch (conditionType)
        {
            case ConditionType.Greater:
                return Mathf.Clamp01(progressValue / conditionValue);
            case ConditionType.Equals:
                return progressValue == conditionValue ? 1 : 0;
            default:
                return 0;
        }
    }

    private int GetCurrentProgress()
    {
        // Unlike the unlock checks, a missing counter reads as 0 here, so GetProgressString shows
        // text such as 0/100.
        return PlayerPrefs.GetInt(Enum.GetName(typeof(UnlockConditions), unlockCondition), 0);
    }

    public bool AllVideoAdsWatched(int skinId)
    {
        if (numberOfVideoAdsToUnlock < 0) return false;

        int adsWatched = PlayerPrefs.GetInt(string.Format(SkinManager.VIDEO_ADS_WATCHED_FOR_SKIN_FORMAT, skinId), 0);

        if (adsWatched >= numberOfVideoAdsToUnlock)
        {
            return true;
        }

        return false;
    }

    public string GetProgressString()
    {
        return string.Format("{0}/{1}", GetCurrentProgress(), conditionValue);
    }

    public enum ConditionType
    {
        Greater,
        Equals
    }
}


public class SkinView : MonoBehaviour
{
    [SerializeField]
    private Button selectButton;
    [SerializeField]
    private Image skinColorImage;
    [SerializeField]
    public Image shadow;
    [SerializeField]
    private Image newSign;
    [SerializeField]
    private Image lockImage;

    /// <summary>
    /// Stays -1 until InitCell assigns the cell's index.
    /// </summary>
    public int skinId = -1;

    private SkinData skinData;
    private Tweener newStateTween;

    /// <summary>
    /// The click listener captures skinId, so each cell selects its own skin through
    /// SkinManager.SelectSkin.
    /// </summary>
    public void InitCell(SkinManager skinManager, SkinData skin, int skinId)
    {
        selectButton.onClick.AddListener(() =>
        {
            skinManager.SelectSkin(skinId);
        });

        skinColorImage.material = skin.skinViewMaterial;

        // Packs each circle colour as RGB with alpha forced to 1, then passes the array and its
        // length to the shader's _Colors and _ColorCount properties.
        Vector4[] colorsArray = new Vector4[skin.circleColors.Length];
        for (int i = 0; i < colorsArray.Length; i++)
        {
            colorsArray[i].x = skin.circleColors[i].r;
            colorsArray[i].y = skin.circleColors[i].g;
            colorsArray[i].z = skin.circleColors[i].b;
            colorsArray[i].w = 1;
        }

        skinColorImage.material.SetVectorArray("_Colors", colorsArray);
        skinColorImage.material.SetInt("_ColorCount", colorsArray.Length);
        // Restores the new badge from Skin_{id}_new, which SkinManager.SetNewState saves.
        SetNew(PlayerPrefs.GetInt(string.Format("Skin_{0}_new", skinId), 0) > 0);

        skinData = skin;
        this.skinId = skinId;
    }

    public void SetNew(bool state)
    {
        newSign.gameObject.SetActive(state);

        if (state)
        {
            // Loops forever between full and half opacity. SetNew(false) stops it through DOKill
            // on the image and resets the colour to opaque white.
            newStateTween = skinColorImage.DOFade(0.5f, 0.5f).SetEase(Ease.InOutFlash).SetLoops(-1, LoopType.Yoyo);
        }
        else
        {
            skinColorImage.DOKill();
            skinColorImage.color = Color.white;
        }
    }

    public void SetLocked(bool state)
    {
        lockImage.gameObject.SetActive(state);
    }

    public void SwitchToUnsupportedDeviceMode()
	{
        // Needs skinData set by InitCell; the Mask added to the parent clips the plain sprite to
        // the parent's graphic.
        skinColorImage.sprite = skinData.circleColorMapSprite;
        skinColorImage.material = null;

        skinColorImage.transform.parent.gameObject.AddComponent<Mask>();
    }
}
