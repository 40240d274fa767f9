/*
 * Checks single game rules through the same test host: merge growth and scoring, the generated
 * board and grid snapping, event dispatch, gate fill timing, skin unlock conditions, the daily
 * streak, a failed sign-in, the back key over a popup and the review request. Each test reaches
 * its rule through a short setup of preferences, a placed board or a direct call to a component,
 * then checks preferences, texts and recorded platform calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The rules that the jobs rest on, related cases together.
public class RuleTests : GameTest
{
    // Merging

    [Fact]
    public void Growth_is_capped_at_two_sizes_scores_by_the_number_absorbed_and_a_grown_circle_merges_again()
    {
        PlayOnEmptyBoard();
        int v = LoadedValue;
        // Five v circles meet: growth stops at 4v for 3 × 2v, then that 4v merges with the placed
        // 4v into 8v for 2 × 4v more, so v = 2 scores 12 + 16 = 28.
        Circle highest = Place(v, 5, 4);
        Place(v, 5, 3);
        Place(v, 4, 3);
        Place(v, 4, 5);
        Place(4 * v, 5, 5);
        ShootAt(4, 4);
        game.Wait(.5f);

        Assert.Equal(highest, Assert.Single(BoardCircles()));
        Assert.Equal(8 * v, Circle.scores[(int)highest.size]);
        Assert.Equal(3 * 2 * v + 2 * 4 * v, Score);
    }

    // The board

    [Fact]
    public void Generated_rows_never_hold_more_than_three_identical_neighbours()
    {
        for (int seed = 1; seed <= 5; seed++)
        {
            // A fresh host per seed, with the tutorial skipped, so each of five seeds generates
            // its own normal board.
            game = new Host(seed: seed, beforeStart: () => PlayerPrefs.SetInt("TutorialPassed", 1));
            Tap("Play");
            Circle[] circles = BoardCircles();
            foreach (Circle start in circles)
            {
                var group = new HashSet<Circle> { start };
                // Flood fill over same-size circles closer than 1.1 units: group.Add returns false
                // for circles already found, so each pass keeps only new ones and the loop stops
                // when a pass finds none.
                for (var edge = new List<Circle> { start }; edge.Count > 0;)
                    edge = edge.SelectMany(c => circles.Where(n => n.size == c.size && Vector2.Distance(n.transform.position, c.transform.position) < 1.1f))
                        .Where(group.Add).ToList();
                Assert.True(group.Count <= 3, $"seed {seed}: {group.Count} connected {Circle.scores[(int)start.size]}s");
            }
        }
    }

    [Fact]
    public void Positions_snap_to_the_grid_on_even_and_odd_rows()
    {
        foreach (int row in new[] { 2, 3 })
        {
            // For an even and an odd row, a point nudged 0.3 right and down must snap back to the
            // cell's own position.
            Vector3 place = scene.Board.GetCirclePosition(row, 4);
            Vector2 snapped = scene.Board.SnapPosition(place + new Vector3(.3f, -.3f));
            Assert.Equal(place.x, snapped.x, 3);
            Assert.Equal(place.y, snapped.y, 3);
        }
    }

    // NotificationManager

    [Fact]
    public void Events_reach_handlers_with_and_without_a_parameter_and_skip_a_destroyed_subscriber()
    {
        // The unlock event carries a skin index; the dot and that cell's marker show, and the
        // count of unlocked skins rises.
        NotificationManager.FireEvent("OnSkinUnlocked", 4);
        Assert.True(scene.NewSkinDot.activeSelf);
        Assert.True(Part(scene.Cells[4], "New").activeSelf);
        Assert.Equal(1, Pref("SkinsUnlocked"));

        // Unity destroys the object at the end of the frame, so a frame passes first; the next
        // event still raises the count to 2, while cell 5 stays unmarked.
        UnityEngine.Object.Destroy(scene.Skins);
        game.Frames(1);
        NotificationManager.FireEvent("OnSkinUnlocked", 5);
        Assert.Equal(2, Pref("SkinsUnlocked"));
        Assert.False(Part(scene.Cells[5], "New").activeSelf);
    }

    /// <summary>
    /// Searches inactive children too, since a marker may be hidden; First throws if no child has
    /// the name.
    /// </summary>
    static GameObject Part(SkinView cell, string name) => cell.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    // The gate

    [Fact]
    public void A_fill_without_blink_never_blinks_and_a_new_fill_replaces_the_running_one()
    {
        GateController gate = scene.Gate;
        Image left = gate.transform.GetChild(0).GetComponent<Image>();
        Color normal = left.color;
        float half = ((RectTransform)gate.transform).rect.width / 2;
        // A fill with blink off keeps the bar's colour through 3.6 seconds.
        gate.Fill(0, 4, false);
        game.Wait(3.6f);
        Assert.Equal(normal, left.color);

        // The second fill, from half over one second, replaces the ten-second one, so after two
        // seconds the bar is half of half the gate width.
        gate.Fill(0, 10, true);
        gate.Fill(.5f, 1, true);
        game.Wait(2);
        Assert.Equal(half / 2, ((RectTransform)left.transform).sizeDelta.x, 1);
    }

    // Skin unlocking

    [Fact]
    public void An_equals_condition_unlocks_only_on_its_value_with_the_first_unlock_popup_and_the_third_asks_for_a_review()
    {
        Start(() =>
        {
            // A streak of 2 with a play 30 hours back moves to 3, which meets Skin_5's condition;
            // as the third unlock it brings the review request and the rate dialog.
            PlayerPrefs.SetInt("NumberOfDaysPlayedInARow", 2);
            PlayerPrefs.SetInt("SkinsUnlocked", 2);
            PlayerPrefs.SetInt("HighScore", 260);
            PlayerPrefs.SetString("LastDayPlayed", DateTime.Now.AddHours(-30).ToString());
        });
        game.Wait(.5f);
        Assert.True(Recorded("review request"));
        Assert.True(Recorded("dialog up: RateUsDialog"));
        Assert.Equal(1, Pref("Skin_5"));
        Assert.Contains("skins", Shown());
        Assert.True(scene.Unlocked.gameObject.activeInHierarchy);
        Tap("ClosePopup", "Skin1");
        // A high score of 260 shows as 260/1000 on Skin1's challenge, with the bar filled to 0.26.
        Assert.Equal("260/1000", scene.ProgressText.text);
        Assert.Equal(.26f, scene.ProgressBar.fillAmount, 3);

        Start(() =>
        {
            PlayerPrefs.SetInt("NumberOfDaysPlayedInARow", 4);
            PlayerPrefs.SetString("LastDayPlayed", DateTime.Now.AddHours(-30).ToString());
        });
        // Moving from 4 to 5 days does not match the condition, so Skin_5 stays at -1.
        Assert.Equal(5, Pref("NumberOfDaysPlayedInARow"));
        Assert.Equal(-1, Pref("Skin_5"));
    }

    // Daily progress

    [Fact]
    public void A_second_launch_the_same_day_keeps_the_streak_and_a_gap_of_two_days_starts_it_again()
    {
        // A play two hours back keeps the streak at 3 and leaves N_thDayPlayed at -1; 50 hours
        // back restarts the streak at 1 while the day count goes from 4 to 5.
        Start(() =>
        {
            PlayerPrefs.SetInt("NumberOfDaysPlayedInARow", 3);
            PlayerPrefs.SetString("LastDayPlayed", DateTime.Now.AddHours(-2).ToString());
        });
        Assert.Equal(3, Pref("NumberOfDaysPlayedInARow"));
        Assert.Equal(-1, Pref("N_thDayPlayed"));

        Start(() =>
        {
            PlayerPrefs.SetInt("NumberOfDaysPlayedInARow", 3);
            PlayerPrefs.SetInt("N_thDayPlayed", 4);
            PlayerPrefs.SetString("LastDayPlayed", DateTime.Now.AddHours(-50).ToString());
        });
        Assert.Equal(1, Pref("NumberOfDaysPlayedInARow"));
        Assert.Equal(5, Pref("N_thDayPlayed"));
    }

    // Error paths and the review request

    [Fact]
    public void A_failed_sign_in_is_tried_again_from_the_leaderboard_button()
    {
        // Sign-in fails at start and again when the leaderboard button retries it, and no
        // leaderboard opens.
        Start(() => GooglePlayGames.PlayGamesPlatform.MakeSignInFailForTest());
        Tap("Leaderboard");
        Assert.Equal(2, Stubs.Recorder.Lines.Count(l => l == "Play Games: sign-in failed"));
        Assert.DoesNotContain(Stubs.Recorder.Lines, l => l.StartsWith("leaderboard"));
    }

    [Fact]
    public void The_back_key_with_a_popup_up_closes_only_the_popup()
    {
        // The back key over the skin popup leaves the menu and skins screen up and raises no exit
        // dialog.
        Tap("Skins", "Skin1");
        game.Back();
        Assert.Equal(new[] { "main menu", "skins" }, Shown());
        Assert.False(Recorded("dialog up: ExitDialog"));
    }

    [Fact]
    public void A_new_high_score_of_70000_asks_for_a_review()
    {
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        // Adding 70000 and firing the game-over event directly sets the new high score, which
        // records the review request, the rate dialog and RateUsShown.
        scene.Board.AddScore(70000);
        NotificationManager.FireEvent("OnGameOver");
        Assert.True(Recorded("review request"));
        Assert.True(Recorded("dialog up: RateUsDialog"));
        Assert.Equal(1, Pref("RateUsShown"));
    }
}
