/*
 * Keeps lifetime play statistics in PlayerPrefs under keys named after UnlockConditions members,
 * the same keys SkinData reads when checking skin unlock conditions. On Start it updates the daily
 * streak and day count and re-evaluates skin locks. After that, game-over, new-high-score and
 * skin-unlock notifications bump counters, re-check locks and may show a rate-us dialog together
 * with a native review request.
 */
using System;
using FantomLib;
using UnityEngine;

public class ProgressManager : MonoBehaviour 
{
	[SerializeField]
	private SkinManager skinManager;

	[SerializeField]
	private YesNoDialogController rateUsDialog;

	/// <summary>
	/// Enum.GetName returns the member name, so each key is a plain string such as "TimesPlayed".
	/// </summary>
	private string highScorePlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.HighScore);
	private string timesPlayedPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.TimesPlayed);
	private string numberOfSkinsUnlockedPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.SkinsUnlocked);
	private string numberOfCirclesShotPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.NumberOfCirclesShot);
	private string numberOfMergesPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.NumberOfMerges);
	private string numberOfDaysPlayedInARowPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.NumberOfDaysPlayedInARow);
	private string nThDayPlayedPlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.N_thDayPlayed);
	private string scorePlayerPref = Enum.GetName(typeof(UnlockConditions), UnlockConditions.Score);

	private void Start()
	{
		NotificationManager.Subscribe(this, "OnGameOver");
		NotificationManager.Subscribe(this, "OnNewHighScore");
		NotificationManager.Subscribe(this, "OnSkinUnlocked");

		// Day counters are updated before UpdateSkinLocks so day-based conditions see today's
		// values.
		HandleDateTimeProgress();
		skinManager.UpdateSkinLocks();
	}

	/// <summary>
	/// Worked cases from the stored stamp: 30 hours ago adds one to the streak and the day count
	/// and restamps. 50 hours ago resets the streak to 1, still adds a day and restamps. 10 hours
	/// ago changes nothing and keeps the old stamp, so the gap keeps growing from it. Missing
	/// counters default to 1, so the first increment stores 2.
	/// </summary>
	private void HandleDateTimeProgress()
	{
		string lastPlayedTimeString = PlayerPrefs.GetString("LastDayPlayed", string.Empty);
		DateTime lastPlayedTime;
		DateTime currentTime = DateTime.Now;
		// An absent or unparsable stamp just records now; the stamp round-trips through
		// DateTime.ToString and TryParse in the current culture.
		if (DateTime.TryParse(lastPlayedTimeString, out lastPlayedTime))
		{
			TimeSpan timeDifference = currentTime - lastPlayedTime;
			if (timeDifference.TotalHours >= 24 && timeDifference.TotalHours < 48)
			{
				PlayerPrefs.SetInt(numberOfDaysPlayedInARowPlayerPref, 
					PlayerPrefs.GetInt(numberOfDaysPlayedInARowPlayerPref, 1) + 1);
			}
			else if (timeDifference.TotalHours >= 48)
			{
				PlayerPrefs.SetInt(numberOfDaysPlayedInARowPlayerPref, 1);
			}

			if (timeDifference.TotalHours >= 24)
			{
				PlayerPrefs.SetInt(nThDayPlayedPlayerPref, 
					PlayerPrefs.GetInt(nThDayPlayedPlayerPref, 1) + 1);
				PlayerPrefs.SetString("LastDayPlayed", currentTime.ToString());
			}
		}
		else
		{
			PlayerPrefs.SetString("LastDayPlayed", currentTime.ToString());
		}
	}

	public void AddShotCircles(int circleCount)
	{
		PlayerPrefs.SetInt(numberOfCirclesShotPlayerPref, PlayerPrefs.GetInt(numberOfCirclesShotPlayerPref, 0) + circleCount);
	}

	public void AddMerges(int mergeCount)
	{
		PlayerPrefs.SetInt(numberOfMergesPlayerPref, PlayerPrefs.GetInt(numberOfMergesPlayerPref, 0) + mergeCount);
	}

	private void OnSkinUnlocked(int skinId)
	{
		// Defaults to 0 when unset.
		int unlockedSkinCount = PlayerPrefs.GetInt(numberOfSkinsUnlockedPlayerPref);
		PlayerPrefs.SetInt(numberOfSkinsUnlockedPlayerPref, unlockedSkinCount + 1);

		print("skinUnlocked: " + skinId);

		// The test is for exactly 3, so the prompt appears at the third unlock and not after later
		// ones.
		if (PlayerPrefs.GetInt(numberOfSkinsUnlockedPlayerPref) == 3)
		{
			NativeReviewRequest.RequestReview();
			rateUsDialog.Show();
		}
	}

	private void OnGameOver()
	{
		int timesPlayed = PlayerPrefs.GetInt(timesPlayedPlayerPref, 0);
		PlayerPrefs.SetInt(timesPlayedPlayerPref, ++timesPlayed);

		skinManager.UpdateSkinLocks();
	}

	private void CheckForRateUs()
	{
		int highScore = PlayerPrefs.GetInt("HighScore", 0);
		int rateUsShownCount = PlayerPrefs.GetInt("RateUsShown", 0);

		// Needs a stored high score of at least 70000; setting RateUsShown to 1 keeps this path
		// from prompting a second time.
		if (highScore >= 70000 && rateUsShownCount < 1)
		{
			PlayerPrefs.SetInt("RateUsShown", 1);
			NativeReviewRequest.RequestReview();
			rateUsDialog.Show();
		}
	}

	private void OnNewHighScore()
	{
		// Locks are rechecked first so score-based unlocks happen before the prompt.
		skinManager.UpdateSkinLocks();
		CheckForRateUs();
	}
}
