using System.Collections.Generic;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Utils {

    // A list of Nodes with corresponding list of DrawCalls
    public class DrawScene 
    {
        public Node[] Nodes;

        /// <summary>
        /// Holds the per-node transform, shader parameters and the draw call that renders the node.
        /// </summary>
        public struct Node
        {
            Param<Matrix4> Transform;
            Dictionary<string, Parameter> Parameters;
            DrawCall DrawCall;
        }
    }
}
