// Stand-in for the game's Juicebox (bundled tween helper): scales objects to a target over a time.
using System.Collections;
using UnityEngine;

public class Juicebox : MonoBehaviour
{
    public static Juicebox juice;

    private void Awake()
    {
        juice = this;
    }

    /// <summary>Scales the object to the target scale over the duration, one step per frame.</summary>
    public void TweenScale(GameObject target, Vector3 scale, float duration, JuiceboxTween tween = JuiceboxTween.linear, bool unscaledTime = false)
    {
        StartCoroutine(Scale(target.transform, scale, duration, unscaledTime));
    }

    private IEnumerator Scale(Transform target, Vector3 scale, float duration, bool unscaledTime)
    {
        Vector3 start = target.localScale;
        float t = 0f;
        while (t < duration && target)
        {
            t += unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            target.localScale = Vector3.Lerp(start, scale, duration > 0f ? Mathf.Clamp01(t / duration) : 1f);
            yield return null;
        }
        if (target) target.localScale = scale;
    }
}
