// Stand-in for the bundled cakeslice Outline: marks a renderer to be drawn with an outline of one of a few colours.
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour
    {
        public int color;
        public bool eraseRenderer;
    }
}
