/*
 * Plain data carriers for the collaboration features: objects, users, locks, layers, layouts,
 * transforms, attribute changes, cameras, login, projects and chat. Each is a bag of public
 * get/set properties with a parameterless constructor, which is the shape System.Text.Json can
 * populate. Most strings default to empty so absent fields don't leave nulls. Properties without
 * an initializer stay null when absent.
 */
using System;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.Geometry;

namespace CollabPrototype
{
    /// <summary>Data sent from client to add an object.</summary>
    public class RhinoObjectData
    {
        public string ObjectId { get; set; } = "";
        public string ObjectType { get; set; } = "";
        public string GeometryJson { get; set; } = "";
        /// <summary>
        /// These three have no initializer, so they are null unless set.
        /// </summary>
        public string LayerName { get; set; }
        public string Username { get; set; }
        public string UserColor { get; set; }
    }

    public class UserInfo
    {
        public string Username { get; set; } = "";
        public string Color { get; set; } = "";
        public string Kaomoji { get; set; } = "";
    }

    public class LockInfo
    {
        public string ObjectId { get; set; } = "";
        public string Username { get; set; } = "";
        public string UserColor { get; set; } = "";
    }

    public class LayerData
    {
        public string LayerName { get; set; } = "";
        public int ColorR { get; set; }
        public int ColorG { get; set; }
        public int ColorB { get; set; }
        /// <summary>
        /// Defaults to true, so data that omits Visible describes a visible layer.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool Locked { get; set; }
        public string? ParentLayerName { get; set; }
        public string? OldLayerName { get; set; }
        public string? Username { get; set; }
        public string? UserColor { get; set; }
    }

    public class LayoutData
    {
        public string Name { get; set; } = "";
        public string? OldName { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public string? Username { get; set; }
        public string? UserColor { get; set; }
    }

    public class TransformData
    {
        public string[] ObjectIds { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Values are kept as a flat array, and no length is enforced here.
        /// </summary>
        public double[] Matrix { get; set; } = Array.Empty<double>();
        public string? Username { get; set; }
        public string? UserColor { get; set; }
    }

    public class AttributeChangeData
    {
        public string ObjectId { get; set; } = "";
        public string? LayerName { get; set; }
        public string? Username { get; set; }
        public string? UserColor { get; set; }
    }

    /// <summary>
    /// CameraConduit turns PosX/Y/Z and TargetX/Y/Z into points and draws a marker and a label.
    /// When the two points are more than 0.01 apart, it also draws a direction line and a triangle.
    /// UserColor is matched by its colored-circle emoji and falls back to green.
    /// </summary>
    public class CameraData
    {
        public string Username { get; set; } = "";
        public string UserColor { get; set; } = "";
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
        public double TargetX { get; set; }
        public double TargetY { get; set; }
        public double TargetZ { get; set; }
    }

    public class LoginResult
    {
        public string Token { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
    }

    public class ProjectInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class ChatIncoming
    {
        /// <summary>
        /// Id, ClientId and SentAt are nullable, so chat messages lacking them still fit this type.
        /// </summary>
        public string? Id { get; set; }
        public string? ClientId { get; set; }
        public string Username { get; set; } = "";
        public string Color { get; set; } = "";
        public string Text { get; set; } = "";
        public string? SentAt { get; set; }
    }

    /// <summary>
    /// Holds the same username, color and text as ChatIncoming, without the identifiers or the
    /// timestamp.
    /// </summary>
    public class ChatHistoryEntry
    {
        public string Username { get; set; } = "";
        public string Color { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
