// Stand-in for Rhino's API (RhinoCommon), which can't be had here: plain point-based geometry with
// only the members that the plug-in and the host stand-in call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    /// <summary>
    /// Rhino.Geometry.Point3d
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);

        public bool Unitize()
        {
            var length = Length;
            if (length == 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }
    }

    /// <summary>A 4x4 matrix, row-major: M03, M13 and M23 hold the translation.</summary>
    public struct Transform
    {
        public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
        public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
        public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
        public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            var w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
    }

    /// <summary>Every kind of geometry here is a list of points; the kinds differ only by type.</summary>
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        public List<Point3d> Points { get; private set; } = new List<Point3d>();

        public GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.Points = new List<Point3d>(Points);
            return copy;
        }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
            return true;
        }

        /// <summary>
        /// The accurate flag is ignored in this stub, which always gives the exact box of the
        /// points; RhinoCommon may return a looser box when it is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            if (Points.Count == 0) return BoundingBox.Empty;
            return new BoundingBox(
                new Point3d(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
                new Point3d(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z)));
        }

        /// <summary>
        /// This stub writes only the type name and the point list and ignores the options, unlike
        /// RhinoCommon, whose ToJSON encodes the object as an openNURBS archive; only the stub's
        /// FromJSON reads this back.
        /// </summary>
        public string ToJSON(SerializationOptions options) => JsonSerializer.Serialize(new
        {
            type = GetType().Name,
            points = Points.Select(p => new[] { p.X, p.Y, p.Z }),
        });
    }

    public class Curve : GeometryBase { }
    public class Brep : GeometryBase { }
    public class SubD : GeometryBase { }

    public class Mesh : GeometryBase
    {
        /// <summary>
        /// The display density is ignored in this stub, which copies the SubD's points into a mesh
        /// instead of meshing the subdivision surface as RhinoCommon does.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => Copy<Mesh>(subd);
    }

    public class Surface : GeometryBase
    {
        public Brep ToBrep() => Copy<Brep>(this);
    }

    public class Extrusion : Surface { }

    public class Point : GeometryBase
    {
        public Point() { }
        public Point(Point3d location) { Points.Add(location); }
        public Point3d Location => Points[0];
    }

    public class PointCloud : GeometryBase
    {
        public int Count => Points.Count;
        /// <summary>
        /// Each call returns a detached item in this stub, so setting its Location leaves the cloud
        /// unchanged, unlike RhinoCommon, where the item refers back to the cloud.
        /// </summary>
        public PointCloudItem this[int index] => new PointCloudItem { Location = Points[index] };
    }

    public class PointCloudItem
    {
        public Point3d Location { get; set; }
    }
}

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        /// <summary>Reads what GeometryBase.ToJSON writes; null for anything else.</summary>
        public static CommonObject FromJSON(string json)
        {
            try
            {
                var root = JsonDocument.Parse(json).RootElement;
                var type = typeof(GeometryBase).Assembly.GetType("Rhino.Geometry." + root.GetProperty("type").GetString());
                if (type == null || !typeof(GeometryBase).IsAssignableFrom(type) || type.IsAbstract) return null;
                var geometry = (GeometryBase)Activator.CreateInstance(type);
                foreach (var p in root.GetProperty("points").EnumerateArray())
                    geometry.Points.Add(new Point3d(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble()));
                return geometry;
            }
            catch (Exception) { return null; }
        }

        internal static T Copy<T>(GeometryBase source) where T : GeometryBase, new()
        {
            var copy = new T();
            copy.Points.AddRange(source.Points);
            return copy;
        }
    }
}

namespace Rhino.FileIO
{
    public class SerializationOptions
    {
        public bool WriteUserData { get; set; }
    }

    public class FileWriteOptions
    {
        public int FileVersion { get; set; }
        public bool IncludeHistory { get; set; }
        public bool IncludeRenderMeshes { get; set; }
        public bool IncludePreviewImage { get; set; }
        public bool WriteUserData { get; set; }
        public bool SuppressDialogBoxes { get; set; }
    }
}
