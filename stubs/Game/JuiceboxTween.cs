// Stand-in for the game's JuiceboxTween (bundled tween helper): the easing of a Juicebox tween.
public enum JuiceboxTween
{
    linear,
    bounceIn
}
