/*
 * Holds a scene's mesh array and its root node, with no logic.
 */
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public class Scene
	{
		public Mesh[] Meshes;
		public Node Root;
	}
}
