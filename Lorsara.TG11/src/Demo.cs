/*
 * Sets up the window, graphics device, music and sync-track device, then drives a per-frame loop.
 * Each frame, time is read from the music stream, sync tracks are sampled at the current row, the
 * camera is placed, and the subclass's Update and Draw run before the frame is presented. State is
 * shared through static fields, so parts and helpers read Camera, Time, Row and tracks through
 * Demo without a reference to the instance. The constructor must run before Run or GetFloat,
 * because it creates the Rocket device that every track lookup goes through.
 */
using System;
using System.Linq;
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
    abstract class Demo
    {
        /// <summary>
        /// Shared camera that UpdateCamera rewrites each frame; parts read its View and Projection
        /// from here.
        /// </summary>
        static public Camera Camera = new Camera();
        static public bool ReleaseMode = true;
        static public string Name = "Demo";
        static public DotRocket.Device Rocket;
        /// <summary>
        /// Twenty-four camera splines, each built with its own index; UpdateCamera picks one by the
        /// Cam track, and Run loads them all before the subclass's Load.
        /// </summary>
        static public DemoCameraSpline[] Splines = new DemoCameraSpline[]
        {
            new DemoCameraSpline(0), new DemoCameraSpline(1), new DemoCameraSpline(2), new DemoCameraSpline(3),
            new DemoCameraSpline(4), new DemoCameraSpline(5), new DemoCameraSpline(6), new DemoCameraSpline(7),
            new DemoCameraSpline(8), new DemoCameraSpline(9), new DemoCameraSpline(10), new DemoCameraSpline(11),
            new DemoCameraSpline(12), new DemoCameraSpline(13), new DemoCameraSpline(14), new DemoCameraSpline(15),
            new DemoCameraSpline(16), new DemoCameraSpline(17), new DemoCameraSpline(18), new DemoCameraSpline(19),
            new DemoCameraSpline(20), new DemoCameraSpline(21), new DemoCameraSpline(22), new DemoCameraSpline(23)
        };
        static public Demo Singleton;
        static public Form Window;
        static public Lorsara.Frontend4.Device Device;
        static public bool ResetButtonDown = false;
        static public bool VSync = false;
        static public bool Fullscreen = false;
        static public int Frequency = 60;
        static public System.Drawing.Size Resolution = new System.Drawing.Size(1280, 720);
        static public System.Drawing.Size WindowResolution = new System.Drawing.Size(1280, 720);
        /// <summary>
        /// Both aspects default to 16:9; Run replaces MonitorAspect with the chosen display's
        /// aspect and compares it to DemoAspect to build Ratio.
        /// </summary>
        static public float MonitorAspect = 1920.0f / 1080.0f;
        static public float DemoAspect = 1280.0f / 720.0f;
        static public int MultiSamples = 1;
        /// <summary>
        /// Its playback position is the demo clock: each frame Time is read from it, and SetRow
        /// seeks it.
        /// </summary>
        static public Stream MusicStream;
        static public string MusicFile = "data/soundtrack.mp3";
        static public bool Running = true;
        
        static public double UpdateFrequency = 100;
        static public double LastTime = 0.0;
        static public double Time = 0.0;
        static public double DeltaTime = 0.0;

        /// <summary>
        /// With 68 beats per minute and 8 rows per beat there are 544 rows a minute, so
        /// RowsPerSecond is about 9.07 and at Time 10 s Row is about 90.7.
        /// </summary>
        static public double BeatsPerMinute = 68;
        static public double RowsPerBeat = 8;
        static public double RowsPerMinute { get { return BeatsPerMinute * RowsPerBeat; } }
        static public double RowsPerSecond { get { return RowsPerMinute / 60.0; } }
        static public double Row { get { return Time * RowsPerSecond; } }
    
        /// <summary>
        /// Viewport holds the drawn area in window pixels as left, top, right, bottom, computed in
        /// Run.
        /// </summary>
        static public VM.Vector4 Viewport;
        static public VM.Vector2 Ratio;

        /// <summary>
        /// Places Camera either from a spline or from orbit tracks; the Cam value is truncated, so
        /// 2.9 selects spline 2 and anything below 1 uses the manual orbit.
        /// </summary>
        static public void UpdateCamera()
        {
            int cameraIndex = (int)GetFloat("Cam");

            if (cameraIndex > 0)
            {
                // Indices above 23 clamp to the last spline; the chosen spline is sampled at the
                // current fractional row.
                Splines[Math.Max(0, Math.Min(Demo.Splines.Length - 1, cameraIndex))].Sample(Demo.Row).SetToCamera();
            }
            else
            {
                float cx = GetFloat("CamX");
                float cy = GetFloat("CamY");
                float cz = GetFloat("CamZ");

                float distance = GetFloat("Distance");
                float turn = GetFloat("Turn");
                float pitch = GetFloat("Pitch");
                float roll = GetFloat("Roll");
                float fov = GetFloat("Fov");

                // Builds the orbit rotation from pitch about Y, then turn about Z, then roll about
                // the X axis as already rotated by the first two, all given in degrees.
                VM.Quaternion q = VM.Quaternion.RotationAxis(new VM.Vector3(0.0f, 1.0f, 0.0f), VM.MathExtended.DegreesToRadians(pitch));
                q *= VM.Quaternion.RotationAxis(new VM.Vector3(0.0f, 0.0f, 1.0f), VM.MathExtended.DegreesToRadians(turn));
                q *= VM.Quaternion.RotationAxis(VM.Vector3.Transform(new VM.Vector3(1.0f, 0.0f, 0.0f), q), VM.MathExtended.DegreesToRadians(roll));

                // The camera sits Distance along the rotated X axis from the center and looks back
                // at it; with all angles 0, center at the origin and Distance 10, it sits at
                // (10,0,0) with Up (0,0,1).
                VM.Vector3 direction = VM.Vector3.Transform(new VM.Vector3(1.0f, 0.0f, 0.0f), q);
                VM.Vector3 center = new VM.Vector3(cx, cy, cz);
                Camera.Position = center + direction * distance;
                Camera.Target = center;
                Camera.Up = VM.Vector3.Transform(new VM.Vector3(0.0f, 0.0f, 1.0f), q);
                Camera.FOV = fov;
            }
        }

        private double lastFpsUpdate = 0.0;
        double realLastTime = 0.0;
        double realTime = 0.0;
        int frameCount = 0;

        /// <summary>
        /// Wall-clock stopwatch used for the frame step and the FPS display, not for animation
        /// time.
        /// </summary>
        System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
        public abstract void Load();
        public abstract void Update();
        public abstract void Draw();

        /// <summary>
        /// Managed heap size at the last FPS report; the difference to the next report is shown as
        /// the leak rate.
        /// </summary>
        long lastMem = GC.GetTotalMemory(false);
        /// <summary>
        /// Creates the sync device that reads tracks from data/sync/ and registers this instance as
        /// Singleton; nothing is shown until Run.
        /// </summary>
        public Demo(string name, bool releaseMode, bool configDialog)
        {
            Rocket = new PlayerDevice("data/sync/");

            ReleaseMode = releaseMode;
            Name = name;
            Singleton = this;
            showConfigDialog = configDialog;
        }

        void formClosed(object sender, FormClosedEventArgs e)
        {
            Running = false;
        }

        /// <summary>
        /// Escape closes the window, which clears Running through the FormClosed handlers; R sets
        /// ResetButtonDown and F clears it.
        /// </summary>
        void keyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                Window.Close();
            if (e.KeyCode == Keys.R)
                ResetButtonDown = true;
            if (e.KeyCode == Keys.F)
                ResetButtonDown = false;
        }

        bool showConfigDialog;
        /// <summary>
        /// Shows the configuration dialog and returns at once if it is cancelled; otherwise builds
        /// the window and device from the chosen settings, loads splines and content, starts the
        /// music and hands a per-frame callback to Mainloop. Any exception during setup is reported
        /// in a message box.
        /// </summary>
        public void Run(string syncHost = "127.0.0.1")
        {
            try
            {
                var cd = new ConfigDialog();
                cd.StartPosition = FormStartPosition.CenterScreen;
                if (cd.ShowDialog() == DialogResult.Cancel)
                    return;

                // Resolution and refresh rate come from the same ConfigDialog.Settings entry
                // selected in the combo box.
                WindowResolution = ConfigDialog.Settings[cd.ResolutionComboBox.SelectedIndex].Resolution;
                Frequency = ConfigDialog.Settings[cd.ResolutionComboBox.SelectedIndex].Frequency;

                VSync = cd.VSyncButton.Checked;
                Fullscreen = cd.FullscreenButton.Checked;

                Window = new Form();
                Window.Text = Name;
                Window.Icon = new System.Drawing.Icon("data/lorsara_64px.ico");
                Window.ClientSize = WindowResolution;
                Window.StartPosition = FormStartPosition.CenterScreen;
                // In fullscreen the monitor aspect comes from the aspect chosen in the dialog;
                // windowed, it is the client area's own width over height.
                if (Fullscreen)
                {
                    Window.FormBorderStyle = FormBorderStyle.None;
                    MonitorAspect = (float)ConfigDialog.Aspects[cd.AspectComboBox.SelectedIndex].Width / ConfigDialog.Aspects[cd.AspectComboBox.SelectedIndex].Height;
                }
                else
                    MonitorAspect = (float)WindowResolution.Width / WindowResolution.Height;

                // The device is created on the window handle, so the window must exist first.
                Device = new Lorsara.Frontend4.Device(Window.Handle, Fullscreen, Frequency, MultiSamples, 1);
                Window.FormClosed += new FormClosedEventHandler(formClosed);
                Window.KeyDown += new KeyEventHandler(keyDown);
                Window.FormClosed += new FormClosedEventHandler(Window_FormClosed);

                Window.Show();

                // Ratio scales the drawn area so the demo keeps its 16:9 look. With a 4:3 monitor,
                // Y is 1.333/1.778 = 0.75, which gives letterbox bars above and below.
                Ratio = new VM.Vector2(1.0f, MonitorAspect / DemoAspect);

                // A display wider than 16:9 gives Y above 1; then X shrinks instead and Y is
                // pinned to 1, leaving bars at the sides. For 21:9, Y is 2.333/1.778 = 1.3125, so
                // X becomes about 0.762.
                if (Ratio.Y > 1.0f)
                {
                    Ratio.X /= Ratio.Y;
                    Ratio.Y = 1.0f;
                }

                // Drawn area in pixels: a 1280x720 window with X 0.762 gives 975x720, and the 4:3
                // case gives 1280x540.
                Resolution = new System.Drawing.Size((int)(Ratio.X * WindowResolution.Width), (int)(Ratio.Y * WindowResolution.Height));

                // Centers the drawn area using integer division, so 975 wide gives left 152 and
                // right 1127, and 540 high gives top 90 and bottom 630.
                Viewport.X = (WindowResolution.Width - Resolution.Width) / 2;
                Viewport.Y = (WindowResolution.Height - Resolution.Height) / 2;
                Viewport.Z = Viewport.X + Resolution.Width;
                Viewport.W = Viewport.Y + Resolution.Height;

                // Splines and content load before music playback and the stopwatch start, so
                // loading time is counted in neither clock.
                for (int i = 0; i < Splines.Length; i++)
                    Splines[i].Load();

                Load();

                Bass.Init(1, 44100, 0u, Window.Handle, IntPtr.Zero);
                MusicStream = Bass.LoadStream(MusicFile, 0, 0, 0u);
                MusicStream.Play(true);

                timer.Start();

                // Resets the FPS and memory counters so the first report covers only the running
                // loop.
                lastFpsUpdate = 0.0;
                realLastTime = 0.0;
                realTime = 0.0;
                lastMem = GC.GetTotalMemory(false);

                Mainloop.Run(Window, new U.RenderFrameMethod(() =>
                {
                    try
                    {
                        // Time and LastTime follow the music position while realTime comes from
                        // the stopwatch; DeltaTime ends up as the stopwatch step between frames.
                        LastTime = Time;
                        realLastTime = realTime;
                        realTime = (double)timer.ElapsedTicks / System.Diagnostics.Stopwatch.Frequency;
                        Time = MusicStream.GetTime();
                        DeltaTime = Time - LastTime;
                        DeltaTime = realTime - realLastTime;
                        // Near and far planes are refreshed from the ZNear and ZFar tracks before
                        // the camera update.
                        Camera.ZFar = GetFloat("ZFar");
                        Camera.ZNear = GetFloat("ZNear");
                        UpdateCamera();

                        // The sync device is given the current row truncated to an integer.
                        Rocket.Update((int)Row);

                        Update();
                        Draw();

                        frameCount++;
                        // After more than a second, the title shows frames per elapsed time; 120
                        // frames over 1.01 s gives 118.8 FPS and 8.4 ms per frame.
                        if (realTime - lastFpsUpdate > 1.0)
                        {
                            double fps = frameCount / (realTime - lastFpsUpdate);

                            long mem = GC.GetTotalMemory(false);
                            Window.Text = "FPS: " + fps.ToString("0.0") + " (" + (1000.0 / fps).ToString("0.0") + "ms), Mem used: " + mem + ", Mem leak rate: " + (mem - lastMem);
                            lastMem = mem;

                            lastFpsUpdate = realTime;
                            frameCount = 0;

                        }
                        Demo.Device.Present(VSync);
                        // A forced generation-0 collection runs after every present.
                        GC.Collect(0, GCCollectionMode.Forced);
                    }
                    catch (Exception ex)
                    {
                        // A failing frame is reported once, then the demo stops by clearing
                        // Running and closing the window.
                        MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Running = false;
                        Window.Close();
                    }
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Window_FormClosed(object sender, FormClosedEventArgs e)
        {
            Running = false;
        }

        /// <summary>
        /// The fixed seed 2 makes Rand return the same sequence on every run.
        /// </summary>
        static Random rnd = new Random(2);
        static public float Rand()
        {
            return (float)rnd.NextDouble();
        }

        static bool isPlaying = true;
        /// <summary>
        /// Toggles playback on each call; isPlaying holds the new state that IsPlaying reports.
        /// </summary>
        static public void Pause(int row)
        {
            isPlaying = !isPlaying;
            if (isPlaying)
                MusicStream.Play(false);
            else
                MusicStream.Pause();
        }

        /// <summary>
        /// Seeks the music to a row, which moves the whole demo because Time is read back from the
        /// stream each frame. Row 90 maps to 90/9.07, about 9.93 s; negative rows clamp to 0.
        /// </summary>
        static public void SetRow(int row)
        {
            Time = row / RowsPerSecond;
            if (Time < 0.0)
                Time = 0.0;
            MusicStream.SetTime(Time);
        }

        static public bool IsPlaying()
        {
            return isPlaying;
        }

        /// <summary>
        /// Samples the named track at the fractional row, the same value as Row, rather than the
        /// truncated row given to Rocket.Update.
        /// </summary>
        static public float GetFloat(string trackName)
        {
            return Rocket.GetTrack(trackName).GetValue(Time * RowsPerSecond);
        }
    }

    public static class DrawCallHelpers
    {
        /// <summary>
        /// Sets a draw-call parameter from the sync track of the same name, so the track and the
        /// shader parameter must share that name.
        /// </summary>
        static public void MapFloat(this DrawCall dc, string parameterName)
        {
            dc.Set(parameterName, Demo.GetFloat(parameterName));
        }
    }
}
