using System;
using System.Collections.Concurrent;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace CollabPrototype
{
    /// <summary>
    /// Display conduit that draws other users' cameras as colored objects in the viewport.
    /// Camera: point (position marker) + direction line + triangle (view direction indicator).
    /// The user's username label is drawn at the camera position.
    /// </summary>
    public class CameraConduit : DisplayConduit
    {
        // Colors matching the kaomoji user colors
        private static readonly Color[] DrawColors = new Color[]
        {
            Color.FromArgb(0, 200, 80),    // 🟢 green
            Color.FromArgb(60, 140, 255),  // 🔵 blue
            Color.FromArgb(255, 210, 0),   // 🟡 yellow
            Color.FromArgb(180, 80, 255),  // 🟣 purple
            Color.FromArgb(255, 150, 0),   // 🟠 orange
            Color.FromArgb(255, 60, 60),   // 🔴 red
            Color.FromArgb(220, 220, 220), // ⚪ white
            Color.FromArgb(180, 120, 60),  // 🟤 brown
        };

        /// <summary>All known user cameras (username → camera data). Thread-safe.</summary>
        public ConcurrentDictionary<string, CameraData> UserCameras { get; } = new();

        /// <summary>
        /// Maps a user's color string to a draw color by the first listed emoji it contains, so the
        /// order of the checks decides ties. An unrecognized or empty string falls back to green; a
        /// null string throws.
        /// </summary>
        private static Color GetDrawColor(string userColor)
        {
            if (userColor.Contains("🟢")) return DrawColors[0];
            if (userColor.Contains("🔵")) return DrawColors[1];
            if (userColor.Contains("🟡")) return DrawColors[2];
            if (userColor.Contains("🟣")) return DrawColors[3];
            if (userColor.Contains("🟠")) return DrawColors[4];
            if (userColor.Contains("🔴")) return DrawColors[5];
            if (userColor.Contains("⚪")) return DrawColors[6];
            if (userColor.Contains("🟤")) return DrawColors[7];
            return DrawColors[0];
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Cameras are drawn only in perspective viewports; parallel views such as Top or Front
            // skip the whole overlay.
            if (!e.Viewport.IsPerspectiveProjection) return;

            // Enumerating a ConcurrentDictionary does not throw when other threads add or remove
            // cameras, though a frame may show a mix of old and new entries.
            foreach (var kvp in UserCameras)
            {
                var cam = kvp.Value;
                var color = GetDrawColor(cam.UserColor);
                var pos = new Point3d(cam.PosX, cam.PosY, cam.PosZ);
                var target = new Point3d(cam.TargetX, cam.TargetY, cam.TargetZ);

                // Camera direction vector
                var dir = target - pos;

                // 1. Draw camera position marker
                e.Display.DrawPoint(pos, PointStyle.RoundActivePoint, 8, color);

                // 2. Draw a direction line and a small triangle from camera position toward target
                if (dir.Length > 0.01)
                {
                    dir.Unitize();
                    // Line length is 30% of the camera-target distance, capped at 20 units: a
                    // distance of 10 gives 3, a distance of 100 gives 20.
                    var lineEnd = pos + dir * Math.Min(20.0, target.DistanceTo(pos) * 0.3);
                    e.Display.DrawLine(pos, lineEnd, color, 2);

                    // Compute perpendicular vector for the triangle base
                    var up = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
                    // When the view direction is nearly parallel to Z, the cross product with Z is
                    // close to zero, so X is used to get a usable side vector.
                    if (up.Length < 0.01) up = Vector3d.CrossProduct(dir, Vector3d.XAxis);
                    up.Unitize();

                    // Triangle depth is 25% of the distance, capped at 15, with a half-width of
                    // 40% of the depth: a distance of 40 gives depth 10 and base width 8.
                    var triangleLength = Math.Min(15.0, target.DistanceTo(pos) * 0.25);
                    var halfW = triangleLength * 0.4;

                    var leftCorner = pos + dir * triangleLength + up * halfW;
                    var rightCorner = pos + dir * triangleLength - up * halfW;

                    // Draw triangle edges
                    e.Display.DrawLine(pos, leftCorner, color, 1);
                    e.Display.DrawLine(pos, rightCorner, color, 1);
                    e.Display.DrawLine(leftCorner, rightCorner, color, 1);
                }

                // 3. Draw username label at camera position
                e.Display.DrawDot(pos, cam.Username, color, Color.White);
            }
        }

        /// <summary>
        /// Removing an unknown username does nothing.
        /// </summary>
        public void RemoveUser(string username)
        {
            UserCameras.TryRemove(username, out _);
        }
    }
}
