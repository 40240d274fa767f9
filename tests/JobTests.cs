/*
 * Drives the game end to end through a test host. Each test starts the scene, optionally seeding
 * PlayerPrefs first, then taps named buttons, fires shots or advances time. It then checks the
 * visible screens, board circles, score, saved preferences and recorded platform calls. Base-class
 * helpers place circles on grid cells, shoot at cells and read the loaded circle, score and
 * preferences, all on the same live scene, so state built by earlier steps carries into later
 * asserts. A second Start call within a test begins again from the new preferences, as the
 * tutorial and fire-guide tests use.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One short test for each job the game offers, through the example's scene and commands.
public class JobTests : GameTest
{
    /// <summary>
    /// Width of the gate's first child bar; tests compare it with 500 or with an earlier reading to
    /// tell whether the gate has started or held still.
    /// </summary>
    float GateFill => ((RectTransform)scene.Gate.transform.GetChild(0)).sizeDelta.x;

    [Fact]
    public void Start_opens_the_menu_with_the_saved_skin_settings_and_progress()
    {
        // Preferences are written in the callback handed to Start so they are in place before the
        // game starts.
        Start(() =>
        {
            PlayerPrefs.SetInt("HighScore", 500);
            PlayerPrefs.SetInt("Skin_2", 1);
            PlayerPrefs.SetInt("SelectedSkin", 2);
            PlayerPrefs.SetInt("AudioOn", 0);
            PlayerPrefs.SetInt("VibrationOn", 0);
            // A last play 30 hours back is expected to extend the streak, so both day counters
            // read 2 below; the string uses DateTime's default format for the current culture.
            PlayerPrefs.SetString("LastDayPlayed", DateTime.Now.AddHours(-30).ToString());
        });
        // Captured before the quarter-second wait so the later assert can show that the rate
        // button's colour changes once the menu is up.
        Color rateUs = scene.Buttons["RateUs"].GetComponent<Image>().color;
        game.Wait(.25f);

        Assert.True(Recorded("Play Games: signed in"));
        Assert.Equal(new[] { "main menu", "menu buttons" }, Shown());
        Assert.Equal("500", scene.HighScore.text);
        // Skin 2 is owned and selected, so the camera takes its background colour, and audio off
        // leaves the listener volume at 0.
        Assert.Equal(scene.Skins.skins[2].backgroundColor, Camera.main.backgroundColor);
        Assert.Equal(0, AudioListener.volume);
        Assert.Equal("vibrationOff", scene.Buttons["Vibration"].GetComponent<Image>().sprite.name);
        Assert.Equal(2, Pref("NumberOfDaysPlayedInARow"));
        Assert.Equal(2, Pref("N_thDayPlayed"));
        Assert.NotEqual(rateUs, scene.Buttons["RateUs"].GetComponent<Image>().color);
        Assert.Equal(2, scene.Root.GetComponentsInChildren<ColorGradientController>()[0].GetComponent<Image>().material.GetInt("_ColorCount"));
    }

    [Fact]
    public void Play_starts_a_round_and_the_first_launch_the_tutorial()
    {
        // On a first launch TutorialPassed is unset, so Play opens the tutorial board of 27
        // circles with the first guide showing.
        Tap("Play");
        Assert.Equal(27, BoardCircles().Length);
        Assert.True(scene.Guides[0].gameObject.activeInHierarchy);

        // With the tutorial marked passed, a fresh start plays a normal round: 45 circles, a
        // loaded shot, zero score and no guide.
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        Assert.Equal(new[] { "game" }, Shown());
        Assert.Equal(45, BoardCircles().Length);
        Assert.True(Loaded);
        Assert.Equal(0, Score);
        Assert.False(scene.Guides[0].gameObject.activeInHierarchy);
    }

    [Fact]
    public void A_shot_snaps_into_the_grid_counts_loads_the_next_and_starts_the_gate()
    {
        PlayOnEmptyBoard();
        // A lone 1024 sits beside the target cell; the shot at row 4, column 4 must settle at that
        // cell's grid position to three decimals.
        Place(1024, 5, 4);
        Circle shot = Loaded;
        ShootAt(4, 4);

        Vector3 target = scene.Board.GetCirclePosition(4, 4);
        Assert.False(shot.isActive);
        Assert.Equal(target.x, shot.transform.position.x, 3);
        Assert.Equal(target.y, shot.transform.position.y, 3);
        Assert.Equal(1, Pref("NumberOfCirclesShot"));
        // A different circle must be loaded after the shot, and the gate bar reading under 500
        // shows the first shot started the gate.
        Assert.True(Loaded && Loaded != shot);
        Assert.True(GateFill < 500);
    }

    [Fact]
    public void Equal_neighbours_merge_into_the_highest_which_grows_scores_and_shows_its_score()
    {
        PlayOnEmptyBoard();
        int v = LoadedValue;
        Circle top = Place(v, 5, 4);
        Place(v, 5, 3);
        // The shot v joins two placed v circles and all three merge into the one at row 5, which
        // grows to 4v; the score is 3 × 2v, so with v = 2 it is 12 and the popup sprite is Score8.
        ShootAt(4, 4);

        Assert.Equal(top, Assert.Single(BoardCircles()));
        Assert.Equal(4 * v, Circle.scores[(int)top.size]);
        Assert.Equal(3 * 2 * v, Score);
        Assert.Contains(scene.Effects.GetComponentsInChildren<SpriteRenderer>(), r => r.name == $"Score{4 * v}(Clone)");
    }

    [Fact]
    public void A_circle_reaching_2048_pops_its_neighbours_and_scores_2048()
    {
        PlayOnEmptyBoard();
        // Forcing the loaded circle to 1024 makes the shot and the placed 1024 reach 2048; the
        // adjacent 8 is popped, the 16 further along row 5 stays, and the score is exactly 2048.
        Loaded.size = CircleSize._1024;
        Place(1024, 5, 4);
        Circle near = Place(8, 5, 5), far = Place(16, 5, 7);
        ShootAt(4, 4);
        // Half a second lets the pop finish; a destroyed Unity object then compares as false.
        game.Wait(.5f);

        Assert.False(near);
        Assert.True(far);
        Assert.Equal(2048, Score);
    }

    [Fact]
    public void Circles_cut_off_from_the_ceiling_fall_and_score()
    {
        PlayOnEmptyBoard();
        int v = LoadedValue;
        Place(v, 5, 4);
        Place(v, 4, 5);
        Circle hanging = Place(512, 3, 5), side = Place(256, 4, 6);
        // The merge removes the circles that held the 512 and 256 to the ceiling; after two
        // seconds of falling the score is 6v plus each fallen value, 780 when v = 2.
        ShootAt(4, 4);
        game.Wait(2);

        Assert.False(hanging);
        Assert.False(side);
        Assert.Equal(6 * v + 512 + 256, Score);
    }

    [Fact]
    public void The_fire_guide_rings_the_open_circles_of_the_loaded_size_under_a_high_score_of_10000()
    {
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        // Rings are board sprites named GuideRing(Clone); there must be at least one, so the
        // equality below can't pass as 0 = 0, and one per unblocked circle of the loaded size.
        int rings = scene.Board.GetComponentsInChildren<SpriteRenderer>().Count(r => r.name == "GuideRing(Clone)");
        Assert.NotEqual(0, rings);
        Assert.Equal(BoardCircles().Count(c => c.size == Loaded.size && !c.IsBlocked), rings);

        // A high score of 20000 is past the 10000 limit, so no rings appear; Skin_1, whose
        // challenge is reaching 1000 points, is preset as unlocked.
        Start(() => { PlayerPrefs.SetInt("TutorialPassed", 1); PlayerPrefs.SetInt("HighScore", 20000); PlayerPrefs.SetInt("Skin_1", 1); });
        Tap("Play");
        Assert.DoesNotContain(scene.Board.GetComponentsInChildren<SpriteRenderer>(), r => r.name == "GuideRing(Clone)");
    }

    [Fact]
    public void The_gate_brings_rows_the_danger_area_blinks_and_the_game_over_line_ends_the_round()
    {
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        // One shot starts the gate; the board's height and the top row's height are taken before
        // time runs.
        game.Shoot(.25f, 0);
        float top = scene.Board.transform.position.y;
        Circle[] before = BoardCircles();
        float topRow = before.Max(c => c.transform.position.y);
        // While paused for three seconds the gate bar must not move.
        Tap("Pause");
        float fill = GateFill;
        game.Wait(3);
        Assert.Equal(fill, GateFill);
        Tap("Continue");
        // Eight seconds later a row has arrived: the board drops by sqrt(3)/2 and nine circles not
        // on the board before sit at the old top row's height.
        game.Wait(8);
        Assert.Equal(top - Mathf.Sqrt(3) / 2, scene.Board.transform.position.y, 3);
        Assert.Equal(9, BoardCircles().Count(c => Math.Abs(c.transform.position.y - topRow) < .01f && !before.Contains(c)));

        // Another 13.5 seconds brings circles below a height of 3.4, where at least one is drawn
        // in a colour other than its own.
        game.Wait(13.5f);
        Assert.Contains(BoardCircles(), c => c.transform.position.y < 3.4f && c.GetComponent<SpriteRenderer>().color != c.color);

        // After 30 more seconds the round is over; the score stays fixed for three seconds and the
        // board is cleared.
        game.Wait(30);
        Assert.Contains("game over", Shown());
        int score = Score;
        game.Wait(3);
        Assert.Equal(score, Score);
        Assert.Empty(BoardCircles());

        // A new round left through Home and started again must not carry the blinking state over,
        // even after six seconds.
        Tap("Retry");
        game.Shoot(.25f, 0);
        Tap("Pause", "Home", "Play");
        game.Wait(6);
        Assert.DoesNotContain("blinking", game.Show());
    }

    [Fact]
    public void Game_over_shows_the_score_saves_and_reports_a_high_score_and_retry_plays_again()
    {
        PlayOnEmptyBoard();
        int v = LoadedValue;
        Place(v, 5, 3);
        Place(v, 5, 4);
        ShootAt(4, 4);
        // The three v circles merge for 6v, then a minute without input lets the rows end the
        // round.
        game.Wait(60);

        Assert.Contains("game over", Shown());
        // The final score, the saved and shown high score and the leaderboard entry all equal 6v,
        // with one round played and two merges counted.
        Assert.Equal($"{6 * v}", scene.FinalScore.text);
        Assert.Equal(6 * v, Pref("HighScore"));
        Assert.Equal($"{6 * v}", scene.HighScore.text);
        Assert.Equal(6 * v, GooglePlayGames.PlayGamesPlatform.Instance.scores["YOUR_LEADERBOARD_ID"]);
        Assert.Equal(1, Pref("TimesPlayed"));
        Assert.Equal(2, Pref("NumberOfMerges"));
        Tap("ShareScore");
        // Sharing opens the post URL carrying the score in the form +score+points.
        Assert.Contains(Stubs.Recorder.Lines, l => l.StartsWith("open URL twitter://post") && l.Contains($"+{6 * v}+points"));

        // Retry starts a normal round at once: 45 circles and zero score.
        Tap("Retry");
        Assert.Equal(new[] { "game" }, Shown());
        Assert.Equal(45, BoardCircles().Length);
        Assert.Equal(0, Score);
    }

    [Fact]
    public void Pause_continue_home_and_the_back_key_in_each_state()
    {
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        // In a round the back key toggles between pause and game.
        game.Back();
        Assert.Equal(new[] { "pause" }, Shown());
        game.Back();
        Assert.Equal(new[] { "game" }, Shown());
        Tap("Pause", "Continue");
        Assert.Equal(new[] { "game" }, Shown());
        // Going home from pause clears the board and the loaded circle.
        Tap("Pause", "Home");
        Assert.Equal(new[] { "main menu", "menu buttons" }, Shown());
        Assert.Empty(BoardCircles());
        Assert.False(Loaded);

        Tap("Skins");
        // On the menu, back first closes the skins screen or the settings bundle; only on the bare
        // menu does it raise the exit dialog.
        game.Back();
        Assert.DoesNotContain("skins", Shown());
        Tap("Settings");
        game.Back();
        Assert.Equal(0, scene.Foreground.childCount);
        Assert.False(Recorded("dialog up: ExitDialog"));
        game.Back();
        Assert.True(Recorded("dialog up: ExitDialog"));
    }

    [Fact]
    public void The_tutorial_passes_on_its_targets_retries_a_miss_completes_and_plays_again()
    {
        Tap("Play");
        // The tutorial's lowest row, read left to right below height 6.5, holds these nine values.
        Assert.Equal(new[] { 4, 8, 16, 2, 2, 16, 8, 4, 32 }, BoardCircles().Where(c => c.transform.position.y < 6.5f)
            .OrderBy(c => c.transform.position.x).Select(c => Circle.scores[(int)c.size]));
        Vector3 target = scene.Guides[0].position;
        // A shot far to the left at the guide's height misses: the same 2 stays loaded, no circle
        // is added and the guide stays put.
        game.Shoot(-3, target.y);
        Assert.Equal(2, LoadedValue);
        Assert.Equal(27, BoardCircles().Length);
        Assert.Equal(target, scene.Guides[0].position);

        // Hitting the guide moves it to x = 3 and loads a 4; the shot there ends the tutorial,
        // saves it as passed and starts the gate within a second.
        game.Shoot(target.x, target.y);
        Assert.Equal(3, scene.Guides[0].position.x, 3);
        Assert.Equal(4, LoadedValue);
        game.Shoot(3, target.y);
        Assert.False(scene.Guides[0].gameObject.activeSelf);
        Assert.Equal(1, Pref("TutorialPassed"));
        game.Wait(1);
        Assert.True(GateFill < 500);

        // The menu's Tutorial button replays it on a fresh 27-circle board even after it was
        // passed.
        Tap("Pause", "Home", "Tutorial");
        Assert.Equal(27, BoardCircles().Length);
        Assert.True(scene.Guides[0].gameObject.activeInHierarchy);
    }

    [Fact]
    public void Skins_show_locks_open_the_popup_unlock_by_progress_and_recolour()
    {
        // Two rounds are already counted; the single round played below is expected to unlock
        // Skin_2.
        Start(() => { PlayerPrefs.SetInt("TutorialPassed", 1); PlayerPrefs.SetInt("TimesPlayed", 2); });
        Tap("Skins");
        // Skin1 is locked behind the 1000-point challenge, with no progress yet.
        Assert.Contains("skins: Skin0 (selected)  Skin1 (locked)  Skin2 (locked)", game.Show());
        Tap("Skin1");
        Assert.Contains("skin popup", Shown());
        Assert.Equal("Reach 1000 points", scene.Challenge.text);
        Assert.Equal("0/1000", scene.ProgressText.text);

        Tap("ClosePopup", "CloseSkins", "Play");
        // One shot, then a minute, lets the round end; the unlock opens the skins screen with the
        // unlocked popup and marks Skin2 as new.
        game.Shoot(.25f, 0);
        game.Wait(60);
        Assert.Equal(1, Pref("Skin_2"));
        Assert.Contains("skins", Shown());
        Assert.True(scene.Unlocked.gameObject.activeInHierarchy);
        Assert.Contains("Skin2 (new)", game.Show());

        // Selecting the new skin recolours the camera, the score text and the gate, and saves
        // index 2.
        Tap("ClosePopup", "Skin2");
        SkinData skin = scene.Skins.skins[2];
        Assert.Equal(skin.backgroundColor, Camera.main.backgroundColor);
        Assert.Equal(skin.scoreColor, scene.Score.color);
        Assert.Equal(skin.gateColor1, scene.Gate.transform.GetChild(0).GetComponent<Image>().color);
        Assert.Equal(2, Pref("SelectedSkin"));
    }

    [Fact]
    public void Watching_videos_asks_the_ad_manager_and_enough_of_them_unlock_the_skin()
    {
        Tap("Skins", "Skin3");
        // Skin3 needs two videos; with no ad ready the request shows the no-ads popup and the
        // watch count stays at -1.
        Assert.Equal("2", scene.VideosLeft.text);
        Tap("WatchVideo");
        Assert.Contains("no-ads popup", Shown());
        Assert.Equal(-1, Pref("VideoAdsWatchedFor_Skin_3"));

        // Once an ad is ready each watch lowers the count; the second unlocks the skin, shows the
        // popup and the new-skin dot, and counts one unlock.
        UnityEngine.Advertisements.Advertisement.MakeReadyForTest();
        Tap("CloseNoAds", "WatchVideo");
        Assert.Equal("1", scene.VideosLeft.text);
        Tap("WatchVideo");
        Assert.Equal(1, Pref("Skin_3"));
        Assert.True(scene.Unlocked.gameObject.activeInHierarchy);
        Assert.True(scene.NewSkinDot.activeSelf);
        Assert.Equal(1, Pref("SkinsUnlocked"));
    }

    [Fact]
    public void Settings_toggle_audio_and_vibration_and_the_bundles_open_and_close()
    {
        Tap("Settings");
        // Settings opens a bundle of three buttons in the foreground.
        Assert.Equal(3, scene.Foreground.childCount);
        Tap("Audio");
        Assert.Equal(0, AudioListener.volume);
        Assert.Equal(0, Pref("AudioOn"));
        Tap("Vibration");
        Assert.Equal(0, Pref("VibrationOn"));
        // Turning vibration off plays no haptic, turning it back on plays a Heavy one, and tapping
        // the fader closes the bundle.
        Assert.False(Recorded("haptic Heavy"));
        Tap("Vibration");
        Assert.True(Recorded("haptic Heavy"));
        Tap("Fader");
        Assert.Equal(0, scene.Foreground.childCount);

        Tap("Social");
        // Social opens its three link buttons in this order, and Collapse closes them.
        Assert.Equal(new[] { "Twitter", "Facebook", "Instagram" }, Enumerable.Range(0, 3).Select(i => scene.Foreground.GetChild(i).name));
        Tap("Collapse");
        Assert.Equal(0, scene.Foreground.childCount);
    }

    [Fact]
    public void Links_open_the_app_then_the_web_page_and_the_dialogs_rate_and_quit()
    {
        // Each social link must record both its app URL and its web URL.
        Tap("Social", "Twitter", "Facebook", "Instagram");
        game.Wait(1);
        foreach (string url in new[] { "twitter://user?user_id=1000000000", "https://twitter.com/jalrotra", "fb://page/100000000000000",
            "https://facebook.com/jalrotra/", "instagram://user?username=jalrotragames", "https://instagram.com/jalrotragames/" })
            Assert.True(Recorded("open URL " + url), url);
        // The fader closes each bundle before the next button; the leaderboard with no submitted
        // score records that.
        Tap("Fader", "Settings", "PrivacyPolicy", "Fader", "Leaderboard");
        Assert.True(Recorded("open URL http://jalrotra.com/privacy_policy/2kpop_privacy_policy.html"));
        Assert.True(Recorded("leaderboard YOUR_LEADERBOARD_ID: no score"));

        // Agreeing in the rate dialog opens the store page; the back key then raises the exit
        // dialog, and agreeing there quits.
        Tap("RateUs");
        Assert.Equal("", game.Answer(true));
        Assert.True(Recorded("open URL https://play.google.com/store/apps/details?id=com.jalrotra.pop2k"));
        game.Back();
        Assert.True(Recorded("dialog up: ExitDialog"));
        game.Answer(true);
        Assert.True(Application.hasQuit);
    }

    [Fact]
    public void On_an_old_device_the_skin_cells_and_the_popup_show_sprites_instead_of_materials()
    {
        // A shader level of 20 makes each skin cell show its colour-map sprite under a mask
        // instead of a material, and the popup's colour scheme does the same.
        Start(() => SystemInfo.graphicsShaderLevel = 20);
        for (int i = 0; i < scene.Cells.Length; i++)
        {
            Image colors = scene.Cells[i].GetComponentsInChildren<Image>(true).First(image => image.name == "Colors");
            Assert.Null(colors.material);
            Assert.Equal(scene.Skins.skins[i].circleColorMapSprite, colors.sprite);
            Assert.True(scene.Cells[i].GetComponent<Mask>());
        }
        Tap("Skins", "Skin1");
        Assert.Null(scene.ColorScheme.material);
        Assert.Equal(scene.Skins.skins[1].circleColorMapSprite, scene.ColorScheme.sprite);
    }
}
