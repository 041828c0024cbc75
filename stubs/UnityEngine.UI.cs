// Stand-in for Unity's UI (UnityEngine.UI): an Image and an Outline holding their fields.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class Outline : Behaviour
    {
        /// <summary>
        /// Zero defaults here; Unity's Outline starts half-alpha black, offset (1, -1).
        /// </summary>
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
        public bool useGraphicAlpha { get; set; }
    }
}
