// Stand-in for the Rhino program, which can't run here: it keeps a document, loads the plug-in,
// reads one command a line from standard input, raises Idle and shows a window with a view and the
// plug-in's panel. Usage: mono Rhino.exe <plug-in assembly>
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Rhino.exe <plug-in assembly>");
                return 2;
            }
            var window = new MainWindow();
            _ = window.Handle;
            RhinoApp.UiThreadInvoker = action => { if (!window.IsDisposed) window.BeginInvoke(action); };
            RhinoApp.ScriptRunner = CommandLine.Run;
            Panels.Opener = window.ShowPanel;
            ViewTable.RedrawRequested += (_, __) => RhinoApp.UiThreadInvoker(window.View.Invalidate);
            RhinoDoc.Create();

            var plugIn = CommandLine.LoadPlugIn(args[0]);
            string error = "";
            if (plugIn.Load(ref error) != LoadReturnCode.Success)
                Console.WriteLine("Plug-in failed to load: " + error);

            var idle = new System.Windows.Forms.Timer { Interval = 100 };
            idle.Tick += (_, __) => RhinoApp.RaiseIdle();
            idle.Start();
            // At the end of input the host keeps running until its window closes or Exit.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var command = line;
                    RhinoApp.UiThreadInvoker(() => CommandLine.Run(command));
                }
            }) { IsBackground = true }.Start();

            Application.Run(window);
            idle.Stop();
            // As Rhino does on exit: the document closes first, then the plug-ins shut down.
            RhinoDoc.ActiveDoc?.Close();
            plugIn.Shutdown();
            return 0;
        }
    }

    class MainWindow : Form
    {
        public readonly Control View = new ViewControl { Dock = DockStyle.Fill };
        readonly Panel _panels = new Panel { Dock = DockStyle.Right, Width = 320 };

        public MainWindow()
        {
            Text = "Rhino (stand-in)";
            Size = new Size(1100, 700);
            Controls.Add(View);
            Controls.Add(_panels);
        }

        public void ShowPanel(Type controlType, string caption)
        {
            var control = (Control)Activator.CreateInstance(controlType);
            control.Dock = DockStyle.Fill;
            _panels.Controls.Add(control);
            _panels.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top });
        }
    }

    /// <summary>The document's perspective view, drawn from above: x to the right, y up, 4 pixels a unit.</summary>
    class ViewControl : Control
    {
        public ViewControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(190, 190, 190);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var display = new DisplayPipeline(e.Graphics, p => new PointF(Width / 2f + 4 * (float)p.X, Height / 2f - 4 * (float)p.Y));
            display.DrawLine(new Point3d(-1000, 0, 0), new Point3d(1000, 0, 0), Color.DarkRed, 1);
            display.DrawLine(new Point3d(0, -1000, 0), new Point3d(0, 1000, 0), Color.DarkGreen, 1);
            foreach (var obj in doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex]?.IsVisible != false))
            {
                var color = obj.IsSelected(false) > 0 ? Color.Yellow : Color.Black;
                if (obj.Geometry.Points.Count == 1) display.DrawPoint(obj.Geometry.Points[0], PointStyle.RoundSimple, 3, color);
                else display.DrawPolyline(obj.Geometry.Points, color, 1);
            }
            DisplayConduit.DrawAll(new DrawEventArgs(doc.Views.ActiveView.ActiveViewport, display));
        }
    }
}
