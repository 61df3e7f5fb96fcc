// Stand-in for Rhino's command line: the plug-in's commands by EnglishName and the few modelling
// commands the host stand-in offers, each going through the RhinoCommon stand-in's tables so that
// the same document events fire as in Rhino.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class CommandLine
    {
        static readonly Dictionary<string, Command> PlugInCommands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static RhinoObject _lastDeleted;

        /// <summary>Loads the assembly and constructs its PlugIn subclass, then each of its commands.</summary>
        public static PlugIn LoadPlugIn(string path)
        {
            var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
            {
                var command = (Command)Activator.CreateInstance(type);
                PlugInCommands[command.EnglishName] = command;
            }
            return plugIn;
        }

        /// <summary>Runs one line; leading _ and - of the command name are ignored. EndCommand follows every command.</summary>
        public static bool Run(string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            var name = words[0].TrimStart('_', '-');
            var doc = RhinoDoc.ActiveDoc;
            Result result;
            try { result = Execute(doc, name, words.Skip(1).ToArray()); }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
            {
                RhinoApp.WriteLine($"{name}: {ex.Message}");
                result = Result.Failure;
            }
            Command.RaiseEndCommand();
            RhinoDoc.ActiveDoc?.Views.Redraw();
            return result == Result.Success;
        }

        static Result Execute(RhinoDoc doc, string name, string[] args)
        {
            if (PlugInCommands.TryGetValue(name, out var command)) return command.Execute(doc);
            switch (name.ToLowerInvariant())
            {
                case "point": doc.Objects.Add(Shape(new Rhino.Geometry.Point(), args), null); return Result.Success;
                case "line": doc.Objects.Add(Shape(new Curve(), args), null); return Result.Success;
                case "box":
                {
                    Point3d a = ParsePoint(args[0]), b = ParsePoint(args[1]);
                    var box = new Brep();
                    foreach (var z in new[] { a.Z, b.Z })
                        box.Points.AddRange(new[] { new Point3d(a.X, a.Y, z), new Point3d(b.X, a.Y, z), new Point3d(b.X, b.Y, z), new Point3d(a.X, b.Y, z) });
                    doc.Objects.Add(box, null);
                    return Result.Success;
                }
                case "list": List(doc); return Result.Success;
                case "selnone": doc.Objects.UnselectAll(); return Result.Success;
                // Undo here only puts back the object most recently removed by Delete, unlike
                // Rhino, whose Undo reverses the last undoable command of any kind.
                case "undo":
                    if (_lastDeleted == null || !doc.Objects.Undelete(_lastDeleted)) return Fail("Nothing to undo.");
                    _lastDeleted = null;
                    return Result.Success;
                case "close":
                    doc.Close();
                    RhinoDoc.Create();
                    return Result.Success;
                case "exit": Application.Exit(); return Result.Success;
                case "layer":
                {
                    // A full path such as Walls::Doors makes a child of an existing layer.
                    int split = args[0].LastIndexOf("::", StringComparison.Ordinal);
                    var layer = new Layer { Name = split < 0 ? args[0] : args[0].Substring(split + 2) };
                    if (split >= 0)
                    {
                        var parentPath = args[0].Substring(0, split);
                        int parent = doc.Layers.FindByFullPath(parentPath, -1);
                        if (parent < 0) return Fail($"Unknown layer: {parentPath}");
                        layer.ParentLayerId = doc.Layers[parent].Id;
                    }
                    return doc.Layers.Add(layer) >= 0 ? Result.Success : Fail($"Layer {args[0]} exists.");
                }
                case "layerrename": return EditLayer(doc, args[0], layer => layer.Name = args[1]);
                case "layerhide": return EditLayer(doc, args[0], layer => layer.IsVisible = false);
                case "layerdelete":
                    return doc.Layers.Delete(doc.Layers.FindByFullPath(args[0], -1), true) ? Result.Success : Fail($"Unknown layer: {args[0]}");
                case "layout":
                    if (args.Length >= 3) doc.Views.AddPageView(args[0], ParseNumber(args[1]), ParseNumber(args[2]));
                    else doc.Views.AddPageView(args[0]);
                    return Result.Success;
                case "layoutsize":
                case "layoutclose":
                {
                    var page = doc.Views.GetPageViews().FirstOrDefault(p => p.PageName == args[0]);
                    if (page == null) return Fail($"Unknown layout: {args[0]}");
                    if (name.ToLowerInvariant() == "layoutclose") page.Close();
                    else { page.PageWidth = ParseNumber(args[1]); page.PageHeight = ParseNumber(args[2]); }
                    return Result.Success;
                }
            }
            if (!new[] { "edit", "move", "copy", "delete", "select", "changelayer" }.Contains(name.ToLowerInvariant()))
                return Fail($"Unknown command: {name}");

            var matches = doc.Objects.Where(o => o.Id.ToString().StartsWith(args[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count != 1) return Fail($"Unknown object: {args[0]}");
            var obj = matches[0];
            switch (name.ToLowerInvariant())
            {
                case "edit":
                {
                    var geometry = obj.Geometry.Duplicate();
                    geometry.Points.Clear();
                    return doc.Objects.Replace(obj.Id, Shape(geometry, args.Skip(1).ToArray())) ? Result.Success : Result.Failure;
                }
                case "move":
                case "copy":
                {
                    var xform = Transform.Translation(ParsePoint(args[1]) - new Point3d(0, 0, 0));
                    bool copy = name.ToLowerInvariant() == "copy";
                    RhinoDoc.RaiseBeforeTransformObjects(new RhinoTransformObjectsEventArgs(xform, new[] { obj }, copy));
                    var moved = obj.Geometry.Duplicate();
                    moved.Transform(xform);
                    if (!copy) return doc.Objects.Replace(obj.Id, moved) ? Result.Success : Result.Failure;
                    var attributes = obj.Attributes.Duplicate();
                    attributes.ObjectId = Guid.Empty;
                    doc.Objects.Add(moved, attributes);
                    return Result.Success;
                }
                case "delete":
                    if (!doc.Objects.Delete(obj)) return Result.Failure;
                    _lastDeleted = obj;
                    return Result.Success;
                case "select": obj.Select(true); return Result.Success;
                default:
                {
                    int index = doc.Layers.FindByFullPath(args[1], -1);
                    if (index < 0) return Fail($"Unknown layer: {args[1]}");
                    var attributes = obj.Attributes.Duplicate();
                    attributes.LayerIndex = index;
                    return doc.Objects.ModifyAttributes(obj.Id, attributes, true) ? Result.Success : Result.Failure;
                }
            }
        }

        static Result EditLayer(RhinoDoc doc, string layerName, Action<Layer> change)
        {
            int index = doc.Layers.FindByFullPath(layerName, -1);
            if (index < 0) return Fail($"Unknown layer: {layerName}");
            var layer = doc.Layers[index];
            change(layer);
            return doc.Layers.Modify(layer, index, true) ? Result.Success : Result.Failure;
        }

        static void List(RhinoDoc doc)
        {
            foreach (var obj in doc.Objects)
                RhinoApp.WriteLine($"Object {obj.Id} {obj.ObjectType} layer={doc.Layers[obj.Attributes.LayerIndex]?.FullPath} points={string.Join(" ", obj.Geometry.Points)}"
                    + (obj.IsSelected(false) > 0 ? " selected" : ""));
            foreach (var layer in doc.Layers)
                RhinoApp.WriteLine($"Layer {layer.FullPath} visible={layer.IsVisible} locked={layer.IsLocked}");
            foreach (var page in doc.Views.GetPageViews())
                RhinoApp.WriteLine($"Layout {page.PageName} {Text(page.PageWidth)}x{Text(page.PageHeight)}");
        }

        static Result Fail(string message)
        {
            RhinoApp.WriteLine(message);
            return Result.Failure;
        }

        static GeometryBase Shape(GeometryBase geometry, string[] points)
        {
            if (points.Length == 0) throw new FormatException("points are missing.");
            geometry.Points.AddRange(points.Select(ParsePoint));
            return geometry;
        }

        static Point3d ParsePoint(string text)
        {
            var parts = text.Split(',');
            if (parts.Length != 3) throw new FormatException($"'{text}' is not a point x,y,z.");
            return new Point3d(ParseNumber(parts[0]), ParseNumber(parts[1]), ParseNumber(parts[2]));
        }

        static double ParseNumber(string text) => double.Parse(text, CultureInfo.InvariantCulture);
        static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
