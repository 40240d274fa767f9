/*
 * Each instance is one circle on a hexagonal grid. It travels toward a target cell, snaps there
 * and links to circles found by physics point probes at six hex offsets. It then merges with
 * connected circles of equal size, and checks whether remaining groups still reach the ceil layer.
 * SetCircleGenerator must run before any probe, because the generator supplies spacing, layers,
 * effects, audio, scoring and the merge and release operations. Neighbor lists are kept two-way by
 * UpdateNeighbors and AddNeighbor, and NeighborMerged removes the reverse link. AboutToMerge marks
 * circles being consumed so that every traversal skips them.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class Circle : MonoBehaviour
{
    public CircleSize size;

    [HideInInspector] public bool popped;
    public Color color;
    public bool AboutToMerge { get; set; }

    public Circle merger;
    private List<Circle> neighbors = new List<Circle>();

    private CircleGenerator circleGenerator;
    public bool isActive = true;

    private Tweener blinkTween;

    /// <summary>
    /// Points per size index: index 10, equal to maxSizeValue, holds the last entry, 2048, which is
    /// awarded when a max-size circle snaps.
    /// </summary>
    public static readonly int[] scores = new int[]{ 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048 };
    public Color OpaqueColor
    {
        get
        {
            return new Color(color.r, color.g, color.b, 1f);
        }
    }

    /// <summary>
    /// True if any of the six probes lands on a ceil-layer collider; once the Unity object is
    /// destroyed, `!this` makes it report false.
    /// </summary>
    public bool IsWallMounted
    {
        get
        {
            for (int i = 0; i < neighborCheckPoses.Length; i++)
            {
                if (!this) return false;
                // Probes at three quarters of the center spacing, so they hit something touching
                // this circle rather than the next cell's center.
                var hit = Physics2D.OverlapPoint(transform.position + neighborCheckPoses[i] * circleGenerator.CirclePhysicalSize * .75f, circleGenerator.ceilLayer);
                if (hit) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// True only when all six probes hit any collider, with no layer filter; the first empty probe
    /// returns false.
    /// </summary>
    public bool IsBlocked
    {
        get
        {
            for (int i = 0; i < neighborCheckPoses.Length; i++)
            {
                var hit = Physics2D.OverlapPoint(transform.position + neighborCheckPoses[i] * circleGenerator.CirclePhysicalSize * .75f);
                if (!hit) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Unit offsets at 60-degree steps to the six hex neighbors, scaled by CirclePhysicalSize
    /// before probing.
    /// </summary>
    public static readonly Vector3[] neighborCheckPoses = { new Vector2(.5f, Mathf.Sqrt(3) / 2), // Top right
        new Vector2(-.5f, Mathf.Sqrt(3) / 2), // Top left
        new Vector2(1f, 0), // East
        new Vector2(-1f, 0), // West
        new Vector2(-.5f, -Mathf.Sqrt(3) / 2), // Bottom left
        new Vector2(.5f, -Mathf.Sqrt(3) / 2) // Bottom right
     };

    private static readonly int maxSizeValue = 10;

    void Awake()
    {
        color = GetComponent<SpriteRenderer>().color;

        // A max-size circle pulses its alpha toward 1 and back forever.
        if ((int)size == maxSizeValue) GetComponent<SpriteRenderer>().DOFade(1f, 0.35f).SetEase(Ease.InOutExpo).SetLoops(-1, LoopType.Yoyo);
    }

    /// <summary>
    /// First unlinks this circle from each non-merging neighbor, then, only if this circle itself
    /// is not merging, has each neighbor recheck its ceiling connection and release its group if it
    /// is cut off.
    /// </summary>
    public void NotifyNeighborsAboutMerge()
    {
        for (int i = 0; i < neighbors.Count; i++)
        {
            if (!neighbors[i].AboutToMerge)
                neighbors[i].NeighborMerged(this);
        }

        for (int i = 0; i < neighbors.Count; i++)
        {
            if (!AboutToMerge) neighbors[i].WallMountCheck(true);
        }
    }

    /// <summary>
    /// Depth-first search over non-merging neighbors sharing one visited list; it returns true at
    /// the first circle that touches the ceil layer. If nothing does, only the initiator releases
    /// every visited circle. For example, if A-B-C form a chain with none mounted, A visits A, B
    /// and C, finds nothing and releases all three.
    /// </summary>
    public bool WallMountCheck(bool initiator, List<Circle> checkedCircles = null)
    {
        if (checkedCircles == null) checkedCircles = new List<Circle>();

        bool isWallMounted = IsWallMounted;

        if (isWallMounted) return true;

        checkedCircles.Add(this);

        for (int i = 0; i < neighbors.Count; i++)
        {
            if (!neighbors[i].AboutToMerge && !checkedCircles.Contains(neighbors[i]))
            {
                var result = neighbors[i].WallMountCheck(false, checkedCircles);
                if (result) return true;
            }
        }

        if (initiator && !isWallMounted)
        {
            circleGenerator.ReleaseCircles(checkedCircles.ToArray(), true);
        }

        return isWallMounted;
    }

    private void NeighborMerged(Circle circle)
    {
        neighbors.Remove(circle);
    }

    public void SetCircleGenerator(CircleGenerator circleGen)
    {
        circleGenerator = circleGen;
    }

    public void UpdateNeighbors(Circle merger = null)
    {
        neighbors.Clear();

        //Find neighbors
        for (int i = 0; i < neighborCheckPoses.Length; i++)
        {
            // The circle layer index is shifted into a layer mask, and probes use the full spacing
            // so they land on neighboring cell centers.
            var hit = Physics2D.OverlapPoint(transform.position + neighborCheckPoses[i] * circleGenerator.CirclePhysicalSize, 1 << (int)circleGenerator.circleLayer);
            if (hit)
            {
                var currCircle = hit.GetComponent<Circle>();
                neighbors.Add(currCircle);
            }
        }

        //Notify Neighbors
        for (int i = 0; i < neighbors.Count; i++)
        {
            // Adds the reverse link; AddNeighbor ignores duplicates, so repeated updates keep each
            // list free of repeats.
            neighbors[i].AddNeighbor(this);
        }
    }

    public void AddNeighbor(Circle circle)
    {
        if (!neighbors.Contains(circle)) neighbors.Add(circle);
    }


    /// <summary>
    /// Flood fill over equal-size neighbors that are not yet marked. It marks both circles of each
    /// matching pair, collects them into the shared list and tracks the one with the highest y.
    /// Only the root call, with propagator set, creates the list, so non-root calls need a non-null
    /// list. For example, if snapped A touches B and B touches C, all the same size, the list
    /// becomes A, B, C, and Merge receives whichever sits highest.
    /// </summary>
    public Circle CheckForMerges(bool propagator, bool snapTime = false, List<Circle> circleList = null)
    {
        Circle highest = this;

        if (propagator)
        {
            if (circleList == null) circleList = new List<Circle>();
            circleList.Add(this);
        }

        for (int i = 0; i < neighbors.Count; i++)
        {
            var currCircle = neighbors[i];

            if (currCircle.size == this.size && !currCircle.AboutToMerge)
            {
                this.AboutToMerge = true;
                currCircle.AboutToMerge = true;
                circleList.Add(currCircle);
                var currHighest = currCircle.CheckForMerges(false, false, circleList);

                if (currHighest.transform.position.y > highest.transform.position.y)
                {
                    highest = currHighest;
                }
            }
        }

        if (propagator)
        {
            if (AboutToMerge)
            {
                circleGenerator.Merge(highest, circleList);
            }
            else if (circleList.Count == 1 && !snapTime)
            {
                circleGenerator.fxManager.SpawnCircleScore(highest.size, highest.transform.position);
            }
        }

        return highest;
    }

    /// <summary>
    /// Decrements depth, then for each non-merging neighbor not in the caller's list, it unlinks
    /// the neighbor, marks it, recurses while depth is at least zero and pops it. Starting at depth
    /// 1, the direct neighbors recurse with depth 0, and their neighbors pop without recursing
    /// further: two rings in total. It finishes with a big self pop, a big pop sound and a heavy
    /// vibration, which AudioManager limits per frame.
    /// </summary>
    public void DestroyNeighbors(int depth, List<Circle> previousNeighbors = null)
    {
        depth--;
        for (int i = 0; i < neighbors.Count; i++)
        {
            if (!neighbors[i].AboutToMerge)
            {
                if (previousNeighbors == null || !previousNeighbors.Contains(neighbors[i]))
                {
                    neighbors[i].NotifyNeighborsAboutMerge();
                    // Marking before recursing stops deeper calls from walking back into this
                    // neighbor.
                    neighbors[i].AboutToMerge = true;

                    Debug.DrawLine(transform.position, neighbors[i].transform.position, Color.red, 3f);
                    if (depth >= 0) neighbors[i].DestroyNeighbors(depth, neighbors);
                    neighbors[i].Pop();
                }
            }
        }

        Pop(true);

        circleGenerator.audioManager.PlayPopSound(true);
        circleGenerator.audioManager.Vibrate(false);
    }

    /// <summary>
    /// The popped flag makes repeat calls no-ops; the object shrinks over 0.15 seconds and is
    /// destroyed when the tween completes.
    /// </summary>
    public void Pop(bool isBig = false)
    {
        if (popped) return;

        transform.DOScale(0f, .15f).OnComplete(() => Destroy(gameObject));
        circleGenerator.fxManager.CreatePop(transform.position, OpaqueColor, isBig ? 2.5f : 1f);
        popped = true;
    }

    public void ShakeNeighbors(AnimationCurve ease, float amplitude, Color flashColor, float flashIntensity, float duration)
    {
        //Shake
        foreach (var neighbor in neighbors.ConvertAll(circle => circle.transform))
        {
            //Direction
            var direction = (neighbor.localPosition - transform.localPosition).normalized;

            // Pushes each neighbor outward along the line from this circle; where it ends up
            // depends on the curve's final value, so a curve ending at 0 returns it to its start.
            Vector3 endPos = neighbor.localPosition + direction * amplitude;

            DOTween.To(() => neighbor.localPosition, x => neighbor.localPosition = x, endPos, duration)
                .SetEase(ease);
        }
    }

    public void StartSeek(Vector2 targetPos, float snapDur, Action<bool> onSnap, Func<Circle, bool> onSnapPremerge = null)
    {
        StartCoroutine(SeekTarget(targetPos, snapDur, onSnap, onSnapPremerge));
    }

    /// <summary>
    /// Polls each frame until the circle is within half a spacing of the target or has passed above
    /// it, then tweens into place. On completion, onSnapPremerge can cancel the rest; otherwise the
    /// circle drops its physics body, snaps, links to its neighbors and then either clears the area
    /// at max size or runs a merge check.
    /// </summary>
    IEnumerator SeekTarget(Vector2 targetPos, float snapDur, Action<bool> onSnap, Func<Circle, bool> onSnapPremerge = null)
    {
        while (true)
        {
            // With a spacing of 1, the snap starts within 0.5 units; the y test catches a circle
            // that overshoots between frames.
            if (Vector2.Distance(transform.localPosition, targetPos) <= circleGenerator.CirclePhysicalSize / 2f || transform.localPosition.y > targetPos.y)
            {
                transform.DOLocalMove(targetPos, snapDur).OnComplete(() =>
                {
                    if (onSnapPremerge != null && !onSnapPremerge(this))
                    {
                        return;
                    }

                    SetInactive();
                    circleGenerator.SnapCircle(transform);
                    UpdateNeighbors();
                    if ((int)size >= maxSizeValue)
                    {
                        // Set before DestroyNeighbors so that the neighbors' traversals skip this
                        // circle.
                        AboutToMerge = true;
                        onSnap(true);
                        circleGenerator.AddScore(scores[scores.Length - 1]);
                        DestroyNeighbors(1);
                    }
                    else
                    {
                        CheckForMerges(true, true);
                        onSnap(false);
                    }

                });
                yield break;
            }
            yield return null;
        }
    }

    public void StartBlinking()
    {
        // Half a cycle per color leg: a blinkFrequency of 2 gives 0.25 seconds per transition.
        float period = 1f / circleGenerator.blinkFrequency / 2f;
        Color targetColor = Color.Lerp(color, circleGenerator.blinkColor, circleGenerator.blinkIntensity);
        var spriteRenderer = GetComponent<SpriteRenderer>();

        blinkTween = spriteRenderer.DOColor(targetColor, period).SetEase(Ease.InOutFlash).SetLoops(-1);
    }

    public void OnMerge()
    {
        // Resets the blink's start to the current color field so that later loops begin from it.
        if (blinkTween != null) blinkTween.ChangeStartValue(color);
    }

    void SetInactive()
    {
        isActive = false;
        // Removing the Rigidbody2D stops physics from moving the circle after it has snapped.
        Destroy(GetComponent<Rigidbody2D>());
    }

    void OnDrawGizmosSelected()
    {
        for (int i = 0; i < neighbors.Count; i++)
        {
            Gizmos.color = Color.black;
            Gizmos.DrawWireSphere(neighbors[i].transform.position, .25f);
        }
    }
}
