/*
 * Program entry point: Main runs the demo, Load initializes resources from the data folder and
 * registers the numbered parts, and Draw shows the part whose number the Part sync track gives
 * each frame. A Part value of 1000 or more closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lorsara.Frontend4;
using VM = Lorsara.Frontend4.VecMath;
using U = Lorsara.Frontend4.Utils;
using Lorsara.Frontend4.Utils;
using DotRocket;
using Lorsara.DotBass;
using Lorsara.Frontend4.Psg;

namespace Lorsara.TG11
{
    class OurDemo : Demo
    {
        Part skybox;

        [STAThread]
        static public void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                new OurDemo().Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Keyed by the Part track's truncated value; numbers with no entry, such as 0, draw
        /// nothing that frame.
        /// </summary>
        public Dictionary<int, Part> Parts = new Dictionary<int, Part>();

        public OurDemo() : base("struct.", false, false) { }

        public override void Load()
        {
            // Resources are initialized before any part is constructed.
            U.Resources.Init(Demo.Device, "data");
            
            skybox = new Skybox();
            Parts.Add(1, new TwistBox());
            Parts.Add(2, new Pelmelix());
            Parts.Add(3, new CurlNoise());
            Parts.Add(4, new LSystem());
            Parts.Add(5, new Krakatoa());
            Parts.Add(6, new CurlGrid());

            // The default color and depth targets are cleared once after loading.
            Demo.Device.DefaultRenderTargetView.Clear(new VM.Color4(1, 0, 0, 0));
            Demo.Device.DefaultDepthStencilView.Clear(1, 0);
        }

        public override void Update()
        {
        }
        
        public override void Draw()
        {
            int currPart = (int)Demo.GetFloat("Part");
            if (currPart >= 1000)
                Demo.Window.Close();

            Part p;
            if (Parts.TryGetValue(currPart, out p))
            {
                p.Draw(Demo.Device.DefaultDrawOutput);
            }
        }
    }
}
