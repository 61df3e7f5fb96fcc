using System;
using System.Drawing;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

namespace CollabPrototype
{
    /// <summary>
    /// Builds a panel icon in memory, registers the panel, then starts the sync engine and hooks
    /// two idle handlers that open the panel and show the form once Rhino is idle. OnShutdown
    /// undoes the idle hooks and the sync events. Instance is the shared entry point other classes
    /// use to reach the sync engine and connection.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D8E4F2A1-6B3C-4D5E-A7F0-1C9E2D3B4A5F")]
    public class CollabPrototypePlugin : PlugIn
    {
        /// <summary>
        /// Counts calls to OnIdleOpenPanel; reset to zero in OnLoad and used to give up after 20
        /// attempts.
        /// </summary>
        private int _panelRetries;
        /// <summary>
        /// Same GUID string as the class attribute; passed as the first argument when the panel is
        /// registered through reflection.
        /// </summary>
        private static readonly Guid PluginGuid = new Guid("D8E4F2A1-6B3C-4D5E-A7F0-1C9E2D3B4A5F");

        /// <summary>
        /// Set in the constructor, so it is non-null as soon as Rhino creates the plugin, before
        /// OnLoad runs.
        /// </summary>
        public static CollabPrototypePlugin Instance { get; private set; }
        /// <summary>
        /// Null until OnLoad reaches the sync setup, which is why OnShutdown calls it with a null
        /// check.
        /// </summary>
        public SyncEngine Sync { get; private set; }
        /// <summary>
        /// Created with the plugin and handed to the SyncEngine in OnLoad.
        /// </summary>
        public CollabConnection Connection { get; } = new CollabConnection();

        public CollabPrototypePlugin() { Instance = this; }

        /// <summary>
        /// AtStartup makes Rhino load the plugin, and run OnLoad, when Rhino starts rather than on
        /// first use of a command.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>
        /// Steps run in a fixed order: icon, panel registration, sync engine, then idle handlers.
        /// Failures in the first two are logged and absorbed, so the method returns Success in
        /// every case.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Build a single 32x32 32-bit icon in memory and encode it as ICO.
            Icon panelIcon = null;
            // Any exception while building the icon leaves panelIcon null, and panel registration
            // goes on without an icon.
            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    // Create 32x32 bitmap (Rhino panel icon)
                    const int size = 32;
                    // 32 * 32 pixels at 4 bytes each gives 4096 bytes.
                    int pixelBytes = size * size * 4; // BGRA
                    // The AND mask has one bit a pixel, in rows of 32 bits: 32 * 32 / 8 = 128 bytes.
                    int maskBytes = size * size / 8;

                    // ICO file header
                    var writer = new System.IO.BinaryWriter(ms);
                    // ICONDIR
                    writer.Write((ushort)0);       // reserved
                    writer.Write((ushort)1);       // type: icon
                    writer.Write((ushort)1);       // image count
                    // ICONDIRENTRY
                    writer.Write((byte)size);      // width
                    writer.Write((byte)size);      // height
                    writer.Write((byte)0);         // color count
                    writer.Write((byte)0);         // reserved
                    writer.Write((ushort)1);       // planes
                    writer.Write((ushort)32);      // bit count
                    // The size is the 40-byte header, 4096 pixel bytes and the 128-byte AND mask
                    // written after the pixels, which gives 4264: exactly what the stream holds.
                    writer.Write(40 + pixelBytes + maskBytes); // bytes of image data
                    writer.Write(22);              // offset to image data (6 + 16)

                    // BITMAPINFOHEADER (40 bytes)
                    writer.Write(40);              // header size
                    writer.Write(size);            // width
                    // The 64 rows cover the 32 colour rows plus the 32 rows of the AND mask that
                    // follow them.
                    writer.Write(size * 2);        // height (2x for ICO format)
                    writer.Write((ushort)1);       // planes
                    writer.Write((ushort)32);      // bit count
                    writer.Write(0);               // compression
                    // Counts only the 4096 pixel bytes, not the 128-byte mask.
                    writer.Write(pixelBytes);      // image size
                    writer.Write(0);               // x pixels per meter
                    writer.Write(0);               // y pixels per meter
                    writer.Write(0);               // colors used
                    writer.Write(0);               // important colors

