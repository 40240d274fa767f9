/*
 * Plays one-shot sound effects through the AudioSource on the same GameObject, and triggers haptic
 * impacts when vibration is on. The vibration flag starts false and is set only by the subscribed
 * toggle notification. Two per-frame flags are cleared in LateUpdate. They allow one big pop sound
 * and one heavy vibration per frame: extra big pops play the normal pop clip, and extra heavy
 * vibrations are dropped.
 */
using System;
using UnityEngine;
using Jalrotra.Haptic;

public class AudioManager : MonoBehaviour
{
    [SerializeField] AudioClip clickAudioClip, fireAudioClip, circleTouchAudioClip, popAudioClip, bigPopAudioClip;

    private AudioSource audioSource;

    private bool isVibrationOn;
    private bool heavyVibratedOnThisFrame, playedBigPopSoundOnThisFrame;

    private void Awake()
    {
        // Registers OnVibrationToggle by method name, so renaming that private method would stop
        // it receiving the toggle state.
        NotificationManager.Subscribe(this, "OnVibrationToggle");

        audioSource = GetComponent<AudioSource>();
    }

    private void LateUpdate()
    {
        heavyVibratedOnThisFrame = false;
        playedBigPopSoundOnThisFrame = false;
    }

    private void OnVibrationToggle(bool state)
    {
        isVibrationOn = state;
    }

    public void PlayClickSound(float volume = 1)
    {
        audioSource.PlayOneShot(clickAudioClip, volume);
    }

    public void PlayFireSound(float volume = 1)
    {
        audioSource.PlayOneShot(fireAudioClip, volume);
    }

    public void PlayPopSound(bool isBig, float volume = 1)
    {
        // A second big pop in the same frame falls through to the normal pop clip, so chain
        // explosions do not stack the loud clip.
        if (isBig && !playedBigPopSoundOnThisFrame)
        {
            audioSource.PlayOneShot(bigPopAudioClip, volume);
            playedBigPopSoundOnThisFrame = true;
        }
        else audioSource.PlayOneShot(popAudioClip, volume);
    }

    public void PlayCircleTouchSound(float volume = 1)
    {
        audioSource.PlayOneShot(circleTouchAudioClip, volume);
    }

    public void Vibrate(bool light)
    {
        if (!isVibrationOn) return;
        // Light impacts always pass once vibration is on; only heavy impacts are limited to one
        // per frame.
        if (!light && heavyVibratedOnThisFrame) return;
        if (!light) heavyVibratedOnThisFrame = true;
        HapticManager.Impact(light ? ImpactFeedback.Light : ImpactFeedback.Heavy);
    }
}
