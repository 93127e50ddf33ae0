/*
 * Builds a fixed-size settings form with two drop-down lists and two check boxes, filled from the
 * static Settings and Aspects tables, plus OK and Cancel buttons that close the form with their
 * result. After the dialog closes, callers read the choices back through the public controls. Each
 * list's items are added in table order, so its SelectedIndex indexes straight into Settings or
 * Aspects.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorsara.TG11
{
    /// <summary>
    /// The settings dialog shown before the demo starts: display mode, monitor aspect, vsync and
    /// fullscreen. OK accepts, Cancel (or Escape) ends the program.
    /// </summary>
    class ConfigDialog : Form
    {
        public struct Setting
        {
            public Size Resolution;
            public int Frequency;

            public Setting(int width, int height, int frequency)
            {
                Resolution = new Size(width, height);
                Frequency = frequency;
            }

            public override string ToString() { return Resolution.Width + " x " + Resolution.Height + " @ " + Frequency + " Hz"; }
        }

        /// <summary>
        /// Every entry runs at 60 Hz, so the resolution is the only real choice here.
        /// </summary>
        public static Setting[] Settings =
        {
            new Setting(640, 480, 60), new Setting(800, 600, 60), new Setting(1024, 768, 60),
            new Setting(1280, 720, 60), new Setting(1280, 800, 60), new Setting(1280, 1024, 60),
            new Setting(1366, 768, 60), new Setting(1600, 900, 60), new Setting(1680, 1050, 60),
            new Setting(1920, 1080, 60), new Setting(1920, 1200, 60),
        };

        /// <summary>
        /// Each size holds an aspect ratio as width and height terms, for example 16 and 9 for
        /// 16:9, not a pixel size.
        /// </summary>
        public static Size[] Aspects = { new Size(16, 9), new Size(16, 10), new Size(4, 3), new Size(5, 4) };

        public ComboBox ResolutionComboBox = new ComboBox();
        public ComboBox AspectComboBox = new ComboBox();
        public CheckBox VSyncButton = new CheckBox();
        public CheckBox FullscreenButton = new CheckBox();

        public ConfigDialog()
        {
            Text = "Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(260, 150);

            ResolutionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ResolutionComboBox.SetBounds(10, 10, 240, 24);
            // The Setting structs themselves become the items, and the list shows each through its
            // ToString, for example "1280 x 720 @ 60 Hz".
            foreach (var setting in Settings) ResolutionComboBox.Items.Add(setting);
            // Index 3 of Settings is 1280 x 720, which is the default resolution.
            ResolutionComboBox.SelectedIndex = 3;

            AspectComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            AspectComboBox.SetBounds(10, 40, 240, 24);
            foreach (var aspect in Aspects) AspectComboBox.Items.Add(aspect.Width + ":" + aspect.Height);
            // Index 0 of Aspects is 16:9, which is the default aspect ratio.
            AspectComboBox.SelectedIndex = 0;

            VSyncButton.Text = "VSync";
            VSyncButton.SetBounds(10, 70, 110, 24);
            FullscreenButton.Text = "Fullscreen";
            FullscreenButton.SetBounds(130, 70, 120, 24);

            // Setting DialogResult on a button makes a click close a modal dialog with that
            // result. AcceptButton and CancelButton map the Enter and Escape keys to these same
            // buttons.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            ok.SetBounds(90, 110, 75, 28);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(175, 110, 75, 28);
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] { ResolutionComboBox, AspectComboBox, VSyncButton, FullscreenButton, ok, cancel });
        }
    }
}
