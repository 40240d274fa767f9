// The host's part that Unity and the phone would play: it loads the scene, runs frames, delivers the player's
// taps, touches, back key and dialog answers, and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FantomLib;
using UnityEngine;
using UnityEngine.UI;

public class Host
{
    public readonly Scene Scene;

    // beforeStart: what the phone holds before the game opens (saved preferences, the device).
    public Host(string prefsFile = null, int seed = 0, Action beforeStart = null)
    {
        // The engine is reset with the seed first, and preferences are opened before beforeStart
        // so the callback can change them; the scene is built only after both.
        Engine.Reset(seed);
        PlayerPrefs.Open(prefsFile);
        beforeStart?.Invoke();
        PopUpManager.isPopupShown = false;   // a fresh start of the game's code
        Scene = new Scene();
        Frames(1);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>
    /// Counts 60 frames per second: Wait(.5f) runs 30 frames and Wait(1) runs 60; under about
    /// 0.0083 s rounds to zero frames.
    /// </summary>
    public void Wait(float seconds) => Frames((int)Math.Round(seconds * 60));

    // One typed command; returns what it prints.
    public string Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        // The invariant culture reads "1.5" the same on any locale; a bad number throws
        // FormatException, caught below.
        float number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        try
        {
            switch (words[0])
            {
                // The when guards send a wrong word count, such as "tap" alone, past the switch to
                // the usage line; back, yes, no and show ignore extra words.
                case "tap" when words.Length == 2: return Tap(words[1]);
                case "shoot" when words.Length == 3: Shoot(number(1), number(2)); return "";
                case "back": Back(); return "";
                case "yes": return Answer(true);
                case "no": return Answer(false);
                case "wait" when words.Length == 2: Wait(number(1)); return "";
                case "show": return Show();
            }
        }
        catch (FormatException) { }
        return $"unknown command '{line}' (tap NAME, shoot X Y, back, yes, no, wait SECONDS, show)\n";
    }

    // A tap reaches a button that is shown, interactable and not under a panel drawn above it.
    public string Tap(string name)
    {
        if (!Scene.Buttons.TryGetValue(name, out Button button))
            return $"no button named '{name}' (buttons: {string.Join(", ", Scene.Buttons.Keys)})\n";
        if (!Tappable(button)) return $"{name} cannot be tapped now\n";
        var rect = (RectTransform)button.transform;
        // Pointer down, up, then click, the order Unity's event system sends them; all three run
        // in one Deliver, so a throw reports and skips the rest of this tap.
        Deliver(() =>
        {
            Scene.UI.OnButtonDown(rect);
            Scene.UI.OnPointerUp(rect);
            button.onClick.Invoke();
        });
        Wait(.5f);
        return "";
    }

