/*
 * Checks that layer and layout changes travel both ways between the joined document and a peer.
 * Each test joins itself and then the peer, then either runs local commands and checks the message
 * Next returns for each event name, or has the peer send LayerData or LayoutData and pumps until
 * the document shows the change. Nested layers are named by full path with "::" between levels,
 * while LayerData splits that into a leaf name and a parent path.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Xunit;

namespace CollabPrototype.Tests
{
    /// <summary>Jobs 13 and 14: layers and layouts both ways.</summary>
    public class LayerLayoutTests : SyncTest
    {
        [Fact]
        public async Task LocalLayerChangesReachThePeer()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);

            Run("Layer Walls");
            Assert.Equal("Walls", Next<LayerData>("LayerAdded").LayerName);
            Run("LayerRename Walls Facade");
            var renamed = Next<LayerData>("LayerModified");
            // A rename goes out as LayerModified with the new name in LayerName and the previous
            // one in OldLayerName, so renaming Walls to Facade gives ("Facade", "Walls").
            Assert.Equal(("Facade", "Walls"), (renamed.LayerName, renamed.OldLayerName));
            Run("LayerHide Facade");
            var hidden = Next<LayerData>("LayerModified");
            // Hiding keeps the name, so OldLayerName stays null and only Visible turns false.
            Assert.Equal(("Facade", null, false), (hidden.LayerName, hidden.OldLayerName, hidden.Visible));
            Run("LayerDelete Facade");
            Assert.Equal("Facade", Next<LayerData>("LayerDeleted").LayerName);
            NothingMore();
        }

        [Fact]
        public async Task PeerLayerChangesApplyWithoutEcho()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            // FindByFullPath gives the fallback -1 for a missing path, and index 0 is the Default
            // layer, so a result above 0 means the added layer exists.
            int Find(string name) => Doc.Layers.FindByFullPath(name, -1);

            await Peer.SendLayerAddedAsync(new LayerData { LayerName = "Roof", ColorR = 200, ColorG = 10, ColorB = 20 });
            Pump(() => Find("Roof") > 0);
            Assert.Equal(Color.FromArgb(200, 10, 20).ToArgb(), Doc.Layers[Find("Roof")].Color.ToArgb());

            await Peer.SendLayerModifiedAsync(new LayerData { LayerName = "Top", OldLayerName = "Roof", Locked = true, Visible = false });
            Pump(() => Find("Top") > 0);
            // OldLayerName Roof makes this modify a rename to Top, so Roof no longer resolves, and
            // the same message also locks and hides the layer.
            Assert.Equal((-1, true, false), (Find("Roof"), Doc.Layers[Find("Top")].IsLocked, Doc.Layers[Find("Top")].IsVisible));

            await Peer.SendLayerDeletedAsync(new LayerData { LayerName = "Top" });
            Pump(() => Find("Top") < 0);
            NothingMore();
        }

        [Fact]
        public async Task NestedLayersAndTheirObjectsGoByFullPath()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            int Find(string path) => Doc.Layers.FindByFullPath(path, -1);

            Run("Layer Walls");
            Next<LayerData>("LayerAdded");
            Run("Layer Walls::Doors");
            Next<LayerData>("LayerAdded");
            Run("Layer Walls::Doors::Frames");
            var frames = Next<LayerData>("LayerAdded");
            // The full path Walls::Doors::Frames is split into LayerName Frames and
            // ParentLayerName Walls::Doors.
            Assert.Equal(("Frames", "Walls::Doors"), (frames.LayerName, frames.ParentLayerName));
            var id = Run("Point 1,1,1");
            Next<RhinoObjectData>("ObjectAdded");
            Run($"ChangeLayer {id} Walls::Doors::Frames");
            Assert.Equal("Walls::Doors::Frames", Next<RhinoObjectData>("ObjectModified").LayerName);

            await Peer.SendLayerModifiedAsync(new LayerData { LayerName = "Frames", ParentLayerName = "Walls::Doors", Visible = false });
            Pump(() => !Doc.Layers[Find("Walls::Doors::Frames")].IsVisible);
            // Renaming the middle layer Doors under Walls to Entrances moves its child too, so
            // Walls::Doors::Frames becomes Walls::Entrances::Frames, which is the path the next
            // wait looks for.
            await Peer.SendLayerModifiedAsync(new LayerData { LayerName = "Entrances", OldLayerName = "Doors", ParentLayerName = "Walls", Visible = true });
            Pump(() => Find("Walls::Entrances::Frames") > 0);
            // The parent is named by its new path, since Walls::Doors no longer exists after the
            // rename.
            await Peer.SendLayerDeletedAsync(new LayerData { LayerName = "Frames", ParentLayerName = "Walls::Entrances" });
            Pump(() => Find("Walls::Entrances::Frames") < 0);
            NothingMore();
        }

        /// <summary>Layouts raise no events: the plug-in polls them on idle, at most every 500 ms.</summary>
        static void Idle()
        {
            // Sleeping longer than the 500 ms interval makes sure the idle poll that follows is
            // not skipped as too soon.
            Thread.Sleep(600);
            RhinoApp.RaiseIdle();
        }

        [Fact]
        public async Task LayoutsArePolledOnIdleAndPeerLayoutsApplyWithoutEcho()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);

            Run("Layout A1 594 420");
            Idle();
            var added = Next<LayoutData>("LayoutAdded");
            Assert.Equal(("A1", 594.0, 420.0), (added.Name, added.PageWidth, added.PageHeight));
            Run("LayoutSize A1 420 297");
            Idle();
            Assert.Equal(420, Next<LayoutData>("LayoutModified").PageWidth);
            Run("LayoutClose A1");
            Idle();
            Assert.Equal("A1", Next<LayoutData>("LayoutDeleted").Name);

            await Peer.SendLayoutAddedAsync(new LayoutData { Name = "Sheet", PageWidth = 297, PageHeight = 210 });
            Pump(() => Doc.Views.GetPageViews().Any());
            await Peer.SendLayoutModifiedAsync(new LayoutData { Name = "Sheet", PageWidth = 100, PageHeight = 50 });
            Pump(() => Doc.Views.GetPageViews().Single().PageWidth == 100);
            // Idling after each peer change lets a poll run before NothingMore, so a poll that
            // reported the peer's layout as a local change would be caught there.
            Idle();
            await Peer.SendLayoutDeletedAsync(new LayoutData { Name = "Sheet" });
            Pump(() => !Doc.Views.GetPageViews().Any());
            Idle();
            NothingMore();
        }
    }
}
