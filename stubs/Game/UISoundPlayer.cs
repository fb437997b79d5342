// Stand-in for the game's UISoundPlayer: the player of interface sounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    [SerializeField] private AudioClip goldSound;
    [SerializeField] private AudioClip parchmentSound;
    [SerializeField] private AudioClip clickSound;
    private AudioClip lastClip;
    private UISounds lastSound;
    private float lastVolume;
    private float lastPitch;

    private void Awake()
    {
        instance = this;
    }

    public void PlayGoldSound() { PlayClip(goldSound); }

    public void PlayParchmentSound() { PlayClip(parchmentSound); }

    public void PlayUIClickSound() { PlayClip(clickSound); }

    public void PlayUISound(UISounds sound, float volume, float pitch)
    {
        lastSound = sound;
        lastVolume = volume;
        lastPitch = pitch;
    }

    private void PlayClip(AudioClip clip)
    {
        lastClip = clip;
    }
}
