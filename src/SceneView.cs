/*
 * Camera description holding eye position, look-at center, up vector and a virtual screen width; a
 * new instance starts with new Vectorf values and width zero.
 */
namespace MeldeRix
{
    public class SceneView
    {
        public SceneView()
        {
            Eye = new Vectorf();
            Center = new Vectorf();
            Up = new Vectorf();
            VirtualScreenWidth = 0.0f;
        }

        public Vectorf Eye { get; set; }

        public Vectorf Center { get; set; }

        public Vectorf Up { get; set; }

        public float VirtualScreenWidth { get;  set; }
    }
}
