using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MandelbrotMP;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shows the real Mandelbrot form on a UI thread, as Program.Main does, and acts on it as a user
/// would: every touch of a control happens on that thread.
/// </summary>
sealed class App : IDisposable
{
    /// <summary>
    /// One UI thread for every test: Mono's Windows Forms does not start again once a message loop
    /// has been told to exit.
    /// </summary>
    static readonly Control Host = StartHost();

    static Control StartHost()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Control host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host;
    }

    public Mandelbrot Form;
    public PictureBox Picture => (PictureBox)Form.Controls[0];

    public App(int width, int height)
    {
        Host.BeginInvoke(new Action(() => { Form = new Mandelbrot(); Form.Show(); }));
        WaitFor("DlgSelAlgorithm");
        // A small window keeps every picture quick to draw.
        Ui(() => { Form.WindowState = FormWindowState.Normal; Form.ClientSize = new Size(width, height); });
    }

    public T Ui<T>(Func<T> f) => (T)Host.Invoke(f);
    public void Ui(Action a) => Host.Invoke(a);

    /// <summary>The open form whose type has this name, once it is shown.</summary>
    public Form WaitFor(string typeName)
    {
        for (DateTime end = DateTime.Now.AddSeconds(120); DateTime.Now < end; Thread.Sleep(100))
        {
            Form f = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.GetType().Name == typeName && o.Visible));
            if (f != null) return f;
        }
        throw new TimeoutException(typeName + " did not appear");
    }

    /// <summary>
    /// Acts on a modal dialog that this closes, then waits until it is hidden: its modal loop has
    /// ended, and what its caller does next without waiting for input is done.
    /// </summary>
    void Press(Form dlg, Action action)
    {
        Ui(action);
        while (Ui(() => dlg.Visible)) Thread.Sleep(50);
    }

    /// <summary>Raises a control's event as the window system would, without waiting for its handler.</summary>
    public void Raise(Control c, string name, EventArgs e) =>
        Host.BeginInvoke(new Action(() => c.GetType().GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e })));

    /// <summary>Sets the dialog's controls by name (radio buttons and check boxes to a bool, the multiplier to an int, text boxes to their text) and presses OK.</summary>
    public void Answer(params (string name, object value)[] settings)
    {
        Form dlg = WaitFor("DlgSelAlgorithm");
        Press(dlg, () =>
        {
            foreach (var (name, value) in settings)
            {
                Control c = dlg.Controls[name];
                if (c is CheckBox box) box.Checked = (bool)value;
                else if (c is RadioButton rb) rb.Checked = (bool)value;
                else if (c is NumericUpDown nud) nud.Value = (int)value;
                else c.Text = value.ToString();
            }
            ((Button)dlg.Controls["btnOK"]).PerformClick();
        });
    }

    /// <summary>Double-clicks the picture and answers the dialog that opens.</summary>
    public void Redraw(params (string name, object value)[] settings)
    {
        Raise(Picture, "DoubleClick", EventArgs.Empty);
        Answer(settings);
    }

    /// <summary>Right-clicks the picture at x, y and reads the point from the clipboard.</summary>
    public double[] PointAt(int x, int y)
    {
        Raise(Picture, "MouseClick", new MouseEventArgs(MouseButtons.Right, 1, x, y, 0));
        return Ui(() => Clipboard.GetText()).Split(';').Select(double.Parse).ToArray();
    }

    /// <summary>Answers the save dialog with this file name.</summary>
    public void SaveAs(string file)
    {
        Form dlg = WaitFor("DialogForm");
        Press(dlg, () =>
        {
            dlg.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            dlg.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
        });
    }

    /// <summary>The text of the message box that is open, which is then closed with OK.</summary>
    public string CloseMessage()
    {
        Form box = WaitFor("MessageBoxForm");
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        Press(box, () => box.Controls.OfType<Button>().Single().PerformClick());
        return text;
    }

    /// <summary>The pixels of the picture now shown, row-major from the top row.</summary>
    public int[] Pixels() => Ui(() =>
    {
        var bmp = (Bitmap)Picture.Image;
        return Enumerable.Range(0, bmp.Width * bmp.Height).Select(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width).ToArgb()).ToArray();
    });

    public void Dispose()
    {
        Ui(Form.Close);
    }
}
