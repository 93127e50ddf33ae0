/*
 * Defines a frame-rendering callback type that takes no arguments and returns nothing.
 */
using Lorsara.Frontend4.Psg;

namespace Lorsara.Frontend4.Utils
{
    public delegate void RenderFrameMethod();
}
