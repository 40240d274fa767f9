// What a skin's unlocking is measured by; each name is also the PlayerPrefs key that holds the player's progress.
public enum UnlockConditions
{
	HighScore,
	TimesPlayed,
	SkinsUnlocked,
	NumberOfCirclesShot,
	NumberOfMerges,
	NumberOfDaysPlayedInARow,
	N_thDayPlayed,
	Score
}
