/*
 * Pairs a scene's root node with the GPU drawables of its meshes.
 */
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Utils
{
    public class DrawableScene
    {
        public Drawable[] Drawables;
        public Node Root;
    }
}
