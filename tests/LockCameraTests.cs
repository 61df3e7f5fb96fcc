/*
 * Checks selection locks and shared cameras between the joined user, Alice, and a peer, Bob, and
 * what the display conduits draw for them. Drawn renders every enabled conduit into a bitmap and
 * returns the set of pixel colours, so a test only asks whether the peer colour appears anywhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Rhino.Display;
using Xunit;

namespace CollabPrototype.Tests
{
    /// <summary>Jobs 15 and 16: selection locks and shared cameras, and what the conduits draw of them.</summary>
    public class LockCameraTests : SyncTest
    {
        /// <summary>
        /// The colour the tests expect the conduits to use for a peer's lock or camera.
        /// </summary>
        static readonly int Blue = Color.FromArgb(60, 140, 255).ToArgb();

        /// <summary>The colours the enabled conduits draw, seen from above at 10 pixels a unit.</summary>
        static HashSet<int> Drawn()
        {
            using var bitmap = new Bitmap(200, 200);
            using (var graphics = Graphics.FromImage(bitmap))
                DisplayConduit.DrawAll(new DrawEventArgs(Doc.Views.ActiveView.ActiveViewport,
                    new DisplayPipeline(graphics, p => new PointF(100 + 10 * (float)p.X, 100 - 10 * (float)p.Y))));
            var colors = new HashSet<int>();
            for (int x = 0; x < 200; x++)
                for (int y = 0; y < 200; y++) colors.Add(bitmap.GetPixel(x, y).ToArgb());
            return colors;
        }

        [Fact]
        public async Task SelectingLocksAndAPeersLockUndoesTheSelectionAndKeepsADeleteLocal()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var mine = Run("Line 1,1,0 3,1,0");
            Next<RhinoObjectData>("ObjectAdded");
            var theirs = Run("Line -3,-3,0 -1,-3,0");
            Next<RhinoObjectData>("ObjectAdded");

            Run($"Select {mine}");
            var locked = Next<LockInfo>("ObjectLocked");
            Assert.Equal((mine.ToString(), "Alice"), (locked.ObjectId, locked.Username));
            Run("SelNone");
            Assert.Equal(mine.ToString(), Next<string>("ObjectUnlocked"));

            var peerLocked = false;
            Me.ObjectLocked += info => peerLocked = true;
            await Peer.SendLockObjectAsync(theirs.ToString());
            Pump(() => peerLocked);
            Assert.Contains(Blue, Drawn());

            Run($"Select {theirs}");
            // Selecting an object the peer has locked prints who holds the lock and undoes the
            // selection, which the next assertion checks.
            Pump(() => Output.Contains("Object locked by Bob"));
            Assert.Equal(0, Doc.Objects.FindId(theirs).IsSelected(false));
            // No ObjectDeleted follows this delete, as the NothingMore after it checks.
            Run($"Delete {theirs}");
            NothingMore();
        }

        [Fact]
        public async Task CamerasAreSharedWhileOnAndPeerCamerasDrawn()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);

            Run("CollabPrototypeCameras");
            Assert.Contains("Cameras ON", Output);
            var mine = Next<CameraData>("CameraUpdated");
            Assert.Equal(("Alice", 60.0, -80.0, 50.0), (mine.Username, mine.PosX, mine.PosY, mine.PosZ));

            var seen = false;
            Me.CameraUpdated += data => seen = true;
            // At 10 pixels a unit, the peer camera at (2,2) is drawn near pixel (120,80), inside
            // the bitmap.
            await Peer.SendCameraAsync(new CameraData { PosX = 2, PosY = 2, PosZ = 20, TargetX = 0, TargetY = 0, TargetZ = 0 });
            Pump(() => seen);
            Assert.Contains(Blue, Drawn());

            // Running the command again turns sharing off, and the peer's camera is no longer
            // drawn.
            Run("CollabPrototypeCameras");
            Assert.Contains("Cameras OFF", Output);
            Assert.DoesNotContain(Blue, Drawn());
        }
    }
}
