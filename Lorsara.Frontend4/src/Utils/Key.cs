/*
 * Checks keyboard keys through the Win32 GetKeyState call.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace Lorsara.Frontend4.Utils
{
	public class Key
	{
		[SuppressUnmanagedCodeSecurity]
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		[return: MarshalAs(UnmanagedType.I2)]
		private static extern short GetKeyState(int key);

		/// <summary>
		/// GetKeyState sets its high byte while the key is held down, and its low bit when the key
		/// is toggled on.
		/// </summary>
		public static bool IsDown(Keys key)
		{
			return (GetKeyState((int)key) & 0xFF00) != 0;
		}

		public static bool IsToggled(Keys key)
		{
			return (GetKeyState((int)key) & 0x0001) != 0;
		}
	}
}
