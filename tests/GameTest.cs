using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the game from empty PlayerPrefs (or the ones it gives) in the example's scene; a script's
// exception during its frames fails it.
public abstract class GameTest : IDisposable
{
    protected Host game;
    protected Scene scene => game.Scene;

    protected GameTest() { game = new Host(); }

    protected void Start(Action beforeStart) => game = new Host(beforeStart: beforeStart);

    public void Dispose() => Assert.Empty(Engine.Errors);

    protected void Tap(params string[] names)
    {
        foreach (string name in names) Assert.Equal("", game.Tap(name));
    }

    protected string[] Shown() => game.Show().Split('\n')[1].Substring("screen: ".Length).Split(" | ")[0].Split(", ");

    protected Circle[] BoardCircles() => scene.Board.GetComponentsInChildren<Circle>().Where(c => !c.isActive).ToArray();
    protected Circle Loaded => scene.Gun.GetComponentsInChildren<Circle>().FirstOrDefault();
    protected int Score => int.Parse(scene.Score.text);

    // A round of normal play on a board of the test's own: the tutorial passed, Play, the board cleared.
    protected void PlayOnEmptyBoard()
    {
        Start(() => PlayerPrefs.SetInt("TutorialPassed", 1));
        Tap("Play");
        foreach (Circle c in BoardCircles()) UnityEngine.Object.Destroy(c.gameObject);
        game.Frames(1);
    }

    // Row 5 is the top row under the ceiling, lower rows below it.
    protected Circle Place(int value, int row, int column)
    {
        GameObject prefab = scene.Passive[Array.IndexOf(Circle.scores, value)];
        var circle = UnityEngine.Object.Instantiate(prefab, scene.Board.GetCirclePosition(row, column), Quaternion.identity, scene.Board.transform).GetComponent<Circle>();
        circle.SetCircleGenerator(scene.Board);
        circle.isActive = false;
        scene.Board.UpdateNeighborhood();
        return circle;
    }

    protected void ShootAt(int row, int column)
    {
        Vector3 target = scene.Board.GetCirclePosition(row, column);
        game.Shoot(target.x, target.y);
    }

    protected int LoadedValue => Circle.scores[(int)Loaded.size];
    protected static int Pref(string key) => PlayerPrefs.GetInt(key, -1);
    protected static bool Recorded(string line) => Stubs.Recorder.Lines.Contains(line);
}
