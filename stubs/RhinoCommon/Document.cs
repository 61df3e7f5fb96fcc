// Stand-in for Rhino's API (RhinoCommon), which can't be had here: the document, its object, layer
// and view tables, and the document events, raised by the tables as Rhino raises them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
    }

    public class RhinoDoc
    {
        static readonly Dictionary<uint, RhinoDoc> Open = new Dictionary<uint, RhinoDoc>();
        static uint _lastSerialNumber;

        public static RhinoDoc ActiveDoc { get; private set; }
        public uint RuntimeSerialNumber { get; }
        public bool Modified { get; set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }

        RhinoDoc()
        {
            RuntimeSerialNumber = ++_lastSerialNumber;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable();
        }

        /// <summary>Host hook: a new document with layer "Default" and a perspective view, made the active one.</summary>
        public static RhinoDoc Create()
        {
            var doc = new RhinoDoc();
            doc.Layers.Add(new Layer { Name = "Default" });
            doc.Modified = false;
            lock (Open) Open[doc.RuntimeSerialNumber] = doc;
            return ActiveDoc = doc;
        }

        /// <summary>Host hook: raises CloseDocument and forgets the document.</summary>
        public void Close()
        {
            CloseDocument?.Invoke(this, new DocumentEventArgs { Document = this });
            lock (Open) Open.Remove(RuntimeSerialNumber);
            if (ActiveDoc == this) ActiveDoc = null;
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (Open) return Open.TryGetValue(serialNumber, out var doc) ? doc : null;
        }

        /// <summary>Writes the layers and objects as JSON, this stand-in's own file format.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(new
                {
                    layers = Layers.Select(l => l.Name),
                    objects = Objects.Select(o => new { id = o.Id, layer = Layers[o.Attributes.LayerIndex]?.Name, geometry = o.Geometry.ToJSON(null) }),
                }));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Export always writes this stub's JSON format, unlike RhinoCommon, which picks the export
        /// format from the file extension.
        /// </summary>
        public bool Export(string path) => WriteFile(path, new FileWriteOptions());

        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        /// <summary>Host hook: whoever transforms objects announces it first, as Rhino's transform commands do.</summary>
        public static void RaiseBeforeTransformObjects(RhinoTransformObjectsEventArgs e) => BeforeTransformObjects?.Invoke(null, e);

        internal static void Raise(LayerTableEventArgs e) => LayerTableEvent?.Invoke(null, e);
        internal static void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs(obj));
        internal static void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs(obj));
        internal static void RaiseUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs(obj));
        internal static void RaiseReplace(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(null, e);
        internal static void Raise(RhinoModifyObjectAttributesEventArgs e) => ModifyObjectAttributes?.Invoke(null, e);
        internal static void RaiseSelect(RhinoObject obj, bool selected) =>
            (selected ? SelectObjects : DeselectObjects)?.Invoke(null, new RhinoObjectSelectionEventArgs { Document = obj.Document, RhinoObjects = new[] { obj } });
        internal static void Raise(RhinoDeselectAllObjectsEventArgs e) => DeselectAllObjects?.Invoke(null, e);
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectType { None, Point, PointSet, Curve, Surface, Brep, Mesh, Extrusion, SubD }

    public class ObjectAttributes
    {
        public Guid ObjectId { get; set; }
        public int LayerIndex { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        bool _selected;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id => Attributes.ObjectId;
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }

        public ObjectType ObjectType => Geometry switch
        {
            Rhino.Geometry.Point _ => ObjectType.Point,
            PointCloud _ => ObjectType.PointSet,
            Curve _ => ObjectType.Curve,
            Extrusion _ => ObjectType.Extrusion,
            Surface _ => ObjectType.Surface,
            Brep _ => ObjectType.Brep,
            Mesh _ => ObjectType.Mesh,
            SubD _ => ObjectType.SubD,
            _ => ObjectType.None,
        };

        /// <summary>
        /// The checkSubObjects argument is ignored, and only 0 or 1 comes back. RhinoCommon can
        /// also return 2 for a persistently selected object.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

        /// <summary>Raises SelectObjects or DeselectObjects when the selection changes.</summary>
        public int Select(bool on)
        {
            if (_selected == on) return 0;
            _selected = on;
            RhinoDoc.RaiseSelect(this, on);
            return 1;
        }

        internal void SetSelected(bool on) => _selected = on;
    }

    public class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        /// <summary>The names from the top level down, joined by "::", for a layer of a document.</summary>
        public string FullPath => Table?.FullPath(this) ?? Name;
        internal LayerTable Table { get; set; }
        internal bool IsDeleted { get; set; }
        internal Layer Duplicate() => (Layer)MemberwiseClone();
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        public Guid ObjectId { get; internal set; }
        public RhinoObject NewRhinoObject { get; internal set; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
        public RhinoObject RhinoObject { get; internal set; }
        public ObjectAttributes OldAttributes { get; internal set; }
        public ObjectAttributes NewAttributes { get; internal set; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        public RhinoTransformObjectsEventArgs(Transform transform, RhinoObject[] objects, bool objectsWillBeCopied)
        {
            Transform = transform;
            Objects = objects;
            ObjectsWillBeCopied = objectsWillBeCopied;
        }
        public Transform Transform { get; }
        public RhinoObject[] Objects { get; }
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
        public RhinoObject[] RhinoObjects { get; internal set; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        /// <summary>Keeps attributes.ObjectId when no object has it yet; otherwise a new id.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes();
            if (attrs.ObjectId == Guid.Empty || FindId(attrs.ObjectId) != null) attrs.ObjectId = Guid.NewGuid();
            var obj = new RhinoObject(_doc, geometry, attrs);
            _objects.Add(obj);
            _doc.Modified = true;
            RhinoDoc.RaiseAdd(obj);
            return obj.Id;
        }

        public bool Delete(RhinoObject obj, bool quiet = true)
        {
            if (!_objects.Remove(obj)) return false;
            _doc.Modified = true;
            RhinoDoc.RaiseDelete(obj);
            return true;
        }

        /// <summary>Puts a deleted object back under its own id.</summary>
        public bool Undelete(RhinoObject obj)
        {
            if (obj.Document != _doc || FindId(obj.Id) != null) return false;
            _objects.Add(obj);
            _doc.Modified = true;
            RhinoDoc.RaiseUndelete(obj);
            return true;
        }

        /// <summary>The object keeps its id; ReplaceRhinoObject, then DeleteRhinoObject and AddRhinoObject are raised.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes = false)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null) return false;
            var replacement = new RhinoObject(_doc, geometry, old.Attributes.Duplicate());
            replacement.SetSelected(old.IsSelected(false) > 0);
            _objects[_objects.IndexOf(old)] = replacement;
            _doc.Modified = true;
            RhinoDoc.RaiseReplace(new RhinoReplaceObjectEventArgs { ObjectId = objectId, NewRhinoObject = replacement });
            RhinoDoc.RaiseDelete(old);
            RhinoDoc.RaiseAdd(replacement);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = objectId;
            _doc.Modified = true;
            RhinoDoc.Raise(new RhinoModifyObjectAttributesEventArgs { Document = _doc, RhinoObject = obj, OldAttributes = old, NewAttributes = obj.Attributes });
            return true;
        }

        /// <summary>Deselects every object and raises DeselectAllObjects once.</summary>
        public int UnselectAll()
        {
            var selected = _objects.Where(o => o.IsSelected(false) > 0).ToList();
            foreach (var obj in selected) obj.SetSelected(false);
            RhinoDoc.Raise(new RhinoDeselectAllObjectsEventArgs { Document = _doc });
            return selected.Count;
        }

        /// <summary>Enumerates a snapshot, so the table may change while it is read.</summary>
        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified }

    public class LayerTableEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
        public LayerTableEventType EventType { get; internal set; }
        public Layer OldState { get; internal set; }
        public Layer NewState { get; internal set; }
    }

    /// <summary>Deleted layers keep their index, as object attributes refer to layers by index.</summary>
    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>A copy of the layer; change it and hand it to Modify.</summary>
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index].Duplicate() : null;

        internal string FullPath(Layer layer)
        {
            var parent = layer.ParentLayerId == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = this.FirstOrDefault(l => FullPath(l) == layerPath);
            return layer?.Index ?? notFoundReturnValue;
        }

        /// <summary>Returns the new index, or -1 when the name is empty or already taken at that level.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || this.Any(l => l.Name == layer.Name && l.ParentLayerId == layer.ParentLayerId)) return -1;
            var added = layer.Duplicate();
            added.Index = _layers.Count;
            added.Table = this;
            _layers.Add(added);
            _doc.Modified = true;
            RhinoDoc.Raise(new LayerTableEventArgs { Document = _doc, EventType = LayerTableEventType.Added, NewState = added.Duplicate() });
            return added.Index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var old = this[layerIndex];
            if (old == null || old.IsDeleted) return false;
            var updated = newSettings.Duplicate();
            updated.Id = old.Id;
            updated.Index = layerIndex;
            updated.Table = this;
            _layers[layerIndex] = updated;
            _doc.Modified = true;
            RhinoDoc.Raise(new LayerTableEventArgs { Document = _doc, EventType = LayerTableEventType.Modified, OldState = old, NewState = updated.Duplicate() });
            return true;
        }

        public bool Delete(int layerIndex, bool quiet)
        {
            var old = this[layerIndex];
            if (old == null || old.IsDeleted) return false;
            _layers[layerIndex].IsDeleted = true;
            _doc.Modified = true;
            RhinoDoc.Raise(new LayerTableEventArgs { Document = _doc, EventType = LayerTableEventType.Deleted, OldState = old });
            return true;
        }

        /// <summary>
        /// Deleted layers are skipped here, unlike RhinoCommon, where enumerating the layer table
        /// also yields deleted layers, which callers filter out by their public IsDeleted flag.
        /// IsDeleted is internal in this stub.
        /// </summary>
        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable
    {
        readonly List<RhinoPageView> _pageViews = new List<RhinoPageView>();

        internal ViewTable()
        {
            // The document has this one perspective view, fixed when the table is made, as its
            // ActiveView. In Rhino, by contrast, the active view follows the user's choice among
            // several views.
            ActiveView = new RhinoView(new RhinoViewport
            {
                IsPerspectiveProjection = true,
                CameraLocation = new Point3d(60, -80, 50),
                CameraTarget = new Point3d(0, 0, 0),
            });
        }

        public RhinoView ActiveView { get; }

        /// <summary>Host hook: raised by Redraw, so the host repaints its window.</summary>
        public static event EventHandler RedrawRequested;

        public void Redraw() => RedrawRequested?.Invoke(this, EventArgs.Empty);

        public RhinoPageView[] GetPageViews() { lock (_pageViews) return _pageViews.ToArray(); }

        /// <summary>A new layout; without a size it gets an A4 landscape page, in millimetres.</summary>
        public RhinoPageView AddPageView(string title) => AddPageView(title, 297, 210);

        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            var page = new RhinoPageView(this) { PageName = title, PageWidth = pageWidth, PageHeight = pageHeight };
            lock (_pageViews) _pageViews.Add(page);
            return page;
        }

        internal void Remove(RhinoPageView page) { lock (_pageViews) _pageViews.Remove(page); }
    }
}
