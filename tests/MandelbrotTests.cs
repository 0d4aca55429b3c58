/*
 * Drives the Mandelbrot form through App on a W x H client area, answering the dialog by control
 * name and checking the title, the pictures, the view and the saved frame times. A view is read
 * back from the clipboard point under two opposite corners, so spans and centre come from right
 * clicks alone. Pictures are compared pixel by pixel with a 1% allowance for boundary pixels. The
 * startup view these tests expect spans 4 in x from -2.3 and 4H/W in y from -1.1. Native standard
 * output is captured through libc descriptors, and the kernel test rewrites a kernel file, then
 * restores it in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MandelbrotTests
{
    /// <summary>
    /// Passed to every App, and used by Index, AssertView and the expected spans to turn pixels
    /// into coordinates, so these must match the client size.
    /// </summary>
    const int W = 240, H = 160;

    /// <summary>Index of the pixel that shows x + yi in the view that Reset gives a W x H picture.</summary>
    static int Index(double x, double y)
    {
        // Square pixels: the reset view spans 4 in x, so its height is 4H/W (about 2.667 for 240 x
        // 160).
        double height = 4.0 * H / W;
        // Rows count down from the top edge -1.1 + height, and both casts truncate; the top-left
        // corner (-2.3, -1.1 + 4H/W) maps to index 0.
        return (int)((-1.1 + height - y) / height * H) * W + (int)((x + 2.3) / 4 * W);
    }

    /// <summary>The same picture but for a few boundary pixels.</summary>
    static void AssertSamePicture(int[] expected, int[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        // For 240 x 160 the allowance is 38400 / 100 = 384 differing pixels.
        int differ = expected.Where((p, i) => p != actual[i]).Count();
        Assert.True(differ <= expected.Length / 100, differ + " pixels differ");
    }

    /// <summary>Reads the view from the corners with right clicks: its centre and both spans.</summary>
    static void AssertView(App app, double x, double y, double width, double height, int precision)
    {
        // (0, H) is the bottom-left corner and (W, 0) the top-right, so hi holds the larger x and
        // the larger y; precision is the number of decimal places compared.
        double[] lo = app.PointAt(0, H), hi = app.PointAt(W, 0);
        Assert.Equal(x, (lo[0] + hi[0]) / 2, precision);
        Assert.Equal(y, (lo[1] + hi[1]) / 2, precision);
        Assert.Equal(width, hi[0] - lo[0], precision);
        Assert.Equal(height, hi[1] - lo[1], precision);
    }

    [Fact]
    public void StartOpensTheDialogUntilAMethodIsChosen_AndAWrongNumberShowsAMessage()
    {
        using (var app = new App(W, H))
        {
            // The title expected before anything has been drawn.
            Assert.Equal("Mandelbrot Multi Process", app.Ui(() => app.Form.Text));
            Form dlg = app.WaitFor("DlgSelAlgorithm");
            int changes = 0;
            // The handler is attached before Close; a hide followed by a show gives two changes,
            // meaning the dialog came back because no method was chosen.
            app.Ui(() => { dlg.VisibleChanged += (s, e) => changes++; dlg.Close(); });
            Assert.True(SpinWait.SpinUntil(() => app.Ui(() => changes == 2 && dlg.Visible), 10000));
            // Nothing is drawn while no method has been chosen.
            Assert.Null(app.Ui(() => app.Picture.Image));

            app.Answer(("rbSingle", true));
            Image shown = app.Ui(() => app.Picture.Image);
            // "abc" makes double.Parse in Xc throw; the test expects a message that mentions the
            // format, and the same Image object left in place.
            app.Redraw(("rbParallel", true), ("txtXc", "abc"));
            Assert.Contains("format", app.CloseMessage());
            Assert.Same(shown, app.Ui(() => app.Picture.Image));
        }
    }

    [Fact]
    public void CpuMethodsDrawTheSameSet()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true), ("chkReset", true));
            Assert.Matches(@"^Total time: \d+ ms$", app.Ui(() => app.Form.Text));
            int[] single = app.Pixels();
            // -0.2 + 0i lies in the set and is drawn black; -2.2 + i has modulus above 2, so it
            // escapes and gets a colour.
            Assert.Equal(Color.Black.ToArgb(), single[Index(-0.2, 0)]);
            Assert.NotEqual(Color.Black.ToArgb(), single[Index(-2.2, 1)]);

            // Without Reset each method redraws the same view, so the pictures should agree within
            // the allowance.
            app.Redraw(("rbParallel", true));
            AssertSamePicture(single, app.Pixels());
            app.Redraw(("rbParallel2", true));
            AssertSamePicture(single, app.Pixels());
        }
    }

    [Fact]
    public void DoubleClickResetsTheStartupView_ElseRedrawsTheViewWithNewSettings()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true), ("chkReset", true));
            // One notch forward at (60, 40) zooms in, leaving a view that differs from the startup
            // one.
            app.Raise(app.Form, "MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 60, 40, 120));
            double[] corner = app.PointAt(0, H);
            int[] zoomed = app.Pixels();

            // Without Reset the view is kept (same corner point), but a multiplier of 3 is
            // expected to change the colours.
            app.Redraw(("rbParallel", true), ("nudMultiplier", 3));
            Assert.Equal(corner, app.PointAt(0, H));
            Assert.NotEqual(zoomed, app.Pixels());

            app.Redraw(("rbParallel", true), ("chkReset", true));
            // Reset brings back the startup view: centre x = -2.3 + 2 = -0.3, centre y = -1.1 +
            // 2H/W, spans 4 and 4H/W.
            AssertView(app, -0.3, -1.1 + 2.0 * H / W, 4, 4.0 * H / W, 12);
        }
    }

    [Fact]
    public void ResizeRedrawsAtTheNewSize()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true));
            // A resize after a draw is expected to give a bitmap of the new client size.
            app.Ui(() => app.Form.ClientSize = new Size(120, 90));
            Assert.Equal(new Size(120, 90), app.Ui(() => app.Picture.Image.Size));
        }
    }

    [Fact]
    public void RightClickCopiesThePointUnderTheCursor()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true), ("chkReset", true));
            double[] p = app.PointAt(60, 40);
            // One pixel spans 4/W in both directions: x = -2.3 + 60 * 4 / 240 = -1.3, and y = -1.1
            // + (160 - 40) * 4 / 240 = 0.9.
            Assert.Equal(-1.3, p[0], 12);
            Assert.Equal(-1.1 + 4.0 * (H - 40) / W, p[1], 12);
        }
    }

    [Fact]
    public void WheelForwardHalvesAndBackDoublesTheSpansAroundTheCursor()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true), ("chkReset", true));
            double[] p = app.PointAt(60, 40);
            Image shown = app.Ui(() => app.Picture.Image);

            // Delta 120 is one notch forward: the spans halve to 2 and 2H/W, and the view is
            // centred on the point that was under the cursor.
            app.Raise(app.Form, "MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 60, 40, 120));
            Assert.NotSame(shown, app.Ui(() => app.Picture.Image));
            AssertView(app, p[0], p[1], 2, 2.0 * H / W, 12);

            shown = app.Ui(() => app.Picture.Image);
            app.Raise(app.Form, "MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 60, 40, -120));
            Assert.NotSame(shown, app.Ui(() => app.Picture.Image));
            // In the zoomed view a pixel spans 2/W, so the cursor at (60, 40) lies at (p0 + (60 -
            // 120) * 2 / 240, p1 - (40 - 80) * 2 / 240) = (p0 - 0.5, p1 + 0.333); zooming out
            // centres on that point.
            p = new[] { p[0] + (60 - W / 2) * 2.0 / W, p[1] - (40 - H / 2) * 2.0 / W };
            AssertView(app, p[0], p[1], 4, 4.0 * H / W, 12);

            // Less than a notch, as a touchpad sends, zooms as one.
            app.Raise(app.Form, "MouseWheel", new MouseEventArgs(MouseButtons.None, 0, W / 2, H / 2, 30));
            // The cursor is at the picture's centre, so the centre stays put while the spans halve
            // again.
            AssertView(app, p[0], p[1], 2, 2.0 * H / W, 12);
        }
    }

    /// <summary>
    /// Travels to (Xc, Yc) with the method, doing what is given while it runs, and returns the
    /// frame times it saved.
    /// </summary>
    static string[] Travel(App app, string method, Action during = null)
    {
        // A unique temporary name, so that runs cannot read each other's times.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // The target is formatted in the current culture, so that the dialog's double.Parse reads
        // it back exactly.
        app.Redraw((method, true), ("chkTravelling", true), ("chkSaveTime", true),
            ("txtXc", (-0.743643887037151).ToString()), ("txtYc", 0.13182590420533.ToString()));
        // Runs after the dialog has closed, while the run is still in progress.
        during?.Invoke();
        // WaitFor allows up to 120 s for the save dialog, which the test expects to appear once
        // the run is over.
        app.SaveAs(file);
        string[] times = File.ReadAllLines(file);
        File.Delete(file);
        return times;
    }

    [Fact]
    public void TravellingZoomsOnTheCentre_AndSavesOneTimeAFrame()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbSingle", true));
            // A wheel during the run is ignored.
            string[] times = Travel(app, "rbSingle", () => app.Raise(app.Form, "MouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 120)));
            // One line per frame, each with two decimals.
            Assert.Equal(100, times.Length);
            Assert.All(times, t => Assert.Matches(@"^\d+\.\d\d$", t));
            // 100 steps to 80%, each about the centre.
            double width = 4 * Math.Pow(0.8, 100);
            // 4 * 0.8^100 is about 8.1e-10, so the comparison uses 13 decimal places.
            AssertView(app, -0.743643887037151, 0.13182590420533, width, width * H / W, 13);
        }
    }

    [Fact]
    public void OpenCLDrawsTheSamePictureAsTheCpu()
    {
        using (var app = new App(W, H))
        {
            // The parallel CPU picture of the reset view serves as the reference.
            app.Answer(("rbParallel", true), ("chkReset", true));
            int[] cpu = app.Pixels();
            Image shown = app.Ui(() => app.Picture.Image);
            app.Redraw(("rbOpenCL", true));
            Assert.NotSame(shown, app.Ui(() => app.Picture.Image));
            // The title may start with whitespace after an OpenCL draw.
            Assert.Matches(@"^\s*Total time: \d+ ms$", app.Ui(() => app.Form.Text));
            AssertSamePicture(cpu, app.Pixels());
        }
    }

    [Fact]
    public void OpenCLTravellingEndsOnTheCpuPicture()
    {
        using (var app = new App(W, H))
        {
            app.Answer(("rbParallel", true));
            // A CPU run sets the travelled-to view; the OpenCL run to the same target should end
            // on the same picture.
            Travel(app, "rbParallel");
            int[] cpu = app.Pixels();
            Assert.Equal(100, Travel(app, "rbOpenCL").Length);
            AssertSamePicture(cpu, app.Pixels());

            // The frames keep the size the run was prepared for; a resize is drawn after the last.
            Travel(app, "rbOpenCL", () => app.Ui(() => app.Form.ClientSize = new Size(W + 40, H + 40)));
            Assert.Matches(@"^\s*Total time", app.Ui(() => app.Form.Text));
            // The resize made during the run is expected to be drawn once the run ends.
            Assert.Equal(new Size(W + 40, H + 40), app.Ui(() => app.Picture.Image.Size));
        }
    }

    /// <summary>
    /// Redirection works on descriptor 1 itself, so the capture includes writes that bypass
    /// Console.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary>What the native code writes to standard output while the action runs.</summary>
    static string StandardOutput(Action action)
    {
        string file = Path.GetTempFileName();
        // saved keeps a copy of the real standard output so that it can be put back afterwards.
        int saved = dup(1), fd = open(file, 1 | 64 | 512, 420); // O_WRONLY | O_CREAT | O_TRUNC, 0644
        // From here on, descriptor 1 points at the temporary file.
        dup2(fd, 1);
        try { action(); }
        finally { dup2(saved, 1); close(fd); close(saved); }
        string text = File.ReadAllText(file);
        File.Delete(file);
        return text;
    }

    [Fact]
    public void OpenCLLogsItsStepsOnlyWhenLogIsTicked()
    {
        using (var app = new App(W, H))
        {
            // The first draw uses OpenCL without Log, and nothing is expected on standard output.
            Assert.Equal("", StandardOutput(() => app.Answer(("rbOpenCL", true))));
            string log = StandardOutput(() => app.Redraw(("rbOpenCL", true), ("chkLog", true)));
            Assert.Contains("OpenCL device", log);
            Assert.Contains("frame", log);
        }
    }

    [Fact]
    public void AKernelThatDoesNotCompileShowsTheBuildLog()
    {
        // The kernel source is read from the test's base directory; the text kept here is written
        // back in the finally block so later tests, which never run in parallel, see the real
        // kernel.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MandelbrotKernel2.src");
        string kernel = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, "__kernel void Mandelbrot(__global int *image) { image[0] = undeclared; }");
            using (var app = new App(W, H))
            {
                app.Answer(("rbOpenCL", true));
                // (.|\n) is used because . does not match a newline, and the build log in the
                // title spans several lines before the total time.
                Assert.Matches("^clBuildProgram failed(.|\n)*undeclared(.|\n)*Total time", app.Ui(() => app.Form.Text));
                Image shown = app.Ui(() => app.Picture.Image);

                // With travelling on, the build failure is expected in a message box, with the
                // picture left unchanged.
                app.Redraw(("rbOpenCL", true), ("chkTravelling", true));
                Assert.StartsWith("clBuildProgram failed", app.CloseMessage());
                Assert.Same(shown, app.Ui(() => app.Picture.Image));
            }
        }
        finally
        {
            File.WriteAllText(path, kernel);
        }
    }
}
