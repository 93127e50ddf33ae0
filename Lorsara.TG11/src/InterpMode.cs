/*
 * Interpolation modes; a key's mode governs the segment after it.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;
using System.Windows.Forms;

namespace Lorsara.TG11 {
	enum InterpMode {
		Step,
		Linear,
		CatmullRom
	}
}
