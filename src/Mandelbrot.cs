using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;

namespace MandelbrotMP
{
    public class Mandelbrot : Form
    {
        /// <summary>
        /// Renders one image in a single call from the source text. The returned text is put in
        /// front of the window title.
        /// </summary>
        [DllImport("MandelbrotMPOpenCLGPU.dll", EntryPoint = "MSGPUImage", CallingConvention = CallingConvention.StdCall)]
        public static extern String MSGPUImage(
        string srccode, // pointer to the string with the openCL source code
        bool log, // Log information?
        int w, // Width of the image X
        int h, // Height of the image Y
        double xn, // Lower left corner of visualized window in Real axis
        double yn, // Lower left corner of visualized window in Imaginary axis
        double wn, // Width of Real axis in the window
        double hn, // Height of Imaginary axis in the window
        int it, // Iterations to apply in the algorithm for each pixel
        int r, // Radius to determine the convergence of the algorithm
        int colorscnt, // The count of colors in the colors table
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] colors, // pointer to the colors table
        IntPtr image // pointer to the memory to store the image
        );

        /// <summary>
        /// Same native entry point as MSGPUImage; only the image buffer is declared as a managed
        /// int array instead of a raw pointer.
        /// </summary>
        [DllImport("MandelbrotMPOpenCLGPU.dll", EntryPoint = "MSGPUImage", CallingConvention = CallingConvention.StdCall)]
        public static extern String MSGPUImage2(
        string srccode,
        bool log, // Log information?
        int w, // Width of the image X
        int h, // Height of the image Y
        double xn, // Lower left corner of visualized window in Real axis
        double yn, // Lower left corner of visualized window in Imaginary axis
        double wn, // Width of Real axis in the window
        double hn, // Height of Imaginary axis in the window       
        int it, // Iterations to apply in the algorithm for each pixel
        int r, // Radius to determine the convergence of the algorithm
        int colorscnt, // The count of colors in the colors table
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] colors, // pointer to the colors table
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] image // pointer to the memory to store the image
        );

        /// <summary>
        /// Sets up the GPU context in cdata once for a run of frames. The caller treats a non-empty
        /// return as an error. MSGPUFrame reuses the context and MSGPURelease frees it.
        /// </summary>
        [DllImport("MandelbrotMPOpenCLGPU.dll", EntryPoint = "MSGPUPrepare", CallingConvention = CallingConvention.StdCall)]
        public static extern String MSGPUPrepare(
             string srccode, // pointer to the string with the openCL source code
             bool log, // Log information?
             int w, // Width of the image X
             int h, // Height of the image Y
             int colorscnt, // The count of colors in the colors table
             [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] colors, // pointer to the colors table
             ref ContextData cdata
            );

        /// <summary>
        /// Draws one frame with a context already filled by MSGPUPrepare, so no source code is
        /// passed. color0 receives colors[0].
        /// </summary>
        [DllImport("MandelbrotMPOpenCLGPU.dll", EntryPoint = "MSGPUFrame", CallingConvention = CallingConvention.StdCall)]
        public static extern String MSGPUFrame(
            bool log, // Log information?
            int w, // Width of the image X
            int h, // Height of the image Y
            double xn, // Lower left corner of visualized window in Real axis
            double yn, // Lower left corner of visualized window in Imaginary axis
            double wn, // Width of Real axis in the window
            double hn, // Height of Imaginary axis in the window
            int it, // Iterations to apply in the algorithm for each pixel
            int r, // Radius to determine the convergence of the algorithm
            int color0, // Color for the range 0..256 of it's
            int colorscnt, // The count of colors in the colors table
            IntPtr image, // pointer to the memory to store the image
            ref ContextData cdata

            );

        [DllImport("MandelbrotMPOpenCLGPU.dll", EntryPoint = "MSGPURelease", CallingConvention = CallingConvention.StdCall)]
        public static extern String MSGPURelease(
                bool log, // Log information?
            ref ContextData cdata
            );

        /// <summary>
        /// Opaque native handles filled by MSGPUPrepare and passed back by ref for each frame and
        /// on release. Field order and count must match the native struct; managed code never reads
        /// them.
        /// </summary>
        public struct ContextData
        {
            IntPtr kernel, program, cmdQueue, imgBuffer, colorBuffer, gpuDevice, context;
        }
        internal struct RectangleD
        {
            internal double X;
            internal double Y;
            internal double Width;
            internal double Height;

            internal RectangleD(double x, double y, double w, double h)
            {
                X = x;
                Y = y;
                Width = w;
                Height = h;
            }
        }

        /// <summary>
        /// Length of the colour table. SetColors builds seven ramps of 255 steps after index 0,
        /// ending at index 1785 with green at 255. A longer table would push a channel past 255,
        /// and Color.FromArgb would throw.
        /// </summary>
        const int cmaxit = 1786;
        int _multit = 1;
        int[] _colors = new int[cmaxit];

        int _processes = 1;
        Size _sizeMBP;
        double _xc = -2.3;
        double _yc = -1.1;
        /// <summary>
        /// Compared with the squared magnitude of z, so 10000 stops iterating once |z| exceeds 100.
        /// </summary>
        int _radius = 10000;
        /// <summary>
        /// View window in the complex plane. X, Y is the lower-left corner and Y grows upward, so
        /// drawing starts from row Y + Height.
        /// </summary>
        RectangleD _MBSetRect;
        /// <summary>
        /// -1 means no algorithm has been chosen yet. PaintMBSet then draws nothing, so size
        /// changes before the first choice leave the picture empty.
        /// </summary>
        int _method = -1;
        bool _log = false;
        bool _saveTime = false;
        /// <summary>
        /// Set while TravelMBSet draws its frames on a pool thread. The wheel and a double-click are
        /// ignored then, so the view and the GPU context stay those of the run.
        /// </summary>
        bool _travelling = false;
        ContextData _context;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pbMandelbrot;
        private System.Windows.Forms.SaveFileDialog sfDlg;

        public Mandelbrot()
        {
            InitializeComponent();

            SetColors();

            // Sums physical cores over every processor WMI returns, so all sockets are counted.
            int pc = 0;
            foreach (ManagementBaseObject item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
            {
                pc += int.Parse(item["NumberOfCores"].ToString());
            }

            _processes = 2 * pc;

            // Keeps pixels square: the real axis spans 4 and the imaginary span follows the aspect
            // ratio. For example, 800x450 gives 4 by 2.25.
            double relwh = (double)pbMandelbrot.Width / pbMandelbrot.Height;
            _MBSetRect = new RectangleD(-2.3, -1.1, 4, 4 / relwh);
            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.Mandelbrot_MouseWheel);
        }

        /// <summary>
        /// Index 0 is black, then the ramps run in order: red up, green up, red down, blue up,
        /// green down, red up, green up to white. Each channel argument must stay in 0..255.
        /// </summary>
        private void SetColors()
        {
            for (int i = 0; i < _colors.Length; i++)
            {
                if (i <= 255)
                {
                    _colors[i] = Color.FromArgb(i, 0, 0).ToArgb();
                }
                else if (i <= 510)
                {
                    _colors[i] = Color.FromArgb(255, i - 255, 0).ToArgb();
                }
                else if (i <= 765)
                {
                    _colors[i] = Color.FromArgb(255 - (i - 510), 255, 0).ToArgb();
                }
                else if (i <= 1020)
                {
                    _colors[i] = Color.FromArgb(0, 255, i - 765).ToArgb();
                }
                else if (i <= 1275)
                {
                    _colors[i] = Color.FromArgb(0, 255 - (i - 1020), 255).ToArgb();
                }
                else if (i <= 1530)
                {
                    _colors[i] = Color.FromArgb(i - 1275, 0, 255).ToArgb();
                }
                else
                {
                    _colors[i] = Color.FromArgb(255, i - 1530, 255).ToArgb();
                }
            }
        }

        private void PaintMBSet()
        {
            try
            {
                switch (_method)
                {
                    case 1:
                        MSingle(cmaxit * _multit, _radius, _colors, 0);
                        break;
                    case 2:
                        // Methods 2 and 3 pass the full pixel count or the row count as the batch
                        // size, so each renders in one Parallel.For pass.
                        MParallel(pbMandelbrot.Width * pbMandelbrot.Height, cmaxit * _multit, _radius, _colors, 0);
                        break;
                    case 3:
                        MParallel2(pbMandelbrot.Height, cmaxit * _multit, _radius, _colors, 0);
                        break;
                    case 4:
                        MOCLGPU(cmaxit * _multit, _radius, _colors, 0);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private Task<double> PaintMBSetFrame(int frame)
        {
            // Runs on a pool thread. Each render method waits in Invoke until the UI thread has
            // shown the frame before returning its time.
            return Task.Run(() =>
            {
                double tm;
                switch (_method)
                {
                    case 1:
                        tm = MSingle(cmaxit * _multit, _radius, _colors, frame);
                        break;
                    case 2:
                        tm = MParallel(pbMandelbrot.Width * pbMandelbrot.Height, cmaxit * _multit, _radius, _colors, 0);
                        break;
                    case 3:
                        tm = MParallel2(pbMandelbrot.Height, cmaxit * _multit, _radius, _colors, 0);
                        break;
                    case 4:
                        tm = MOCLGPUFrame(cmaxit * _multit, _radius, _colors, frame);
                        break;
                    default:
                        tm = 0;
                        break;
                }

                return tm;
            });
        }

        private async Task TravelMBSet()
        {
            double xc = this._xc;
            double yc = this._yc;
            double relwh = (double)pbMandelbrot.Width / pbMandelbrot.Height;
            // Starts centred on (xc, yc) with a real span of 4, whatever view was shown before.
            _MBSetRect = new RectangleD(xc - 2, yc - 2 / relwh, 4, 4 / relwh);

            int zoom = 100;
            List<double> ms = new List<double>();
            // Until the last frame is drawn the picture keeps its size; a resize in between is laid
            // out, and so redrawn, after it.
            _travelling = true;
            SuspendLayout();
            while (zoom > 0)
            {
                // Frames are awaited one by one, so _MBSetRect changes only between frames. Frame
                // numbers run 1..100.
                ms.Add(await PaintMBSetFrame(101 - zoom));
                // Each step keeps the centre at (xc, yc) and shrinks both spans to 80%. The last
                // frame drawn has a real span of 4 * 0.8^99, about 1e-9.
                double nw = _MBSetRect.Width * 0.8;
                double nh = _MBSetRect.Height * 0.8;
                _MBSetRect = new RectangleD(xc - nw / 2, yc - nh / 2, nw, nh);
                zoom--;
            }
            ResumeLayout();
            _travelling = false;

            if (_saveTime && sfDlg.ShowDialog() == DialogResult.OK)
            {
                StreamWriter wr = null;
                try
                {
                    wr = new StreamWriter(sfDlg.FileName);
                    foreach (double m in ms)
                    {
                        // Fixed-point with two decimals under the "en" culture, so the decimal
                        // point is always '.', with one time per line.
                        wr.WriteLine(m.ToString("F", System.Globalization.CultureInfo.CreateSpecificCulture("en")));
                    }
                }
                catch (Exception exx)
                {
                    MessageBox.Show(exx.Message);
                }
                finally
                {
                    wr?.Close();
                }
            }
        }
        /// <summary>
        /// Copies width*height ints straight into Scan0. This holds only because 32bpp rows carry
        /// no padding, so the stride is width*4. The array must hold exactly one int per pixel,
        /// row-major, top row first.
        /// </summary>
        private Bitmap CreateBitmap(int[] bmpdata, int frame)
        {
            BitmapData bmpdatat = null;
            Bitmap bmp = new Bitmap(_sizeMBP.Width, _sizeMBP.Height);
            try
            {
                bmpdatat = bmp.LockBits(new Rectangle(0, 0, _sizeMBP.Width, _sizeMBP.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                Marshal.Copy(bmpdata, 0, bmpdatat.Scan0, _sizeMBP.Width * _sizeMBP.Height);
                bmp.UnlockBits(bmpdatat);
                // Cleared so the finally block does not unlock the bitmap a second time.
                bmpdatat = null;
                return bmp;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
            finally
            {
                if (bmpdatat != null) bmp.UnlockBits(bmpdatat);
            }
        }

        /// <summary>
        /// Single-threaded scan in row-major order from the top-left pixel. Pixels that never
        /// exceed the radius within it iterations keep _colors[0].
        /// </summary>
        private double MSingle(int it, int r, int[] colors, int frame)
        {

            DateTime ini = DateTime.Now;
            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);
            // Render Points definition
            int[] rp = new int[w * h];
            // While for the render points
            int rx = 0, rp_length = 0;
            // Rectanble steps
            double dx = _MBSetRect.Width / w;
            double dy = _MBSetRect.Height / h;
            // Start corner
            double xn = _MBSetRect.X;
            // Top edge: pixel row 0 holds the largest imaginary value, so yn drops by dy per row.
            double yn = _MBSetRect.Y + _MBSetRect.Height;

            // This equals _multit when it is cmaxit * _multit, so each colour covers _multit
            // iterations and j / rcol stays below colors.Length. For example, with _multit 3 an
            // escape at j 10 picks colour index 3.
            int rcol = it / colors.Length;

            while (rp_length < rp.Length)
            {
                // starting point
                double Zr = 0, Zi = 0;
                // Color for 0 cycles
                rp[rp_length] = _colors[0];

                // Radius analisys
                for (int j = 0; j < it; j++)
                {
                    // Real part
                    double Zrn = Zr * Zr - Zi * Zi + xn;
                    // Imaginary part
                    double Zin = 2 * Zr * Zi + yn;

                    Zr = Zrn;
                    Zi = Zin;

                    // Radius 
                    if (Zrn * Zrn + Zin * Zin > r)
                    {
                        rp[rp_length] = colors[j / rcol];
                        break;
                    }


                } // Radius for (j=0...it)

                rp_length++;
                rx++;
                // Next point
                xn += dx;
                // If end ->  next line
                if (rx >= w)
                {
                    xn = _MBSetRect.X;
                    rx = 0;
                    yn -= dy;
                }


            } // while for render points
            // Measured before the bitmap is built, so the returned time covers only the iteration.
            TimeSpan tm = DateTime.Now - ini;
            // Hands the image and title update to the UI thread and waits for them to finish. The
            // bitmap shown until now is disposed once the new one is in place.
            Invoke(new Action(() =>
            {
                using (pbMandelbrot.Image) pbMandelbrot.Image = CreateBitmap(rp, frame);
                Text = string.Format("Total time: {0} ms", (int)tm.TotalMilliseconds);
            }));


            return tm.TotalMilliseconds;
        }

        /// <summary>
        /// Renders pixels in batches of procs, one Parallel.For per batch. Each iteration writes
        /// only its own index, so rp needs no lock. rp_length is read inside the loop but changed
        /// only between batches.
        /// </summary>
        private double MParallel(int procs, int it, int r, int[] colors, int frame)
        {
            DateTime ini = DateTime.Now;

            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);
            // Render Points definition
            int[] rp = new int[w * h];
            // While for the render points
            int rp_length = 0;

            // Rectanble steps
            double dx = _MBSetRect.Width / w;
            double dy = _MBSetRect.Height / h;
            // Start corner
            double xn = _MBSetRect.X;
            double yn = _MBSetRect.Y + _MBSetRect.Height;

            int rcol = it / colors.Length;


            // render points
            while (rp_length < rp.Length)
            {
                // Clamps the last batch to the pixels left.
                int pc = Math.Min(procs, rp.Length - rp_length);
                Parallel.For(0, pc, (ip) =>
                {
                    int ds = rp_length + ip;
                    // Position of the radial point
                    double x = xn + ((ds) % w) * dx;
                    double y = yn - ((ds) / w) * dy;

                    // starting point
                    double Zr = 0, Zi = 0;
                    // A color for the 0 iteration
                    rp[ds] = _colors[0];

                    // Radius analisys                      
                    for (int j = 0; j < it; j++)
                    {
                        // Real part
                        double rpr = Zr * Zr - Zi * Zi + x;
                        // Imaginary part
                        double rpi = 2 * Zr * Zi + y;

                        Zr = rpr;
                        Zi = rpi;

                        // Radius 
                        if (rpr * rpr + rpi * rpi > r)
                        {
                            rp[ds] = colors[j / rcol];
                            break;
                        }


                    } // Radius for (j=0...it)

                });

                rp_length += pc;
            }

            TimeSpan tm = DateTime.Now - ini;
            Invoke(new Action(() =>
            {
                using (pbMandelbrot.Image) pbMandelbrot.Image = CreateBitmap(rp, frame);
                Text = string.Format("Total time: {0} ms", (int)tm.TotalMilliseconds);
            }));

            return tm.TotalMilliseconds;
        }

        /// <summary>
        /// Renders batches of procs full rows at once. Iteration l owns row l of the batch, so
        /// writes never overlap. procs must be positive, or no row is added and the loop never
        /// ends.
        /// </summary>
        private double MParallel2(int procs, int it, int r, int[] colors, int frame)
        {
            DateTime ini = DateTime.Now;

            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);
            // Render Points definition
            int[] rp = new int[w * h];
            // While for the render points
            int rp_length = 0;

            // Rectanble steps
            double dx = _MBSetRect.Width / w;
            double dy = _MBSetRect.Height / h;
            // Start corner
            double yn = _MBSetRect.Y + _MBSetRect.Height;

            int rem = h;
            int rcol = it / colors.Length;

            while (rp_length < rp.Length)
            {
                // For example, h 450 with procs 8 gives 56 batches of 8 and a last batch of 2.
                int rw = Math.Min(rem, procs);
                Parallel.For(0, rw, (l) =>
                {
                    double xn = _MBSetRect.X;
                    double y = yn - dy * l;

                    for (int j = 0; j < w; j++)
                    {
                        double Zr = 0, Zi = 0;

                        rp[rp_length + j + l * w] = _colors[0];

                        // Radius analisys
                        for (int t = 0; t < it; t++)
                        {

                            // Real part
                            double rpr = Zr * Zr - Zi * Zi + xn;
                            // Imaginary part
                            double rpi = 2 * Zr * Zi + y;

                            Zr = rpr;
                            Zi = rpi;

                            // Radius 
                            if (rpr * rpr + rpi * rpi > r)
                            {
                                rp[rp_length + j + l * w] = colors[t / rcol];
                                break;
                            }


                        } // Radius for (t=0...it)                                
                        xn += dx;
                    }
                });

                rp_length += rw * w;
                // Moves the top edge past the rows just drawn.
                yn -= dy * rw;
                rem -= rw;
            }

            TimeSpan tm = DateTime.Now - ini;
            Invoke(new Action(() =>
            {
                using (pbMandelbrot.Image) pbMandelbrot.Image = CreateBitmap(rp, frame);
                Text = string.Format("Total time: {0} ms", (int)tm.TotalMilliseconds);
            }));

            return tm.TotalMilliseconds;

        }

        /// <summary>
        /// Reads the kernel source from MandelbrotKernel2.src in the working directory on every
        /// call. A missing file throws out of this method, and PaintMBSet shows the message.
        /// </summary>
        private double MOCLGPU(int it, int r, int[] colors, int frame)
        {
            DateTime ini = DateTime.Now;
            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);

            string srccode = "";
            StreamReader reader = null;
            try
            {
                reader = new StreamReader("MandelbrotKernel2.src");
                srccode = reader.ReadToEnd();
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            string err = "";
            BitmapData bmpdata = null;
            Bitmap bmp = new Bitmap(_sizeMBP.Width, _sizeMBP.Height);
            try
            {
                // The native call writes straight into the locked bitmap memory, which must stay
                // locked until it returns.
                bmpdata = bmp.LockBits(new Rectangle(0, 0, _sizeMBP.Width, _sizeMBP.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                // The imaginary coordinate passed is the top edge, the same start row the CPU
                // methods use.
                err = MSGPUImage(srccode, _log, pbMandelbrot.Width, pbMandelbrot.Height, _MBSetRect.X, _MBSetRect.Y + _MBSetRect.Height, _MBSetRect.Width, _MBSetRect.Height, it, r, colors.Length, colors, bmpdata.Scan0);
                bmp.UnlockBits(bmpdata);
                bmpdata = null;
                TimeSpan tm = DateTime.Now - ini;
                Invoke(new Action(() =>
                {
                    using (pbMandelbrot.Image) pbMandelbrot.Image = bmp;
                    Text = string.Format(err + " Total time: {0} ms", (int)tm.TotalMilliseconds);
                }));

                return tm.TotalMilliseconds;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return 0;
            }
            finally
            {
                if (bmpdata != null) bmp.UnlockBits(bmpdata);
            }
        }

        /// <summary>
        /// Builds a fresh context for the current picture box size and colour table. The handles
        /// stay in _context until MSGPURelease.
        /// </summary>
        private String MOCLGPUPrepare(int[] colors)
        {
            string srccode = "";
            StreamReader reader = null;
            try
            {
                reader = new StreamReader("MandelbrotKernel2.src");
                srccode = reader.ReadToEnd();
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            _context = new ContextData();

            return MSGPUPrepare(srccode, _log, pbMandelbrot.Width, pbMandelbrot.Height, colors.Length, colors,ref _context);
        }

        /// <summary>
        /// Needs a successful MOCLGPUPrepare first and no MSGPURelease since. Only the view and
        /// iteration values change per frame.
        /// </summary>
        private double MOCLGPUFrame(int it, int r, int[] colors, int frame)
        {
            DateTime ini = DateTime.Now;
            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);

            string err = "";
            BitmapData bmpdata = null;
            Bitmap bmp = new Bitmap(_sizeMBP.Width, _sizeMBP.Height);
            try
            {
                bmpdata = bmp.LockBits(new Rectangle(0, 0, _sizeMBP.Width, _sizeMBP.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                err = MSGPUFrame(_log, pbMandelbrot.Width, pbMandelbrot.Height, _MBSetRect.X, _MBSetRect.Y + _MBSetRect.Height, _MBSetRect.Width, 
                    _MBSetRect.Height, it, r, colors[0], colors.Length, bmpdata.Scan0,ref _context);
                bmp.UnlockBits(bmpdata);
                bmpdata = null;
                TimeSpan tm = DateTime.Now - ini;
                Invoke(new Action(() =>
                {
                    using (pbMandelbrot.Image) pbMandelbrot.Image = bmp;
                    Text = string.Format(err + " Total time: {0} ms", (int)tm.TotalMilliseconds);
                }));

                return tm.TotalMilliseconds;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Returns 0 on failure, so a failed frame appears as 0 in the saved times.
                return 0;
            }
            finally
            {
                if (bmpdata != null) bmp.UnlockBits(bmpdata);
            }
        }

        #region Events

        /// <summary>
        /// Maps the cursor to the complex plane, flipping Y because pixel rows grow downward while
        /// the imaginary axis grows upward.
        /// </summary>
        public void Mandelbrot_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_travelling) return;
            // Size of visualization
            int w = pbMandelbrot.Width;
            int h = pbMandelbrot.Height;
            _sizeMBP = new Size(w, h);

            double DX = _MBSetRect.Width / w;
            double DY = _MBSetRect.Height / h;

            double X = _MBSetRect.X + e.X * DX;
            double Y = _MBSetRect.Y + ((h - e.Y) * DY);

            // Integer math: one notch (delta 120 with the usual MouseWheelScrollDelta) gives 2,
            // and two notches in one event give 4. Less than a notch, as a touchpad sends, counts
            // as one.
            int wheelg = Math.Max(2, 2 * Math.Abs(e.Delta) / SystemInformation.MouseWheelScrollDelta);

            if (e.Delta > 0)
            {
                _MBSetRect.Width /= wheelg;
                _MBSetRect.Height /= wheelg;

                // Places the cursor point at 1/wheelg of the new width from the left edge, so with
                // factor 2 it becomes the centre.
                _MBSetRect.X = X - _MBSetRect.Width / wheelg;
                _MBSetRect.Y = Y - _MBSetRect.Height / wheelg;
                PaintMBSet();

            }
            else if (e.Delta < 0)
            {
                _MBSetRect.Width *= wheelg;
                _MBSetRect.Height *= wheelg;

                _MBSetRect.X = X - _MBSetRect.Width / wheelg;
                _MBSetRect.Y = Y - _MBSetRect.Height / wheelg;
                PaintMBSet();

            }

        }

        private void pbMandelbrot_SizeChanged(object sender, EventArgs e)
        {
            PaintMBSet();
        }

        /// <summary>
        /// Reopens the dialog until one of the four methods is picked; the other settings are read
        /// only after that.
        /// </summary>
        private async void pbMandelbrot_DoubleClick(object sender, EventArgs e)
        {
            if (_travelling) return;
            DlgSelAlgorithm dlg = new DlgSelAlgorithm();
            bool sel = false;
            while (!sel)
            {
                dlg.ShowDialog();
                switch (dlg.Option)
                {
                    case 1:
                        sel = true;
                        _method = 1;
                        break;
                    case 2:
                        sel = true;
                        _method = 2;
                        break;
                    case 3:
                        sel = true;
                        _method = 3;
                        break;
                    case 4:
                        sel = true;
                        _method = 4;
                        break;
                }
            }

            _multit = dlg.Multiplier;
            _log = dlg.Log;
            _saveTime = dlg.SaveTime;
            try
            {
                double xc = dlg.Xc;
                double yc = dlg.Yc;
                _radius = dlg.Radius;
                _xc = xc;
                _yc = yc;

                if (dlg.Travelling)
                {
                    // The GPU context is prepared once for the whole sequence and released after
                    // it. A non-empty message from preparation stops the run before any frame.
                    if (_method == 4)
                    {
                        String err = MOCLGPUPrepare(_colors);
                        if (!String.IsNullOrEmpty(err))
                            throw new Exception(err);
                    }
                    await TravelMBSet();
                    if (_method == 4) MSGPURelease(_log, ref _context);
                }
                else
                {
                    // Reset restores the startup view; otherwise the current view is redrawn with
                    // the new settings.
                    if (dlg.Reset)
                    {
                        double relwh = (double)pbMandelbrot.Width / pbMandelbrot.Height;
                        _MBSetRect = new RectangleD(-2.3, -1.1, 4, 4 / relwh);
                    }
                    PaintMBSet();
                }
            }
            catch (Exception exx)
            {
                MessageBox.Show(exx.Message);
            }
        }

        private void pbMandelbrot_MouseClick(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) == MouseButtons.Right)
            {
                // Size of visualization
                int w = pbMandelbrot.Width;
                int h = pbMandelbrot.Height;
                _sizeMBP = new Size(w, h);

                double dx = _MBSetRect.Width / w;
                double dy = _MBSetRect.Height / h;

                double xt = _MBSetRect.X + e.X * dx;
                double yt = _MBSetRect.Y + (h - e.Y) * dy;
                // ToString uses the current culture, so the decimal separator may be a comma; the
                // ';' keeps the two values apart.
                Clipboard.SetData(DataFormats.Text, string.Join(";", new string[] { xt.ToString(), yt.ToString() }));

            }
        }
        #endregion

        /// <summary>
        /// Shows the algorithm dialog at startup, the same as a double-click.
        /// </summary>
        private void Mandelbrot_Load(object sender, EventArgs e)
        {
            pbMandelbrot_DoubleClick(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pbMandelbrot = new System.Windows.Forms.PictureBox();
            this.sfDlg = new System.Windows.Forms.SaveFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.pbMandelbrot)).BeginInit();
            this.SuspendLayout();
            // 
            // pbMandelbrot
            // 
            this.pbMandelbrot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pbMandelbrot.Location = new System.Drawing.Point(0, 0);
            this.pbMandelbrot.Name = "pbMandelbrot";
            this.pbMandelbrot.Size = new System.Drawing.Size(800, 450);
            this.pbMandelbrot.TabIndex = 0;
            this.pbMandelbrot.TabStop = false;
            this.pbMandelbrot.SizeChanged += new System.EventHandler(this.pbMandelbrot_SizeChanged);
            this.pbMandelbrot.DoubleClick += new System.EventHandler(this.pbMandelbrot_DoubleClick);
            this.pbMandelbrot.MouseClick += new System.Windows.Forms.MouseEventHandler(this.pbMandelbrot_MouseClick);
            // 
            // sfDlg
            // 
            this.sfDlg.Filter = "csv Files (*.csv)|*.csv|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
            // 
            // Mandelbrot
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.pbMandelbrot);
            this.Name = "Mandelbrot";
            this.Text = "Mandelbrot Multi Process";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Mandelbrot_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbMandelbrot)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