                    // Pixel data (BGRA, bottom-up)
                    using (var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            // Every pixel starts opaque, so the alpha written later is 255 across
                            // the whole icon.
                            using (var bg = new SolidBrush(Color.FromArgb(75, 101, 245)))
                                g.FillRectangle(bg, 0, 0, size, size);
                            using (var arc = new Pen(Color.White, 2.5f))
                            {
                                // Two 140-degree arcs in the same 20x20 box, from 200 to 340
                                // degrees and from 20 to 160 degrees, leave 40-degree gaps around
                                // 0 and 180 degrees.
                                g.DrawArc(arc, 6, 6, 20, 20, 200, 140);
                                g.DrawArc(arc, 6, 6, 20, 20, 20, 140);
                            }
                        }

                        // Rows go from 31 down to 0 because ICO bitmaps are stored bottom-up;
                        // writing top-down would flip the icon vertically.
                        for (int row = size - 1; row >= 0; row--)
                        {
                            for (int col = 0; col < size; col++)
                            {
                                Color px = bmp.GetPixel(col, row);
                                writer.Write(px.B);
                                writer.Write(px.G);
                                writer.Write(px.R);
                                writer.Write(px.A);
                            }
                        }
                    }
                    // An all-clear AND mask: the alpha channel alone decides what shows.
                    writer.Write(new byte[maskBytes]);

