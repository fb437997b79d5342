// Stand-in for the game's FootstepsAudio: the player's footstep sounds, from stone or sand clips by the ground walked on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootstepsAudio : MonoBehaviour
{
    public bool onSand;
    public AudioClip currentStep;
    private AudioClip[] stoneSteps;
    private AudioClip[] sandSteps;
    private int step;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        AudioClip[] steps = onSand ? sandSteps : stoneSteps;
        if (steps == null || steps.Length == 0) return;
        step = (step + 1) % steps.Length;
        currentStep = steps[step];
    }
}
