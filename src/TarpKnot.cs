namespace EconomyOverhaul
{
    /// <summary>
    /// A knot of a rigged tarp. Clicking it takes the tarp down into a pack; R on it is handled by
    /// TarpTiePatch (colour, or mending with a pack in hand).
    /// </summary>
    internal sealed class TarpKnot : GoPointerButton
    {
        internal TarpCloth Cloth;

        public override void OnActivate()
        {
            if (Cloth) Cloth.Recover(transform.position);
        }
    }
}
