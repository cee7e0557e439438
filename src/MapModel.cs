using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Brimeto.SCS900.Monogame3D
{
    /// <summary>
    /// A model placed on the map by its world matrix.
    /// </summary>
    public class MapModel
    {
        public MapModel(Model model, Matrix world)
        {
            Model = model;
            World = world;
        }

        public Model Model { get; private set; }
        public Matrix World { get; private set; }
    }

    public enum DragMode
    {
        Pan,
        Zoom,
        Rotate
    }
}
