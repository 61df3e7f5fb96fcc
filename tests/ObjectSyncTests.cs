/*
 * Checks that object changes made here go out to the peer as messages, and that the peer's object
 * messages change the connected document without being sent back. Geometry travels as the stub's
 * JSON of a type name and a point list: Json and PointData build it for the peer side, and
 * FromJSON reads it back to check outgoing messages. Transforms go as a flattened row-major 4x4
 * matrix, and an object first met in a peer message keeps the peer's id in what this side sends
 * about it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CollabPrototype.Tests
{
    /// <summary>Jobs 7-12: object edits go out to the peer, and the peer's edits change the document.</summary>
    public class ObjectSyncTests : SyncTest
    {
        /// <summary>
        /// Appends the points to the given empty geometry and serialises it, so Json(new Point(),
        /// (1,2,3)) gives {"type":"Point","points":[[1,2,3]]}; the options may be null because the
        /// stub's ToJSON ignores them.
        /// </summary>
        internal static string Json(GeometryBase geometry, params Point3d[] points)
        {
            geometry.Points.AddRange(points);
            return geometry.ToJSON(null);
        }

        /// <summary>
        /// Builds a point message at (x, 2, 3); x is the only coordinate the tests vary.
        /// </summary>
        internal static RhinoObjectData PointData(string id, double x, string layer = "Default") =>
            new RhinoObjectData { ObjectId = id, ObjectType = "Point", GeometryJson = Json(new Rhino.Geometry.Point(), new Point3d(x, 2, 3)), LayerName = layer };

        static Point3d[] Points(Guid id) => Doc.Objects.FindId(id).Geometry.Points.ToArray();

        [Fact]
        public async Task LocalAddEditLayerChangeDeleteAndUndeleteReachThePeer()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);

            var id = Run("Line 0,0,0 10,0,0");
            var added = Next<RhinoObjectData>("ObjectAdded");
            Assert.Equal((id.ToString(), "Curve", "Default"), (added.ObjectId, added.ObjectType, added.LayerName));
            // Points[1] is the line's second endpoint, so the round trip through JSON keeps the
            // points in order.
            Assert.Equal(new Point3d(10, 0, 0), ((GeometryBase)Rhino.Runtime.CommonObject.FromJSON(added.GeometryJson)).Points[1]);

            Run($"Edit {id} 0,0,0 0,7,0");
            var modified = Next<RhinoObjectData>("ObjectModified");
            Assert.Equal(new Point3d(0, 7, 0), ((GeometryBase)Rhino.Runtime.CommonObject.FromJSON(modified.GeometryJson)).Points[1]);
            Assert.Equal(id.ToString(), modified.ObjectId);

            Run("Layer Walls");
            Next<LayerData>("LayerAdded");
            Run($"ChangeLayer {id} Walls");
            // The is var pattern always matches; it only names the message so that both fields fit
            // in one tuple.
            Assert.Equal((id.ToString(), "Walls"), (Next<RhinoObjectData>("ObjectModified") is var moved ? (moved.ObjectId, moved.LayerName) : default));

            Run($"Delete {id}");
            Assert.Equal(id.ToString(), Next<string>("ObjectDeleted"));
            // Undoing the delete goes out as an ObjectAdded with the same id, not with a new one.
            Run("Undo");
            Assert.Equal(id.ToString(), Next<RhinoObjectData>("ObjectAdded").ObjectId);
            NothingMore();
        }

        [Fact]
        public async Task LocalMoveIsOneRowMajorMatrixAndCopyGoesOutAsAnAdd()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var id = Run("Box 0,0,0 1,1,1");
            Next<RhinoObjectData>("ObjectAdded");

            Run($"Move {id} 5,6,7");
            var moved = Next<TransformData>("ObjectsTransformed");
            Assert.Equal(new[] { id.ToString() }, moved.ObjectIds);
            // Row-major flattening puts the translation at positions 3, 7 and 11, matching M03,
            // M13 and M23.
            Assert.Equal(new double[] { 1, 0, 0, 5, 0, 1, 0, 6, 0, 0, 1, 7, 0, 0, 0, 1 }, moved.Matrix);

            // The copy gets its own id and is announced as an add of a Brep, not as a transform of
            // the box.
            var copy = Run($"Copy {id} 0,0,3");
            var added = Next<RhinoObjectData>("ObjectAdded");
            Assert.NotEqual(id, copy);
            Assert.Equal((copy.ToString(), "Brep"), (added.ObjectId, added.ObjectType));
            NothingMore();
        }

        [Fact]
        public async Task PeerAddModifyTransformAndDeleteChangeTheDocumentWithoutEcho()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var id = Guid.NewGuid();

            await Peer.SendObjectAddedAsync(PointData(id.ToString(), 1));
            Pump(() => Doc.Objects.FindId(id) != null);
            Assert.Equal(new Point3d(1, 2, 3), Points(id)[0]);

            await Peer.SendObjectModifiedAsync(PointData(id.ToString(), 4));
            Pump(() => Points(id)[0].X == 4);

            // Row-major: scale x by 2, then move by (10, 20, 30).
            await Peer.SendTransformAsync(new TransformData { ObjectIds = new[] { id.ToString() }, Matrix = new double[] { 2, 0, 0, 10, 0, 1, 0, 20, 0, 0, 1, 30, 0, 0, 0, 1 } });
            // Applying the matrix to (4, 2, 3) gives x = 2*4 + 10 = 18, y = 2 + 20 = 22 and z = 3
            // + 30 = 33.
            Pump(() => Points(id)[0].X == 18);
            Assert.Equal(new Point3d(18, 22, 33), Points(id)[0]);

            Assert.True(await Peer.SendObjectDeletedAsync(id.ToString()));
            Pump(() => !Doc.Objects.Any());
            NothingMore();
        }

        [Fact]
        public async Task PeerEditsGoToTheConnectedDocumentWhileAnotherIsActive()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var connected = Doc;
            // A new document becomes Doc, while the session stays on the one kept in connected;
            // the last assertion checks that the new document was left untouched.
            RhinoDoc.Create();
            var id = Guid.NewGuid();

            await Peer.SendObjectAddedAsync(PointData(id.ToString(), 1));
            Pump(() => connected.Objects.FindId(id) != null);
            await Peer.SendObjectModifiedAsync(PointData(id.ToString(), 4));
            Pump(() => connected.Objects.FindId(id).Geometry.Points[0].X == 4);
            await Peer.SendLayerAddedAsync(new LayerData { LayerName = "Roof" });
            Pump(() => connected.Layers.FindByFullPath("Roof", -1) > 0);
            Assert.True(await Peer.SendObjectDeletedAsync(id.ToString()));
            Pump(() => !connected.Objects.Any());
            Assert.Equal((0, -1), (Doc.Objects.Count(), Doc.Layers.FindByFullPath("Roof", -1)));
        }

        [Fact]
        public async Task PeerObjectOnANewLayerCreatesTheLayer()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var id = Guid.NewGuid();

            await Peer.SendObjectAddedAsync(PointData(id.ToString(), 1, "Roof"));
            Pump(() => Doc.Objects.FindId(id) != null);
            // The object's layer index leads to a layer named Roof, which this side had to create
            // for the peer's object.
            Assert.Equal("Roof", Doc.Layers[Doc.Objects.FindId(id).Attributes.LayerIndex].Name);

            await Peer.SendObjectModifiedAsync(PointData(id.ToString(), 1, "Default"));
            // Moving the object back to Default shows up as layer index 0.
            Pump(() => Doc.Objects.FindId(id).Attributes.LayerIndex == 0);
        }

        [Fact]
        public async Task LocalEditsOfAnObjectKnownUnderAnotherIdCarryThePeersId()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            // A modify for an object this side never saw adds it under a local id of its own.
            await Peer.SendObjectModifiedAsync(PointData("wall-1", 1));
            Pump(() => Doc.Objects.Any());
            var local = Doc.Objects.Single().Id;

            Run($"Edit {local} 2,2,2");
            // Outgoing messages use the peer's id wall-1, not the local Guid the object was added
            // under.
            Assert.Equal("wall-1", Next<RhinoObjectData>("ObjectModified").ObjectId);
            Run($"Move {local} 1,0,0");
            Assert.Equal(new[] { "wall-1" }, Next<TransformData>("ObjectsTransformed").ObjectIds);
            Run($"Delete {local}");
            Assert.Equal("wall-1", Next<string>("ObjectDeleted"));
        }

        [Fact]
        public async Task TransformIsDroppedWhenTheCommandAlsoAddedObjects()
        {
            await JoinAsync();
            await JoinPeerAsync(Peer);
            var id = Run("Point 0,0,0");
            Next<RhinoObjectData>("ObjectAdded");

            // One command that moves the point and adds another object.
            var xform = Transform.Translation(new Vector3d(1, 0, 0));
            RhinoDoc.RaiseBeforeTransformObjects(new RhinoTransformObjectsEventArgs(xform, new[] { Doc.Objects.FindId(id) }, false));
            // Transform changes the point list in place, so the duplicate is moved and then
            // swapped in with Replace, which leaves the old geometry as it was until then.
            var moved = Doc.Objects.FindId(id).Geometry.Duplicate();
            moved.Transform(xform);
            Doc.Objects.Replace(id, moved);
            Doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(5, 5, 5)), null);
            Command.RaiseEndCommand();

            // Only the added point goes out; because the same command also added an object,
            // neither the transform nor a modify for the moved point follows.
            Next<RhinoObjectData>("ObjectAdded");
            NothingMore();
        }
    }
}
