/*
 * Shows a rewarded video for a skin: with no ad ready it opens the no-ads popup instead, and only
 * a video that plays to the end records the watch for that skin; a skipped or failed one changes
 * nothing.
 */
using UnityEngine;
using UnityEngine.Advertisements;

public class _AdManager : MonoBehaviour
{
    [SerializeField]
    private SkinManager skinManager;
    [SerializeField]
    private PopUpManager popUpManager;
    [SerializeField]
    private string rewardedVideoPlacementId = "rewardedVideo";

    public void ShowRewardedVideoAd(int skinId)
    {
        if (!Advertisement.IsReady(rewardedVideoPlacementId))
        {
            popUpManager.ShowNoAdsPopUp();
            return;
        }

        Advertisement.Show(rewardedVideoPlacementId, new ShowOptions
        {
            resultCallback = result =>
            {
                if (result == ShowResult.Finished)
                {
                    skinManager.RecordVideoAdWatched(skinId);
                }
            }
        });
    }
}