    /// <summary>
    /// False when the button or any ancestor has a CanvasGroup that is not interactable or has
    /// alpha 0.01 or less, or when something drawn later covers it.
    /// </summary>
    bool Tappable(Button button)
    {
        if (!button.gameObject.activeInHierarchy || !button.interactable) return false;
        for (Transform t = button.transform; t; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group && (!group.interactable || group.alpha <= 0.01f)) return false;
        }
        // This walks depth first, parent before children, skipping inactive objects, so a larger
        // index means drawn later, on top, as Unity UI draws later siblings above earlier ones.
        List<Transform> order = Scene.Root.GetComponentsInChildren<Transform>().ToList();
        // A button inside the overlay is part of it, not under it, so only overlays that are not
        // its ancestors cover it.
        bool Covers(Component overlay) => overlay.gameObject.activeInHierarchy && order.IndexOf(overlay.transform) > order.IndexOf(button.transform)
            && !Inside(button, overlay);
        // Overlays block only while they block raycasts and are visible; the fader blocks whenever
        // it is active and later in order, whatever its alpha, unless it is this button's own
        // Image.
        return !Scene.Overlays.Any(o => o.blocksRaycasts && o.alpha > 0.01f && Covers(o)) && !(Scene.Fader != button.GetComponent<Image>() && Covers(Scene.Fader));
    }

    // As Unity's event system does, an exception from a handler is logged and the game goes on.
    static void Deliver(Action handler)
    {
        try { handler(); }
        catch (Exception e) { Engine.Report(e); }
    }

    static bool Inside(Component c, Component group)
    {
        for (Transform t = c.transform; t; t = t.parent)
            if (t == group.transform) return true;
        return false;
    }

    // The player's finger pressed on the point (world units) for two frames, then lifted.
    public void Shoot(float x, float y)
    {
        // TouchInput turns the screen point back into world units with the same camera, so the gun
        // aims at (x, y).
        Vector2 screen = Camera.main.WorldToScreenPoint(new Vector3(x, y));
        // One frame per phase, three in all; GunController fires on the Ended frame.
        foreach (TouchPhase phase in new[] { TouchPhase.Began, TouchPhase.Moved, TouchPhase.Ended })
        {
            Input.SetTouch(phase, screen);
            Engine.Frame();
        }
        Wait(1);
    }

    public void Back()
    {
        Input.SetKeyUp(KeyCode.Escape);
        Engine.Frame();
        Wait(.5f);
    }

    public string Answer(bool yes)
    {
        if (!YesNoDialogController.Shown) return "no dialog is up\n";
        Deliver(() => YesNoDialogController.Answer(yes));
        Wait(.5f);
        return "";
    }

    public string Show()
    {
        var s = new StringBuilder($"--- {Time.time:0.0} s ---\n");
        var panels = new (CanvasGroup panel, string name)[] { (Scene.MainMenu, "main menu"), (Scene.GameOver, "game over"), (Scene.Common, "menu buttons"), (Scene.Pause, "pause"), (Scene.SkinsPanel, "skins"), (Scene.Popup, "skin popup"), (Scene.NoAds, "no-ads popup") };
        // Shown means active in the hierarchy with alpha above 0.01, the same threshold Tappable
        // uses; with no panel shown the screen reads "game".
        string[] shown = panels.Where(p => p.panel.gameObject.activeInHierarchy && p.panel.alpha > 0.01f).Select(p => p.name).ToArray();
        s.Append($"screen: {(shown.Length > 0 ? string.Join(", ", shown) : "game")}");
        if (Scene.Foreground.childCount > 0)
            s.Append(" | open: " + string.Join(" ", Enumerable.Range(0, Scene.Foreground.childCount).Select(i => Scene.Foreground.GetChild(i))
                .Select(b => b.name + (b.GetComponent<Image>().sprite ? $"[{b.GetComponent<Image>().sprite.name}]" : ""))));
        if (Scene.NewSkinDot.activeSelf) s.Append(" | new skin dot");
        s.Append($"\nscore {Scene.Score.text} | high score {Scene.HighScore.text}");
        if (Scene.GameOver.gameObject.activeInHierarchy) s.Append($" | final score {Scene.FinalScore.text}");
        var gate = (RectTransform)Scene.Gate.transform;
        // The fill is the first child's width over half the gate's width: a gate 200 wide with a
        // child 50 wide prints 50%.
        s.Append($" | gate {100 * ((RectTransform)gate.GetChild(0)).sizeDelta.x / (gate.rect.width / 2):0}%");
        // Prints "blinking" while the fill colour differs from gateColor1 of the selected skin
        // (SelectedSkin, default 0).
        s.Append(gate.GetChild(0).GetComponent<Image>().color != Scene.Skins.skins[PlayerPrefs.GetInt("SelectedSkin", 0)].gateColor1 ? " blinking\n" : "\n");
        AppendBoard(s);
        if (Scene.SkinsPanel.gameObject.activeInHierarchy)
            s.Append("skins: " + string.Join("  ", Scene.Cells.Select(c => c.name + Marks(c))) + "\n");
        if (Scene.Popup.gameObject.activeInHierarchy)
        {
            Image scheme = Scene.ColorScheme;
            s.Append($"popup: {Scene.Challenge.text} | colours: {(scheme.material ? "material " + scheme.material.name : "sprite " + scheme.sprite?.name)}");
            if (Scene.Unlocked.gameObject.activeInHierarchy) s.Append(" | UNLOCKED");
            else
            {
                if (Scene.ProgressText.gameObject.activeInHierarchy) s.Append($" | progress {Scene.ProgressText.text} ({Scene.ProgressBar.fillAmount:P0})");
                s.Append($" | videos left {Scene.VideosLeft.text}");
            }
            s.Append("\n");
        }
        // GroupBy keeps first-appearance order; repeated phone lines print once with a count,
        // three identical lines giving "(x3)", and the list is cleared so each Show prints only
        // new lines.
        foreach (var same in Stubs.Recorder.Lines.GroupBy(l => l))
            s.Append($"phone: {same.Key}{(same.Count() > 1 ? $" (x{same.Count()})" : "")}\n");
        Stubs.Recorder.Lines.Clear();
        return s.ToString();
    }

    static string Marks(SkinView cell)
    {
        var marks = new List<string>();
        if (cell.shadow.gameObject.activeSelf) marks.Add("selected");
        foreach (string mark in new[] { "Lock", "New" })
            if (Enumerable.Range(0, cell.transform.childCount).Any(i => cell.transform.GetChild(i).name == mark && cell.transform.GetChild(i).gameObject.activeSelf))
                marks.Add(mark == "Lock" ? "locked" : "new");
        return marks.Count > 0 ? $" ({string.Join(", ", marks)})" : "";
    }

    // The board row by row from the top: each circle's value at its place; x in world units on the ruler.
    void AppendBoard(StringBuilder s)
    {
        Transform board = Scene.Board.transform;
        // Only circles whose isActive is false, on active objects, are drawn; an empty board
        // prints no ruler.
        Circle[] circles = board.GetComponentsInChildren<Circle>().Where(c => !c.isActive).ToArray();
        if (circles.Length == 0) return;
        // Rows are √3/2 ≈ 0.866 units apart; local y divided by that and rounded gives the row, so
        // y = -1.73 falls in row -2.
        float rowHeight = Mathf.Sqrt(3) / 2;
        // Six text columns per world unit plus 6: x = -5 maps to column 6, x = 0 to 36, x = 5 to
        // 66.
        int Column(float x) => 6 + (int)Math.Round((x + 5) * 6);
        var ruler = new StringBuilder("       x".PadRight(Column(5) + 2));
        // Each label is right-aligned in two characters ending at its column, so x = 0 writes " 0"
        // over columns 35 and 36.
        for (int x = -4; x <= 4; x += 2) ruler.Remove(Column(x) - 1, 2).Insert(Column(x) - 1, x.ToString().PadLeft(2));
        s.Append(ruler.ToString().TrimEnd()).Append($"   (game over below y={Scene.Board.gameOverLineY:0.00})\n");
        foreach (var row in circles.GroupBy(c => (int)Math.Round(c.transform.localPosition.y / rowHeight)).OrderByDescending(g => g.Key))
        {
            var line = new StringBuilder($"y={row.First().transform.position.y,5:0.00}".PadRight(Column(5) + 4));
            foreach (Circle c in row)
            {
                string value = Circle.scores[(int)c.size].ToString();
                // Values are centred on their column: "2048" at column 36 starts at 34; a later
                // value overwrites any it overlaps.
                int at = Column(c.transform.position.x) - value.Length / 2;
                line.Remove(at, value.Length).Insert(at, value);
            }
            s.Append(line.ToString().TrimEnd()).Append("\n");
        }
        // A fired circle is moved from the gun to the generator, so a circle under the gun is the
        // loaded one.
        Circle loaded = Scene.Gun.GetComponentsInChildren<Circle>().FirstOrDefault();
        if (loaded) s.Append($"loaded: {Circle.scores[(int)loaded.size]}\n");
        Vector3[] targets = Scene.Guides.Where(g => g.gameObject.activeInHierarchy).Select(g => g.position).ToArray();
        if (targets.Length > 0) s.Append("tutorial target: " + string.Join(" ", targets.Select(t => $"x={t.x:0.00} y={t.y:0.00}")) + "\n");
    }
}
