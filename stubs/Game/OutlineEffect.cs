// Stand-in for the bundled cakeslice OutlineEffect: the camera effect that draws outlines, holding the line colour of each outline colour index.
using UnityEngine;

namespace cakeslice
{
    public class OutlineEffect : MonoBehaviour
    {
        public Color lineColor0;
        public Color lineColor1;
        public Color lineColor2;
    }
}