                    writer.Flush();
                    // Rewinds to the start so the Icon constructor reads from the ICONDIR header.
                    ms.Position = 0;
                    panelIcon = new Icon(ms);
                }
            }
            catch { /* Icon creation failed — fall back to no icon */ }

            RhinoApp.WriteLine("[CollabPrototype] v4.7.0 — Registering panel...");
            try
            {
                // Looks the type up by name; if it or the matching Register overload is absent,
                // the public Panels.RegisterPanel call is used instead.
                var panelsType = typeof(Panels).Assembly.GetType("Rhino.UI.PanelSystem");
                if (panelsType != null)
                {
                    // Only an overload with exactly these parameter types matches: Guid, Type,
                    // string, Icon, PanelType, either public or non-public.
                    var registerMethod = panelsType.GetMethod("Register",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(Guid), typeof(Type), typeof(string), typeof(Icon), typeof(PanelType) },
                        null);

                    if (registerMethod != null)
                    {
                        // The target is null because Register is static; PerDoc is passed as the
                        // panel type.
                        registerMethod.Invoke(null, new object[] { PluginGuid, typeof(CollabPrototypePanelControl), "CollabPrototype", panelIcon, PanelType.PerDoc });
                        RhinoApp.WriteLine("[CollabPrototype] Panel registered via reflection.");
                    }
                    else
                    {
                        Panels.RegisterPanel(this, typeof(CollabPrototypePanelControl), "CollabPrototype", panelIcon);
                        RhinoApp.WriteLine("[CollabPrototype] Panel registered via fallback.");
                    }
                }
                else
                {
                    Panels.RegisterPanel(this, typeof(CollabPrototypePanelControl), "CollabPrototype", panelIcon);
                    RhinoApp.WriteLine("[CollabPrototype] Panel registered via fallback.");
                }
            }
            catch (Exception ex)
            {
                // Reached for an exception from either path. An exception thrown inside an invoked
                // method arrives wrapped in a TargetInvocationException, so this message is the
                // wrapper's.
                RhinoApp.WriteLine("[CollabPrototype] Panel registration FAILED: " + ex.Message);
                try
                {
                    // Retries once with no icon; if this also throws, the error is only logged and
                    // loading still continues.
                    Panels.RegisterPanel(this, typeof(CollabPrototypePanelControl), "CollabPrototype", null);
                    RhinoApp.WriteLine("[CollabPrototype] Panel registered without icon.");
                }
                catch (Exception ex2)
                {
                    RhinoApp.WriteLine("[CollabPrototype] Panel registration FAILED completely: " + ex2.Message);
                }
            }

            // The engine gets the same Connection object the plugin exposes, and its events are
            // attached only after construction.
            Sync = new SyncEngine(Connection);
            Sync.AttachEvents();

            _panelRetries = 0;
            RhinoApp.Idle += OnIdleOpenPanel;
            RhinoApp.Idle += OnIdleLaunchForm;
            RhinoApp.WriteLine("[CollabPrototype] v4.8.0 loaded.");
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Runs on each idle call until the panel is visible or 20 attempts have passed. Errors and
        /// the GUID are logged only on the first attempt, so repeated idle calls do not flood the
        /// command line.
        /// </summary>
        private void OnIdleOpenPanel(object sender, EventArgs e)
        {
            _panelRetries++;
            try
            {
                var id = CollabPrototypePanelControl.PanelId;
                if (_panelRetries == 1)
                    RhinoApp.WriteLine($"[CollabPrototype] Panel GUID: {id}");
                Panels.OpenPanel(id);
                if (Panels.IsPanelVisible(id))
                {
                    RhinoApp.WriteLine("[CollabPrototype] Panel opened successfully.");
                    RhinoApp.Idle -= OnIdleOpenPanel;
                    return;
                }
            }
            catch (Exception ex)
            {
                if (_panelRetries == 1)
                    RhinoApp.WriteLine("[CollabPrototype] Panel open error: " + ex.Message);
            }

            // Attempts that threw also count. A panel that never becomes visible is tried 20
            // times, and the 20th call logs the failure and unsubscribes.
            if (_panelRetries >= 20)
            {
                RhinoApp.WriteLine("[CollabPrototype] Panel open failed after 20 retries.");
                RhinoApp.Idle -= OnIdleOpenPanel;
            }
        }

        /// <summary>
        /// Unsubscribes before doing anything else, so the form is created at most once even if
        /// creating or showing it throws.
        /// </summary>
        private void OnIdleLaunchForm(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnIdleLaunchForm;
            try
            {
                RhinoApp.WriteLine("[CollabPrototype] Creating CollabForm...");
                var form = new CollabForm();
                RhinoApp.WriteLine("[CollabPrototype] Showing CollabForm...");
                form.Show();
                RhinoApp.WriteLine("[CollabPrototype] CollabForm shown.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[CollabPrototype] Form launch ERROR: " + ex.Message);
                RhinoApp.WriteLine("[CollabPrototype] Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removing a handler that was already removed has no effect; each step is wrapped so that
        /// one failure does not stop the rest.
        /// </summary>
        protected override void OnShutdown()
        {
            try { RhinoApp.Idle -= OnIdleOpenPanel; } catch { }
            try { RhinoApp.Idle -= OnIdleLaunchForm; } catch { }
            try { Sync?.DetachEvents(); } catch { }
            NativeWindowHelper.RevertActiveWindowTopBar();
            base.OnShutdown();
        }
    }

    /// <summary>
    /// Prints connection state, project, user and online count to the command line.
    /// </summary>
    public class CollabPrototypeStatusCommand : Command
    {
        public override string EnglishName => "CollabPrototypeStatus";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A null Instance leads to the "not loaded" message, and the command still returns
            // Success.
            var conn = CollabPrototypePlugin.Instance?.Sync.Connection;
            if (conn == null) { RhinoApp.WriteLine("[CollabPrototype] Plugin not loaded."); return Result.Success; }
            RhinoApp.WriteLine("[CollabPrototype] State: " + conn.ConnectionState);
            RhinoApp.WriteLine("[CollabPrototype] Project: " + (conn.CurrentProjectName ?? "(none)"));
            RhinoApp.WriteLine("[CollabPrototype] User: " + (conn.Username ?? "(not logged in)"));
            // Adds one for the local user when connected; with 2 other users online and a live
            // connection it prints 3.
            RhinoApp.WriteLine("[CollabPrototype] Online: " + (conn.OnlineUsers.Count + (conn.IsConnected ? 1 : 0)));
            return Result.Success;
        }
    }

    /// <summary>
    /// Draws a coloured wireframe and a name label over each locked object after Rhino draws the
    /// scene.
    /// </summary>
    public class LockConduit : DisplayConduit
    {
        // Map user color (emoji string) to Color for drawing
        private static Color GetDrawColor(string userColor)
        {
            // Checks the markers in this order and the first one contained in the string wins;
            // UserColor must not be null.
            if (userColor.Contains("\U0001F7E2")) return Color.FromArgb(0, 200, 80);
            if (userColor.Contains("\U0001F535")) return Color.FromArgb(60, 140, 255);
            if (userColor.Contains("\U0001F7E1")) return Color.FromArgb(255, 210, 0);
            if (userColor.Contains("\U0001F7E3")) return Color.FromArgb(180, 80, 255);
            if (userColor.Contains("\U0001F7E0")) return Color.FromArgb(255, 150, 0);
            if (userColor.Contains("\U0001F534")) return Color.FromArgb(255, 60, 60);
            if (userColor.Contains("\u26AA")) return Color.FromArgb(220, 220, 220);
            if (userColor.Contains("\U0001F7E4")) return Color.FromArgb(180, 120, 60);
            // A string with none of the markers gets the same colour as the marker tested on the
            // line five above.
            return Color.FromArgb(255, 150, 0);
        }

        // Convert geometry to drawable wires
        private static void DrawGeometryWires(DisplayPipeline display, GeometryBase geometry,
            Color color, int thickness)
        {
            // Extrusion must come before Surface because Extrusion derives from Surface in
            // RhinoCommon; in the other order the Extrusion case could never match and the switch
            // would not compile.
            switch (geometry)
            {
                case Curve c:
                    display.DrawCurve(c, color, thickness);
                    break;
                case Brep b:
                    display.DrawBrepWires(b, color, thickness);
                    break;
                case Mesh m:
                    display.DrawMeshWires(m, color, thickness);
                    break;
                case Extrusion ex:
                {
                    // Extrusions are drawn through their Brep form; a failed conversion draws
                    // nothing.
                    var brep = ex.ToBrep();
                    if (brep != null) display.DrawBrepWires(brep, color, thickness);
                    break;
                }
                case SubD sd:
                {
                    var mesh = Rhino.Geometry.Mesh.CreateFromSubD(sd, 0);
                    if (mesh != null) display.DrawMeshWires(mesh, color, thickness);
                    break;
                }
                case Surface sf:
                {
                    var brep = sf.ToBrep();
                    if (brep != null) display.DrawBrepWires(brep, color, thickness);
                    break;
                }
                case Rhino.Geometry.Point pt:
                    display.DrawPoint(pt.Location, PointStyle.RoundSimple, 8, color);
                    break;
                case PointCloud pc:
                    // Draws at most the first 500 points; a cloud of 10,000 points shows only 500
                    // marks.
                    for (int i = 0; i < pc.Count && i < 500; i++)
                        display.DrawPoint(pc[i].Location, PointStyle.X, 4, color);
                    break;
                default:
                    // Fallback: draw bounding box
                    var bb = geometry.GetBoundingBox(false);
                    if (bb.IsValid)
                        display.DrawBox(bb, color, thickness);
                    break;
            }
        }

        /// <summary>
        /// Runs on every redraw and reads LockedObjects directly, so a change to the map shows at
        /// the next redraw.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Draw colored geometry wireframes for locked objects
            foreach (var kvp in LockedObjects)
            {
                var lockInfo = kvp.Value;
                // Look up local Rhino GUID via RemoteToLocal reverse mapping
                Guid localId;
                // A key is resolved through RemoteToLocal first, then parsed as a local GUID; a
                // key that passes neither check is skipped.
                if (!RemoteToLocal.TryGetValue(kvp.Key, out localId))
                {
                    // Fallback: try key as local GUID directly
                    if (!Guid.TryParse(kvp.Key, out localId))
                        continue;
                }

                // Objects deleted or not present in the active document return null and are
                // skipped.
                var obj = doc.Objects.FindId(localId);
                if (obj == null) continue;

                var drawColor = GetDrawColor(lockInfo.UserColor);

                // Draw geometry wireframe
                var geom = obj.Geometry;
                DrawGeometryWires(e.Display, geom, drawColor, 3);

                // Draw label dot above bbox center
                var bbox = geom.GetBoundingBox(false);
                if (bbox.IsValid)
                {
                    var center = bbox.Center;
                    // Places the dot above the box by 10% of its height: a box from Z 0 to Z 10
                    // puts the label at Z 11, and a flat object puts it at its top.
                    center.Z = bbox.Max.Z + (bbox.Max.Z - bbox.Min.Z) * 0.1;
                    // The spaces around the name pad the text inside the dot.
                    e.Display.DrawDot(center, " " + lockInfo.Username + " ", drawColor, Color.White);
                }
            }
        }

        /// <summary>
        /// Keyed by remote object id; a ConcurrentDictionary can be enumerated while other code
        /// adds or removes entries without the foreach throwing.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, LockInfo> LockedObjects { get; } = new System.Collections.Concurrent.ConcurrentDictionary<string, LockInfo>();
        // Reverse map remote GUID → local GUID for correct wireframe drawing
        public System.Collections.Concurrent.ConcurrentDictionary<string, Guid> RemoteToLocal { get; set; } = new System.Collections.Concurrent.ConcurrentDictionary<string, Guid>();
    }
}
