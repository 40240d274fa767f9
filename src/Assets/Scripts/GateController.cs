/*
 * Drives a gate indicator made of two UI bars whose widths change together, each up to half the
 * gate's own width. Fill tweens both bars to a fraction of that width and can start a color blink
 * shortly before the tween ends. Reset stops blinking and tweens both bars back to full width.
 * Each call kills the tween or coroutine the other left running. Skin, pause and continue
 * notifications change the colors or pause the fill tween.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class GateController : MonoBehaviour
{
    [SerializeField] RectTransform leftPart;
    [SerializeField] RectTransform rightPart;
    [SerializeField] Color normalColor;
    [SerializeField] Color blinkColor;
    [SerializeField] float blinkFrequency; // Hz
    [SerializeField] float startBlinkingTime = 5; // seconds before the end when it starts blinking

    RectTransform rectTransform;
    bool isBlinking;
    float maxIndicatorWidth;
    Image leftImage;
    Image rightImage;
    Tween fillTween;
    Tween resetTween;
    Coroutine blinkCoroutine;

    void Awake()
    {
        NotificationManager.Subscribe(this, "OnSkinSelected");
        NotificationManager.Subscribe(this, "OnPause");
        NotificationManager.Subscribe(this, "OnContinue");
        rectTransform = GetComponent<RectTransform>();
        leftImage = leftPart.GetComponent<Image>();
        rightImage = rightPart.GetComponent<Image>();
        leftImage.color = normalColor;
        rightImage.color = normalColor;

        // Each bar covers half the gate, so a 400-wide gate gives bars up to 200 wide.
        maxIndicatorWidth = rectTransform.rect.width / 2;

        // Starts the bars at full width with a zero-length tween.
        Reset(0);
    }

    public void Fill(float percent, float transitionDuration, bool blink)
    {
        percent = Mathf.Clamp01(percent);
        if (fillTween != null)
            fillTween.Kill(false);
        // Completing the reset tween first snaps the bars to full width, so the fill below starts
        // from that width.
        if (resetTween != null)
            resetTween.Kill(true);
        if (blinkCoroutine != null)
            StopCoroutine(blinkCoroutine);

        float size = leftPart.sizeDelta.x;
        // Example: percent 0.25 with maxIndicatorWidth 200 tweens both widths linearly from the
        // current value to 50.
        fillTween = DOTween.To(() => size, t =>
        {
            leftPart.sizeDelta = new Vector2(t, leftPart.sizeDelta.y);
            rightPart.sizeDelta = new Vector2(t, leftPart.sizeDelta.y);
        }, percent * maxIndicatorWidth, transitionDuration).SetEase(Ease.Linear);

        if (blink)
            blinkCoroutine = StartCoroutine(StartBlinking(blinkFrequency, transitionDuration - startBlinkingTime));
    }

    IEnumerator StartBlinking(float frequency, float delay)
    {
        yield return new WaitForSeconds(delay);

        isBlinking = true;

        // At 2 Hz each half period is 0.25 seconds: the color fades to blinkColor, then back to
        // normalColor.
        float halfPeriodDur = (1f / frequency) / 2;
        // Runs until Reset clears isBlinking or the coroutine is stopped.
        while (isBlinking)
        {
            float t = 0;
            while ( t < halfPeriodDur )
            {
                leftImage.color = Color.Lerp(normalColor, blinkColor, t / halfPeriodDur);
                rightImage.color = leftImage.color;
                t += Time.deltaTime;
                yield return null;
            }

            t = 0;
            while (t < halfPeriodDur)
            {
                leftImage.color = Color.Lerp(blinkColor, normalColor, t / halfPeriodDur);
                rightImage.color = leftImage.color;
                t += Time.deltaTime;
                yield return null;
            }

            leftImage.color = normalColor;
            rightImage.color = normalColor;
        }
    }

    public void Reset(float transitionDuration)
    {
        float size = leftPart.sizeDelta.x;

        isBlinking = false;
        if (fillTween != null)
            fillTween.Kill(false);
        if (blinkCoroutine != null)
            StopCoroutine(blinkCoroutine);
        leftImage.color = normalColor;
        rightImage.color = normalColor;

        resetTween = DOTween.To(() => size, t =>
        {
            leftPart.sizeDelta = new Vector2(t, leftPart.sizeDelta.y);
            rightPart.sizeDelta = new Vector2(t, leftPart.sizeDelta.y);
        }, maxIndicatorWidth, transitionDuration).SetEase(Ease.Linear);
    }

    void OnSkinSelected(SkinData skin)
    {
        normalColor = skin.gateColor1;
        blinkColor = skin.gateColor2;
        leftImage.color = skin.gateColor1;
        rightImage.color = skin.gateColor1;
    }

    void OnPause()
    {
        // Only the fill tween is paused; OnContinue resumes it from where it stopped.
        fillTween.Pause();
    }

    void OnContinue()
    {
        fillTween.Play();
    }
}
