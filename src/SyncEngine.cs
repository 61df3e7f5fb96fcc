/*
 * Keeps one Rhino document in step with peers through a CollabConnection. Local document, command,
 * selection and layer events become messages sent on background tasks, and incoming messages are
 * applied on the UI thread. Two concurrent maps link peer ids to local object ids. The _receiving
 * flag is raised while remote changes are applied, so the local handlers do not send them back
 * out. Selection drives an object-lock exchange, transforms are gathered between
 * BeforeTransformObjects and EndCommand and sent once as a matrix, and layouts are found by
 * polling page views on Idle. Both disconnect paths write the document to a temp file, upload it,
 * disconnect and release the document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Commands;

namespace CollabPrototype
{
    public class SyncEngine
    {
        /// <summary>
        /// Peer id to local object id. A peer id is the GUID string of the object on the side that
        /// created it. After a local Replace the object gets a new local id but keeps its peer id,
        /// and this map is what still links the two.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> _remoteToLocal = new ConcurrentDictionary<string, Guid>();
        /// <summary>
        /// Inverse of _remoteToLocal, and every handler updates both maps together. GetRemoteId
        /// falls back to the GUID string when a local id has no entry, so unmapped objects are
        /// still addressed by their own id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _localToRemote = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Raised while remote changes are applied. Every local event handler returns early while
        /// it is set, which is what stops applied changes from being sent straight back to peers.
        /// </summary>
        private bool _receiving;
        /// <summary>
        /// Locks held by peers, keyed by peer id. Objects listed here are deselected as soon as the
        /// user selects them, and local delete, replace and layer changes to them are not sent.
        /// </summary>
        private readonly ConcurrentDictionary<string, LockInfo> _remoteLocks = new ConcurrentDictionary<string, LockInfo>();
        /// <summary>
        /// Peer ids this client has sent a lock for, used as a set (the byte value means nothing).
        /// TryAdd and TryRemove make sure each lock and each unlock message goes out only once per
        /// change.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _myLocks = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Draws the peer-locked objects. AttachEvents hands it the id map so it can resolve peer
        /// ids to local objects.
        /// </summary>
        private readonly LockConduit _lockConduit = new LockConduit();
        private readonly CameraConduit _cameraConduit = new CameraConduit();
        /// <summary>
        /// Fires every 500 ms while cameras are toggled on and calls BroadcastCamera. It is null
        /// while cameras are off.
        /// </summary>
        private System.Threading.Timer _cameraTimer;
        private bool _camerasEnabled;
        /// <summary>
        /// Set for a short time when layer visibility or lock state changes, locally or from a
        /// peer. Rhino deselects objects then, and without this flag those deselections would
        /// release this client's locks.
        /// </summary>
        private volatile bool _suppressLocks;
        /// <summary>
        /// Transform captured in BeforeTransformObjects. It stays pending until
        /// FlushPendingTransform sends it at the end of the command.
        /// </summary>
        private Transform? _pendingTransform;
        /// <summary>
        /// Local ids of the objects the pending transform moves. OnReplaceRhinoObject swaps each
        /// old id for the new id, so the set names the objects as they exist after the command.
        /// </summary>
        private HashSet<Guid> _pendingTransformIds;
        /// <summary>
        /// Set when a new local object is added during a command. It makes FlushPendingTransform
        /// drop the pending transform, and OnCommandEnded resets it.
        /// </summary>
        private volatile bool _newObjectAdded;
        /// <summary>
        /// Set by every remote apply. The Idle handler redraws once and clears it, so a burst of
        /// remote changes costs one redraw.
        /// </summary>
        private volatile bool _needsRedraw;
        /// <summary>
        /// Guards both save-and-close flows against running twice. It also stops layout polling and
        /// the sends made at command end.
        /// </summary>
        private volatile bool _disconnecting;
        /// <summary>
        /// Runtime serial number of the synced document. A value of 0 means no document is synced,
        /// and IsConnectedDocument then returns false for every document.
        /// </summary>
        private uint _connectedDocSerialNumber;
        /// <summary>
        /// Object ids whose next add or delete event is ignored. OnReplaceRhinoObject puts both the
        /// old and the new id here, so add or delete events raised for a replace are not sent as
        /// separate adds and deletes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _skipEvents = new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// Layout name to page size as of the last poll. Each poll compares the current pages
        /// against it to work out adds, deletes and resizes, and remote applies update it so they
        /// are not echoed back.
        /// </summary>
        private readonly Dictionary<string, LayoutData> _lastLayoutSnapshot = new Dictionary<string, LayoutData>();
        private DateTime _lastLayoutPoll = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between layout polls. Idle fires far more often than this.
        /// </summary>
        private const int LayoutPollMs = 500;
        /// <summary>
        /// Set while a remote layout change is applied, so the Idle poll skips that moment.
        /// </summary>
        private bool _applyingRemoteLayout;

        public CollabConnection Connection { get; }

        public SyncEngine(CollabConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Callers set this before a deliberate disconnect. The status handler then does not treat
        /// the "Disconnected: " status as a dropped connection and does not run
        /// SaveDisconnectAndClose.
        /// </summary>
        public void SetDisconnecting(bool value)
        {
            _disconnecting = value;
        }

        /// <summary>
        /// Ends a remote apply begun by setting _receiving. Clearing Modified keeps changes made by
        /// peers from leaving the document marked as unsaved, and it also clears the flag for any
        /// local edits.
        /// </summary>
        private void EndRemoteApply(RhinoDoc doc)
        {
            _receiving = false;
            if (doc == null) return;
            // A failure to clear the flag is ignored, so the apply still counts as finished.
            try { doc.Modified = false; } catch { }
        }

        public void SetConnectedDocument(RhinoDoc doc)
        {
            // A null document stores 0, which unbinds the engine from any document.
            _connectedDocSerialNumber = doc?.RuntimeSerialNumber ?? 0;
        }

        /// <summary>
        /// Clears the id maps, lock tables, skip list, pending transform and layout snapshot. The
        /// document serial, the flags and the lock conduit's own table are left as they are.
        /// </summary>
        public void ResetSyncState()
        {
            _remoteToLocal.Clear();
            _localToRemote.Clear();
            _remoteLocks.Clear();
            _myLocks.Clear();
            _skipEvents.Clear();
            _pendingTransform = null;
            _pendingTransformIds = null;
            _lastLayoutSnapshot.Clear();
        }

        /// <summary>
        /// Maps every object of the connected (or active) document to a remote id equal to its own id.
        /// </summary>
        public void SeedMappingsFromDoc()
        {
            // Falls back to the active document when no document is bound yet. This differs from
            // GetConnectedDoc, which returns null in that case.
            var doc = _connectedDocSerialNumber != 0
                ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                : RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                foreach (var obj in doc.Objects)
                {
                    if (obj == null) continue;
                    var guid = obj.Id;
                    if (guid == Guid.Empty) continue;
                    // Existing entries are kept, so an object already remapped after a replace
                    // keeps its peer id rather than being reset to its own id.
                    if (_localToRemote.ContainsKey(guid)) continue;
                    var remoteId = guid.ToString();
                    _localToRemote[guid] = remoteId;
                    _remoteToLocal[remoteId] = guid;
                }
            }
            catch (Exception ex)
            {
                // The write is itself guarded, so a logging failure cannot escape the seeding.
                try { RhinoApp.WriteLine($"[CollabPrototype] SeedMappings error: {ex.Message}"); } catch { }
            }
        }

        private bool IsConnectedDocument(RhinoDoc doc)
        {
            if (_connectedDocSerialNumber == 0) return false;
            // A null document gives a null serial, which never equals a nonzero serial, so the
            // result is false.
            return doc?.RuntimeSerialNumber == _connectedDocSerialNumber;
        }

        private bool IsConnectedDocument(uint serialNumber)
        {
            if (_connectedDocSerialNumber == 0) return false;
            return serialNumber == _connectedDocSerialNumber;
        }

        /// <summary>
        /// Returns null when no document is bound. Callers that use it therefore ignore remote
        /// changes until SetConnectedDocument has run.
        /// </summary>
        private RhinoDoc GetConnectedDoc()
        {
            return _connectedDocSerialNumber != 0
                ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                : null;
        }

        public void SetLockConduitEnabled(bool enabled)
        {
            _lockConduit.Enabled = enabled;
        }

        /// <summary>
        /// Subscribes to Rhino and connection events, shares the id map with the lock conduit and
        /// starts layout polling. Each subscription is added without checking, so calling this
        /// twice would run every handler twice.
        /// </summary>
        public void AttachEvents()
        {
            RhinoDoc.CloseDocument += OnCloseDocument;

            Command.EndCommand += OnCommandEnded;

            RhinoDoc.LayerTableEvent += OnLayerTableEvent;

            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;

            RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

            RhinoDoc.SelectObjects += OnSelectObjects;
            RhinoDoc.DeselectObjects += OnDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;

            Connection.ObjectAdded += OnRemoteObjectAdded;
            Connection.ObjectDeleted += OnRemoteObjectDeleted;
            Connection.ObjectModified += OnRemoteObjectModified;
            Connection.ObjectsTransformed += OnRemoteObjectsTransformed;
            Connection.CameraUpdated += OnRemoteCameraUpdated;
            Connection.ObjectLocked += OnRemoteObjectLocked;
            Connection.ObjectUnlocked += OnRemoteObjectUnlocked;

            Connection.LayerAdded += OnRemoteLayerAdded;
            Connection.LayerModified += OnRemoteLayerModified;
            Connection.LayerDeleted += OnRemoteLayerDeleted;

            Connection.LayoutAdded += OnRemoteLayoutAdded;
            Connection.LayoutModified += OnRemoteLayoutModified;
            Connection.LayoutDeleted += OnRemoteLayoutDeleted;

            Connection.UserIdentityReceived += OnUserIdentity;
            Connection.UserJoined += OnUserJoined;
            Connection.UserLeft += OnUserLeft;
            Connection.SessionKicked += OnSessionKicked;

            // Any status that starts with "Disconnected" clears all lock and transform state. Only
            // a status that starts with "Disconnected: " also saves and closes, and only when no
            // deliberate disconnect is under way and a document is bound. For example,
            // "Disconnected" alone clears the locks and nothing else.
            Connection.ConnectionStatusChanged += status =>
            {
                RhinoApp.WriteLine($"[CollabPrototype] {status}");
                if (status.StartsWith("Disconnected"))
                {
                    _remoteLocks.Clear();
                    _myLocks.Clear();
                    _lockConduit.LockedObjects.Clear();
                    _skipEvents.Clear();
                    _pendingTransform = null;
                    _pendingTransformIds = null;

                    if (status.StartsWith("Disconnected: ") && !_disconnecting && _connectedDocSerialNumber != 0)
                    {
                        SaveDisconnectAndClose();
                    }
                }
            };

            // Hands over the same dictionary instance rather than a copy, so the conduit sees
            // every later mapping change.
            _lockConduit.RemoteToLocal = _remoteToLocal;
            _lockConduit.Enabled = true;

            Connection.ReplayCompleted += OnReplayCompleted;

            StartLayoutPolling();
            RhinoApp.WriteLine("[CollabPrototype] SyncEngine attached.");
        }

        /// <summary>
        /// Unsubscribes the Rhino-side handlers, stops the camera timer and disconnects. Each step
        /// is wrapped so that one failure does not skip the rest.
        /// </summary>
        public void DetachEvents()
        {
            try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }
            try { RhinoDoc.CloseDocument -= OnCloseDocument; } catch { }
            try { RhinoDoc.LayerTableEvent -= OnLayerTableEvent; } catch { }
            try { RhinoDoc.AddRhinoObject -= OnAddRhinoObject; } catch { }
            try { RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject; } catch { }
            try { RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject; } catch { }
            try { RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject; } catch { }
            try { RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes; } catch { }
            try { RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects; } catch { }
            try { RhinoDoc.SelectObjects -= OnSelectObjects; } catch { }
            try { RhinoDoc.DeselectObjects -= OnDeselectObjects; } catch { }
            try { RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects; } catch { }
            try { Command.EndCommand -= OnCommandEnded; } catch { }
            try { _cameraTimer?.Dispose(); _cameraTimer = null; } catch { }
            // Runs the disconnect on the thread pool and waits at most 2 s, so shutdown cannot
            // hang on the network.
            try { Task.Run(async () => { try { await Connection.DisconnectAsync(); } catch { } }).Wait(2000); } catch { }
        }

        private string GetRemoteId(Guid localId)
        {
            // For example, an object replaced locally from id A to id B has B mapped to A's
            // string, so peers keep seeing A. An id with no entry maps to its own GUID string.
            return _localToRemote.TryGetValue(localId, out var rid) ? rid : localId.ToString();
        }

        /// <summary>
        /// Turns a local selection into a lock request. Each selected object that a peer has locked
        /// is deselected again and reported, and every other object is claimed once through TryAdd.
        /// </summary>
        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (_suppressLocks) return;
            foreach (var obj in e.RhinoObjects)
            {
                var remoteId = GetRemoteId(obj.Id);
                if (_remoteLocks.TryGetValue(remoteId, out var lockInfo))
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // The deselect this raises reaches OnDeselectObjects, but no unlock is
                        // sent because the object was never added to _myLocks.
                        obj.Select(false);
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                        RhinoApp.WriteLine($"[CollabPrototype] {lockInfo.UserColor} Object locked by {lockInfo.Username}");
                    }));
                }
                else if (_myLocks.TryAdd(remoteId, 0))
                {
                    // Sent without waiting, so selection is never held up by the network, and a
                    // send failure is not observed here.
                    Task.Run(() => Connection.SendLockObjectAsync(remoteId));
                }
            }
        }

        /// <summary>
        /// Sends an unlock only for objects this client had locked. Deselecting an object that was
        /// never claimed sends nothing.
        /// </summary>
        private void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (_suppressLocks) return;
            foreach (var obj in e.RhinoObjects)
            {
                var remoteId = GetRemoteId(obj.Id);
                if (_myLocks.TryRemove(remoteId, out _))
                {
                    Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
                }
            }
        }

        /// <summary>
        /// Unlike single deselection there is no document check here. Every lock this client holds
        /// is released.
        /// </summary>
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (_suppressLocks) return;
            // Keys is a snapshot of the dictionary, so each captured remoteId belongs to its own
            // task before Clear empties the set.
            foreach (var remoteId in _myLocks.Keys)
            {
                Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
            }
            _myLocks.Clear();
        }

        /// <summary>
        /// Records the peer's lock for the conduit and for selection checks. On the UI thread, if
        /// the object is currently selected here, this client's selection and lock are dropped so
        /// the peer's claim wins.
        /// </summary>
        private void OnRemoteObjectLocked(LockInfo info)
        {
            _remoteLocks[info.ObjectId] = info;
            _lockConduit.LockedObjects[info.ObjectId] = info;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                // A peer id is resolved through the map first and then read as a GUID. If neither
                // works, the view is still redrawn so the lock marker updates.
                if (!_remoteToLocal.TryGetValue(info.ObjectId, out var localId) && !Guid.TryParse(info.ObjectId, out localId))
                {
                    doc.Views.Redraw();
                    return;
                }
                var obj = doc.Objects.FindId(localId);
                if (obj != null && obj.IsSelected(false) > 0)
                {
                    // A peer took this object: drop our own selection and lock.
                    _receiving = true;
                    try { obj.Select(false); }
                    finally { _receiving = false; }
                    if (_myLocks.TryRemove(info.ObjectId, out _))
                    {
                        Task.Run(() => Connection.SendUnlockObjectAsync(info.ObjectId));
                    }
                    RhinoApp.WriteLine($"[CollabPrototype] {info.UserColor} {info.Username} selected this object — releasing your selection");
                }
                doc.Views.Redraw();
            }));
        }

        /// <summary>
        /// Forgets the peer lock in both tables and redraws so the lock marker disappears.
        /// </summary>
        private void OnRemoteObjectUnlocked(string objectId)
        {
            _remoteLocks.TryRemove(objectId, out _);
            _lockConduit.LockedObjects.TryRemove(objectId, out _);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }));
        }

        /// <summary>
        /// Flips camera sharing. When on, the timer starts at once with a 500 ms period. When off,
        /// the timer is disposed and all peer cameras drawn so far are cleared.
        /// </summary>
        public bool ToggleCameras()
        {
            _camerasEnabled = !_camerasEnabled;
            if (_camerasEnabled)
            {
                _cameraConduit.Enabled = true;
                _cameraTimer = new System.Threading.Timer(BroadcastCamera, null, 0, 500);
            }
            else
            {
                _cameraTimer?.Dispose();
                _cameraTimer = null;
                _cameraConduit.UserCameras.Clear();
                _cameraConduit.Enabled = false;
            }
            return _camerasEnabled;
        }

        /// <summary>
        /// Runs on a timer thread and reads the viewport on the UI thread. Nothing is sent before
        /// an identity has arrived, or when the active view is not a perspective projection.
        /// </summary>
        private void BroadcastCamera(object state)
        {
            if (!Connection.IsConnected || Connection.MyIdentity == null) return;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
                if (view == null) return;
                var viewport = view.ActiveViewport;
                if (!viewport.IsPerspectiveProjection) return;
                var location = viewport.CameraLocation;
                var target = viewport.CameraTarget;
                var me = Connection.MyIdentity;
                var data = new CameraData
                {
                    Username = me.Username,
                    UserColor = me.Color,
                    PosX = location.X,
                    PosY = location.Y,
                    PosZ = location.Z,
                    TargetX = target.X,
                    TargetY = target.Y,
                    TargetZ = target.Z
                };
                Task.Run(() => Connection.SendCameraAsync(data));
            }));
        }

        /// <summary>
        /// Updates are ignored while cameras are off. Keying by username keeps only the latest
        /// camera for each user.
        /// </summary>
        private void OnRemoteCameraUpdated(CameraData data)
        {
            if (!_camerasEnabled) return;
            _cameraConduit.UserCameras[data.Username] = data;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }));
        }

        /// <summary>
        /// Only prints a welcome banner, and does so on the UI thread because it writes to the
        /// command line.
        /// </summary>
        private void OnUserIdentity(UserInfo info)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("════════════════════════════════════════");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("    ✨ RhinoCollab ✨");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine($"    {info.Kaomoji}  Welcome, {info.Username}!");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine($"    Your color: {info.Color}");
                RhinoApp.WriteLine("    You are now synced in real-time.");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("    (｡◕‿◕｡) Let's create something!");
                RhinoApp.WriteLine("    Type CollabPrototypeCameras to see other users' views.");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("════════════════════════════════════════");
                RhinoApp.WriteLine("");
            }));
        }

        private void OnUserJoined(UserInfo info)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.WriteLine($"{info.Color} {info.Kaomoji} {info.Username} joined the project!");
            }));
        }

        /// <summary>
        /// The camera is removed at once, off the UI thread, and the redraw then drops it from the
        /// view.
        /// </summary>
        private void OnUserLeft(UserInfo info)
        {
            _cameraConduit.RemoveUser(info.Username);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.WriteLine($"{info.Color} (；‿；) {info.Username} left the project.");
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }));
        }

        /// <summary>
        /// After printing the reason, this takes the same save, upload and close path as a dropped
        /// connection.
        /// </summary>
        private void OnSessionKicked(string reason)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("════════════════════════════════════════");
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("    [CollabPrototype] Session ended");
                RhinoApp.WriteLine("    " + reason);
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("════════════════════════════════════════");
                RhinoApp.WriteLine("");
            }));
            SaveDisconnectAndClose();
        }

        /// <summary>
        /// Saves the bound document to a temp file on the UI thread, uploads it in the background
        /// if the session was live, then disconnects and closes the document without a prompt.
        /// _disconnecting stays set from start to finish and is cleared only after the close.
        /// </summary>
        public void SaveDisconnectAndClose()
        {
            if (_disconnecting) return;
            _disconnecting = true;

            // Connection state and the document serial are captured now because the disconnect and
            // the final cleanup change them later.
            string projectId = Connection.CurrentProjectId;
            bool wasConnected = Connection.IsConnected || Connection.IsReconnecting;
            uint docSerial = _connectedDocSerialNumber;

            _skipEvents.Clear();
            _pendingTransform = null;
            _pendingTransformIds = null;
            try { RhinoApp.Idle -= OnIdleLayoutPoll; } catch { }
            try { _cameraTimer?.Dispose(); _cameraTimer = null; } catch { }

            // Carries the saved path, or null, from the UI-thread export to the background upload
            // task.
            var exportTcs = new TaskCompletionSource<string>();
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                string savedPath = null;
                try
                {
                    var doc = docSerial != 0 ? RhinoDoc.FromRuntimeSerialNumber(docSerial) : RhinoDoc.ActiveDoc;
                    if (doc != null && projectId != null)
                    {
                        // For example, project "p1" is saved to RhinoCollab\autosave_p1.3dm under
                        // the temp folder, so each project reuses one file.
                        string dir = Path.Combine(Path.GetTempPath(), "RhinoCollab");
                        Directory.CreateDirectory(dir);
                        savedPath = Path.Combine(dir, "autosave_" + projectId + ".3dm");
                        // Falls back to Export when the full write fails. A failed fallback leaves
                        // savedPath null, and nothing is uploaded.
                        if (!WriteFullDoc(doc, savedPath))
                        {
                            try
                            {
                                if (!doc.Export(savedPath)) savedPath = null;
                            }
                            catch { savedPath = null; }
                        }
                        if (savedPath != null && File.Exists(savedPath))
                        {
                            long sizeKb = new FileInfo(savedPath).Length / 1024;
                            RhinoApp.WriteLine($"[CollabPrototype] Saved local snapshot ({sizeKb} KB), uploading...");
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[CollabPrototype] Local save failed: {ex.Message}");
                    savedPath = null;
                }
                // Camera sharing is switched off here, on the UI thread, before the result is
                // released.
                if (_camerasEnabled) ToggleCameras();
                exportTcs.TrySetResult(savedPath);
            }));

            Task.Run(async () =>
            {
                string pathToUpload = null;
                bool uploadSucceeded = false;
                try
                {
                    // Waits at most 10 s for the UI thread to finish the export. If it takes
                    // longer, the path is treated as missing and no upload happens.
                    var finished = await Task.WhenAny(exportTcs.Task, Task.Delay(10000));
                    pathToUpload = finished == exportTcs.Task ? exportTcs.Task.Result : null;
                    if (wasConnected && pathToUpload != null && File.Exists(pathToUpload))
                    {
                        try
                        {
                            Task uploadTask = Connection.SaveProjectFileAsync(pathToUpload);
                            // The upload gets at most 25 s. After a timeout the session is closed
                            // anyway and the local file is kept.
                            if (await Task.WhenAny(uploadTask, Task.Delay(25000)) == uploadTask)
                            {
                                await uploadTask;
                                uploadSucceeded = true;
                                RhinoApp.WriteLine("[CollabPrototype] Upload complete.");
                            }
                            else
                            {
                                RhinoApp.WriteLine($"[CollabPrototype] Upload timed out after 25 s; closing anyway. Local copy is at: {pathToUpload}");
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"[CollabPrototype] Upload failed: {ex.Message}. Local copy is at: {pathToUpload}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[CollabPrototype] Disconnect+save error: {ex.Message}");
                }

                // Runs whether or not the save and upload succeeded.
                try { await Connection.DisconnectAsync(); } catch { }

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        try
                        {
                            var doc = docSerial != 0 ? RhinoDoc.FromRuntimeSerialNumber(docSerial) : RhinoDoc.ActiveDoc;
                            if (doc != null)
                            {
                                // Clearing Modified first means the scripted close does not stop
                                // to ask about unsaved changes.
                                doc.Modified = false;
                                RhinoApp.RunScript("_-Close _No", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"[CollabPrototype] Close error: {ex.Message}");
                        }
                        // The temp file is deleted only after a confirmed upload. In every other
                        // case it stays where the log message said.
                        if (uploadSucceeded && pathToUpload != null)
                        {
                            try { File.Delete(pathToUpload); } catch { }
                        }
                    }
                    finally
                    {
                        // Runs even if the close throws, so a later connection is not blocked by a
                        // stale serial or guard.
                        _connectedDocSerialNumber = 0;
                        _disconnecting = false;
                    }
                }));
            });
        }

        /// <summary>
        /// Runs inside Rhino's close event, so the document is written synchronously here while it
        /// still exists. Only the upload and disconnect move to the background.
        /// </summary>
        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (!Connection.IsConnected || _disconnecting) return;
            var closingDoc = e.Document;
            // A null document is let through and handled as the bound one, through the ActiveDoc
            // fallback below.
            if (closingDoc != null && !IsConnectedDocument(closingDoc)) return;
            _disconnecting = true;

            string projectId = Connection.CurrentProjectId;
            string savedPath = null;
            try
            {
                var doc = e.Document ?? RhinoDoc.ActiveDoc;
                if (doc != null && projectId != null)
                {
                    string dir = Path.Combine(Path.GetTempPath(), "RhinoCollab");
                    Directory.CreateDirectory(dir);
                    savedPath = Path.Combine(dir, "autosave_" + projectId + ".3dm");
                    if (!WriteFullDoc(doc, savedPath))
                    {
                        try
                        {
                            if (!doc.Export(savedPath)) savedPath = null;
                        }
                        catch { savedPath = null; }
                    }
                }
            }
            catch { savedPath = null; }

            if (_camerasEnabled) ToggleCameras();
            // Unbound at once, so events raised while the document closes are no longer sent to
            // peers.
            _connectedDocSerialNumber = 0;

            // Unlike SaveDisconnectAndClose this upload has no time limit. The temp file is
            // deleted only after the upload completes.
            Task.Run(async () =>
            {
                try
                {
                    if (savedPath != null && File.Exists(savedPath))
                    {
                        await Connection.SaveProjectFileAsync(savedPath);
                        try { File.Delete(savedPath); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[CollabPrototype] Upload failed: {ex.Message}. Local copy is at: {savedPath}");
                }
                try { await Connection.DisconnectAsync(); } catch { }
                // Cleared only after the disconnect finishes, so a second close cannot start
                // another upload meanwhile.
                _disconnecting = false;
            });
        }

        /// <summary>
        /// The parent is sent as its full path rather than an id, because layer ids differ between
        /// peers.
        /// </summary>
        private LayerData BuildLayerData(Layer layer, string oldName = null)
        {
            // The parent is looked up by a linear scan of the active document's layers. If none
            // matches, the parent stays null and the layer is described as top level.
            var doc = RhinoDoc.ActiveDoc;
            string parentName = null;
            if (layer.ParentLayerId != Guid.Empty && doc != null)
            {
                foreach (var candidate in doc.Layers)
                {
                    if (candidate.Id == layer.ParentLayerId)
                    {
                        parentName = candidate.FullPath;
                        break;
                    }
                }
            }
            return new LayerData
            {
                LayerName = layer.Name,
                OldLayerName = oldName,
                ColorR = layer.Color.R,
                ColorG = layer.Color.G,
                ColorB = layer.Color.B,
                Visible = layer.IsVisible,
                Locked = layer.IsLocked,
                ParentLayerName = parentName
            };
        }

        /// <summary>
        /// A peer's layer is found by its full path: the parent's full path, then the given name.
        /// </summary>
        private static string LayerPath(LayerData data, string name)
        {
            // For example, parent "A::B" and name "C" give "A::B::C", and a null parent gives just
            // "C".
            return data.ParentLayerName != null ? data.ParentLayerName + "::" + name : name;
        }

        /// <summary>
        /// Sends layer adds, deletes, modifies and undeletes made in the bound document. Each
        /// message carries the full-path description built by BuildLayerData.
        /// </summary>
        private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;

            var eventType = e.EventType;
            if (eventType == LayerTableEventType.Modified)
            {
                var newState = e.NewState;
                var oldState = e.OldState;
                if (newState != null && oldState != null
                    && (newState.IsVisible != oldState.IsVisible || newState.IsLocked != oldState.IsLocked))
                {
                    // Visibility/lock changes deselect objects; keep those from releasing locks.
                    _suppressLocks = true;
                    // The reset is queued on the UI thread, so the flag stays up until the queued
                    // work runs, after the deselections raised by this change.
                    RhinoApp.InvokeOnUiThread(new Action(() => { _suppressLocks = false; }));
                }
            }

            if (eventType == LayerTableEventType.Added)
            {
                var layer = e.NewState;
                if (layer == null) return;
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerAddedAsync(data));
                return;
            }

            if (eventType == LayerTableEventType.Deleted)
            {
                var layer = e.OldState;
                if (layer == null) return;
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerDeletedAsync(data));
                return;
            }

            if (eventType == LayerTableEventType.Modified)
            {
                var layer = e.NewState;
                var oldLayer = e.OldState;
                if (layer == null) return;
                // oldName is set only on a rename. For example, "Walls" renamed to "Wall" sends
                // OldLayerName "Walls", and a color change sends null.
                string oldName = oldLayer != null && oldLayer.Name != layer.Name ? oldLayer.Name : null;
                var data = BuildLayerData(layer, oldName);
                Task.Run(() => Connection.SendLayerModifiedAsync(data));
                return;
            }

            // An undeleted layer is announced as an add, and peers' add handling skips it if the
            // path already exists.
            if (eventType == LayerTableEventType.Undeleted)
            {
                var layer = e.NewState;
                if (layer == null) return;
                var data = BuildLayerData(layer);
                Task.Run(() => Connection.SendLayerAddedAsync(data));
            }
        }

        /// <summary>
        /// Adds a peer's layer under its parent's full path, on the bound document. The existence
        /// check makes repeated adds harmless.
        /// </summary>
        private void OnRemoteLayerAdded(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                // A layer already at that full path is left alone, so a repeated add message
                // changes nothing.
                if (doc.Layers.FindByFullPath(LayerPath(data, data.LayerName), -1) >= 0) return;

                _receiving = true;
                try
                {
                    var layer = new Layer
                    {
                        Name = data.LayerName,
                        Color = Color.FromArgb(data.ColorR, data.ColorG, data.ColorB),
                        IsVisible = data.Visible,
                        IsLocked = data.Locked
                    };
                    // If the parent path is not found, the layer is added at top level.
                    if (data.ParentLayerName != null)
                    {
                        int parentIndex = doc.Layers.FindByFullPath(data.ParentLayerName, -1);
                        if (parentIndex >= 0)
                            layer.ParentLayerId = doc.Layers[parentIndex].Id;
                    }
                    doc.Layers.Add(layer);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                }

                // Only messages that carry a username are logged.
                if (data.Username != null)
                {
                    string color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine($"{color} {data.Username} added layer \"{data.LayerName}\"");
                }
            }));
        }

        /// <summary>
        /// Looks up the layer in three steps: the new full path, then the old path on a rename,
        /// then the bare name for a top-level layer that was moved under a parent. For example, a
        /// rename from "A::Old" to "A::New" misses "A::New" and then finds "A::Old".
        /// </summary>
        private void OnRemoteLayerModified(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                int index = doc.Layers.FindByFullPath(LayerPath(data, data.LayerName), -1);
                if (index < 0 && data.OldLayerName != null)
                    index = doc.Layers.FindByFullPath(LayerPath(data, data.OldLayerName), -1);
                // A top-level layer that was moved under a parent is still found by its name.
                if (index < 0 && data.ParentLayerName != null)
                    index = doc.Layers.FindByFullPath(data.LayerName, -1);
                if (index < 0) return;

                _receiving = true;
                // A change to visibility or lock deselects objects, and _suppressLocks keeps that
                // from releasing this client's locks.
                _suppressLocks = true;
                try
                {
                    var layer = doc.Layers[index];
                    layer.Name = data.LayerName;
                    layer.Color = Color.FromArgb(data.ColorR, data.ColorG, data.ColorB);
                    layer.IsVisible = data.Visible;
                    layer.IsLocked = data.Locked;
                    if (data.ParentLayerName != null)
                    {
                        int parentIndex = doc.Layers.FindByFullPath(data.ParentLayerName, -1);
                        if (parentIndex >= 0)
                            layer.ParentLayerId = doc.Layers[parentIndex].Id;
                    }
                    else
                    {
                        // A message with no parent moves the layer to top level.
                        layer.ParentLayerId = Guid.Empty;
                    }
                    // The final true applies the change quietly.
                    doc.Layers.Modify(layer, index, true);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                    _suppressLocks = false;
                }

                if (data.Username != null)
                {
                    string color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine($"{color} {data.Username} modified layer \"{data.LayerName}\"");
                }
            }));
        }

        /// <summary>
        /// Only a layer found at the exact full path is deleted. A missing layer is ignored.
        /// </summary>
        private void OnRemoteLayerDeleted(LayerData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                int index = doc.Layers.FindByFullPath(LayerPath(data, data.LayerName), -1);
                if (index < 0) return;

                _receiving = true;
                try
                {
                    // Deleted quietly, and _receiving keeps the layer event from being sent back
                    // to peers.
                    doc.Layers.Delete(index, true);
                    doc.Views.Redraw();
                }
                finally
                {
                    _receiving = false;
                }

                if (data.Username != null)
                {
                    string color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine($"{color} {data.Username} deleted layer \"{data.LayerName}\"");
                }
            }));
        }

        /// <summary>
        /// Records the transform and the ids it will move, for sending once when the command ends.
        /// Copying transforms are skipped because the copies arrive as new objects through
        /// OnAddRhinoObject.
        /// </summary>
        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (e.ObjectsWillBeCopied) return;

            _pendingTransform = e.Transform;
            // A fresh set each time. A second transform within one command replaces the first, so
            // only the last one is sent.
            _pendingTransformIds = new HashSet<Guid>();
            foreach (var obj in e.Objects)
            {
                if (obj != null && obj.Id != Guid.Empty)
                    _pendingTransformIds.Add(obj.Id);
            }
        }

        /// <summary>
        /// Sends the pending transform once, as a 16-value matrix with peer ids. The id set is left
        /// for OnCommandEnded to clear.
        /// </summary>
        private void FlushPendingTransform()
        {
            var xform = _pendingTransform;
            var ids = _pendingTransformIds;
            _pendingTransform = null;
            if (!xform.HasValue || ids == null || ids.Count == 0) return;
            // Nothing is sent if a new object was added during the command.
            if (_newObjectAdded) return;

            var remoteIds = new List<string>();
            foreach (var id in ids)
                remoteIds.Add(GetRemoteId(id));

            var m = xform.Value;
            // Row-major order, M[r][c] at index r*4+c. For example, a move by (5,0,0) gives
            // matrix[3] = 5.
            var matrix = new double[]
            {
                m.M00, m.M01, m.M02, m.M03,
                m.M10, m.M11, m.M12, m.M13,
                m.M20, m.M21, m.M22, m.M23,
                m.M30, m.M31, m.M32, m.M33
            };
            var data = new TransformData { ObjectIds = remoteIds.ToArray(), Matrix = matrix };
            Task.Run(() => Connection.SendTransformAsync(data));
        }

        /// <summary>
        /// Writes a full version-8 file with history, render meshes, preview and user data, and no
        /// dialogs. Any exception counts as failure, and callers then fall back to Export.
        /// </summary>
        private static bool WriteFullDoc(RhinoDoc doc, string path)
        {
            try
            {
                var options = new Rhino.FileIO.FileWriteOptions
                {
                    FileVersion = 8,
                    IncludeHistory = true,
                    IncludeRenderMeshes = true,
                    IncludePreviewImage = true,
                    WriteUserData = true,
                    SuppressDialogBoxes = true
                };
                return doc.WriteFile(path, options);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "" for null geometry. If JSON with user data fails, it retries with default
        /// options, and returns "" only when both attempts fail.
        /// </summary>
        private static string SerializeGeometry(GeometryBase g)
        {
            if (g == null) return "";
            try
            {
                var options = new Rhino.FileIO.SerializationOptions { WriteUserData = true };
                return g.ToJSON(options) ?? "";
            }
            catch
            {
                try { return g.ToJSON(null) ?? ""; }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Announces a new local object under its own id as peer id, after recording the mapping.
        /// Objects added by remote applies are filtered out by _receiving, and objects whose ids
        /// are already mapped or listed in _skipEvents are filtered out by the checks below.
        /// </summary>
        private void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;
            // TryRemove both checks and consumes the skip entry, so only the one event raised for
            // a replace is ignored.
            if (_skipEvents.TryRemove(e.ObjectId, out _)) return;
            if (_localToRemote.ContainsKey(e.ObjectId)) return;

            // Marks the command as having created an object, which stops FlushPendingTransform
            // from sending this command's transform.
            _newObjectAdded = true;
            var localId = e.ObjectId;
            string objectType = e.TheObject.ObjectType.ToString();
            // The geometry is duplicated here so the background task serializes a private copy,
            // not the live document object.
            var geometry = e.TheObject.Geometry.Duplicate();
            string layerName = e.TheObject.Document?.Layers[e.TheObject.Attributes.LayerIndex]?.FullPath;
            string remoteId = localId.ToString();
            _localToRemote[localId] = remoteId;
            _remoteToLocal[remoteId] = localId;

            Task.Run(async () =>
            {
                // If the geometry produces empty JSON nothing is sent, but the mapping recorded
                // above stays.
                string json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = objectType,
                    GeometryJson = json,
                    LayerName = layerName
                };
                await Connection.SendObjectAddedAsync(data);
            });
        }

        /// <summary>
        /// Announces a delete only for mapped objects, and releases this client's lock on the
        /// object first.
        /// </summary>
        private void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;
            if (_skipEvents.TryRemove(e.ObjectId, out _)) return;
            if (!_localToRemote.TryGetValue(e.ObjectId, out var remoteId)) return;
            // Objects locked by a peer are not announced, and their mapping is kept.
            if (_remoteLocks.ContainsKey(remoteId)) return;

            if (_myLocks.TryRemove(remoteId, out _))
            {
                Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
            }
            _localToRemote.TryRemove(e.ObjectId, out _);
            _remoteToLocal.TryRemove(remoteId, out _);
            Task.Run(() => Connection.SendObjectDeletedAsync(remoteId));
        }

        /// <summary>
        /// An undeleted object is sent again as an add under its own id. There is no skip check or
        /// mapping check here.
        /// </summary>
        private void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.TheObject.Document)) return;

            var localId = e.ObjectId;
            string objectType = e.TheObject.ObjectType.ToString();
            var geometry = e.TheObject.Geometry.Duplicate();
            string layerName = e.TheObject.Document?.Layers[e.TheObject.Attributes.LayerIndex]?.FullPath;
            string remoteId = localId.ToString();
            _localToRemote[localId] = remoteId;
            _remoteToLocal[remoteId] = localId;

            Task.Run(async () =>
            {
                string json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = objectType,
                    GeometryJson = json,
                    LayerName = layerName
                };
                await Connection.SendObjectAddedAsync(data);
            });
        }

        /// <summary>
        /// Keeps the peer id when Rhino swaps an object for one with a new id: the mapping moves to
        /// the new id and both ids are put in the skip list. The change is then either left to the
        /// pending transform or sent as a modify with full geometry.
        /// </summary>
        private void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.NewRhinoObject.Document)) return;

            string remoteId = _localToRemote.TryGetValue(e.ObjectId, out var mapped) ? mapped : e.ObjectId.ToString();
            // An object locked by a peer is not sent or remapped here.
            if (_remoteLocks.ContainsKey(remoteId)) return;

            var newId = e.NewRhinoObject.Id;
            _skipEvents[e.ObjectId] = 0;
            _skipEvents[newId] = 0;
            _localToRemote.TryRemove(e.ObjectId, out _);
            _localToRemote[newId] = remoteId;
            _remoteToLocal[remoteId] = newId;
            if (_myLocks.TryRemove(GetRemoteId(e.ObjectId), out _))
            {
                _myLocks.TryAdd(remoteId, 0);
            }

            // Part of a transform: sent once as a matrix when the command ends.
            if (_pendingTransformIds != null && _pendingTransformIds.Contains(e.ObjectId))
            {
                _pendingTransformIds.Remove(e.ObjectId);
                _pendingTransformIds.Add(newId);
                return;
            }

            // Any replace that is not part of a transform is sent as a modify with the full
            // geometry.
            string objectType = e.NewRhinoObject.ObjectType.ToString();
            var geometry = e.NewRhinoObject.Geometry.Duplicate();
            string layerName = e.NewRhinoObject.Document?.Layers[e.NewRhinoObject.Attributes.LayerIndex]?.FullPath;

            Task.Run(async () =>
            {
                string json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = objectType,
                    GeometryJson = json,
                    LayerName = layerName
                };
                await Connection.SendObjectModifiedAsync(data);
            });
        }

        /// <summary>
        /// Only layer changes are sent. Other attribute edits return at the LayerIndex comparison.
        /// </summary>
        private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (!Connection.IsConnected || _receiving) return;
            if (!IsConnectedDocument(e.Document)) return;
            if (e.OldAttributes.LayerIndex == e.NewAttributes.LayerIndex) return;

            string remoteId = _localToRemote.TryGetValue(e.RhinoObject.Id, out var mapped) ? mapped : e.RhinoObject.Id.ToString();
            if (_remoteLocks.ContainsKey(remoteId)) return;

            string objectType = e.RhinoObject.ObjectType.ToString();
            var geometry = e.RhinoObject.Geometry.Duplicate();
            // The layer path is read from the new attributes, so peers move the object to the
            // layer it now belongs to.
            string layerName = e.Document?.Layers[e.NewAttributes.LayerIndex]?.FullPath;

            Task.Run(async () =>
            {
                string json = geometry.ToJSON(null) ?? "";
                if (string.IsNullOrEmpty(json)) return;
                var data = new RhinoObjectData
                {
                    ObjectId = remoteId,
                    ObjectType = objectType,
                    GeometryJson = json,
                    LayerName = layerName
                };
                await Connection.SendObjectModifiedAsync(data);
            });
        }

        /// <summary>
        /// A peer id that is already mapped is checked on the UI thread. If the object still exists
        /// the message is a duplicate and is dropped. If the mapping is stale, it is removed and
        /// the object is added again.
        /// </summary>
        private void OnRemoteObjectAdded(RhinoObjectData data)
        {
            if (_remoteToLocal.TryGetValue(data.ObjectId, out var existingLocalId))
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (GetConnectedDoc()?.Objects.FindId(existingLocalId) != null) return;
                    _remoteToLocal.TryRemove(data.ObjectId, out _);
                    _localToRemote.TryRemove(existingLocalId, out _);
                    ApplyRemoteAdd(data);
                }));
                return;
            }
            // Parsed on the receiving thread, so adds, modifies and transforms reach the UI thread
            // in the order they arrived.
            ApplyRemoteAdd(data);
        }

        private void ApplyRemoteAdd(RhinoObjectData data)
        {
            // Invalid or non-geometry JSON makes the message drop silently.
            var geometry = Rhino.Runtime.CommonObject.FromJSON(data.GeometryJson) as GeometryBase;
            if (geometry == null) return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                var attributes = new ObjectAttributes();
                // Using the peer id as the object id makes ids match across clients. A peer id
                // that is not a GUID leaves the document to assign an id.
                if (Guid.TryParse(data.ObjectId, out var parsedId))
                    attributes.ObjectId = parsedId;
                if (data.LayerName != null)
                {
                    int layerIndex = doc.Layers.FindByFullPath(data.LayerName, -1);
                    // A missing layer is created with the sent path as its name. If that add
                    // returns a negative index, the attributes keep their default layer.
                    if (layerIndex < 0)
                        layerIndex = doc.Layers.Add(new Layer { Name = data.LayerName });
                    if (layerIndex >= 0)
                        attributes.LayerIndex = layerIndex;
                }

                _receiving = true;
                try
                {
                    // The mapping uses the id that Add returns, not parsedId. An empty id means
                    // the add failed, and no mapping is recorded.
                    var newId = doc.Objects.Add(geometry, attributes);
                    if (newId != Guid.Empty)
                    {
                        _remoteToLocal[data.ObjectId] = newId;
                        _localToRemote[newId] = data.ObjectId;
                    }
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
            }));
        }

        /// <summary>
        /// Peer lock state is dropped at once, off the UI thread. The local object is deleted on
        /// the UI thread, and the mapping is removed only if the object was found.
        /// </summary>
        private void OnRemoteObjectDeleted(string objectId, UserInfo userInfo)
        {
            _remoteLocks.TryRemove(objectId, out _);
            _lockConduit.LockedObjects.TryRemove(objectId, out _);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;
                // Resolved through the map first, then as a GUID. Unresolvable ids are ignored.
                if (!_remoteToLocal.TryGetValue(objectId, out var localId) && !Guid.TryParse(objectId, out localId)) return;
                var obj = doc.Objects.FindId(localId);
                if (obj == null) return;

                _receiving = true;
                try
                {
                    doc.Objects.Delete(obj);
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
                _remoteToLocal.TryRemove(objectId, out _);
                _localToRemote.TryRemove(localId, out _);
            }));
        }

        /// <summary>
        /// Parsed on the receiving thread and applied on the UI thread, the same split as for adds.
        /// </summary>
        private void OnRemoteObjectModified(RhinoObjectData data)
        {
            var geometry = Rhino.Runtime.CommonObject.FromJSON(data.GeometryJson) as GeometryBase;
            if (geometry == null) return;
            RhinoApp.InvokeOnUiThread(new Action(() => ApplyRemoteModify(data, geometry)));
        }

        /// <summary>
        /// Finds the object through the map and then by GUID, and replaces its geometry. An unknown
        /// object is added as a new one, with a document-assigned id mapped to the peer id.
        /// </summary>
        private void ApplyRemoteModify(RhinoObjectData data, GeometryBase geometry)
        {
            var doc = GetConnectedDoc();
            if (doc == null) return;

            var localId = Guid.Empty;
            RhinoObject existing = null;
            if (_remoteToLocal.TryGetValue(data.ObjectId, out var mappedId))
            {
                localId = mappedId;
                existing = doc.Objects.FindId(localId);
            }
            if (existing == null && Guid.TryParse(data.ObjectId, out var parsedId))
            {
                localId = parsedId;
                existing = doc.Objects.FindId(parsedId);
            }

            // A missing layer is created here, before _receiving is raised.
            int layerIndex = -1;
            if (data.LayerName != null)
            {
                layerIndex = doc.Layers.FindByFullPath(data.LayerName, -1);
                if (layerIndex < 0)
                    layerIndex = doc.Layers.Add(new Layer { Name = data.LayerName });
            }

            _receiving = true;
            try
            {
                if (existing != null)
                {
                    bool replaced = false;
                    // The generic replace is tried first, with ignoreModes true. If it fails, the
                    // typed overloads below are tried. Extrusion derives from Surface, so its case
                    // has to stay before Surface.
                    try { replaced = doc.Objects.Replace(localId, geometry, true); } catch { }
                    if (!replaced)
                    {
                        try
                        {
                            switch (geometry)
                            {
                                case Brep brep: replaced = doc.Objects.Replace(localId, brep); break;
                                case Mesh mesh: replaced = doc.Objects.Replace(localId, mesh); break;
                                case Curve curve: replaced = doc.Objects.Replace(localId, curve); break;
                                case Extrusion extrusion: replaced = doc.Objects.Replace(localId, extrusion); break;
                                case SubD subD: replaced = doc.Objects.Replace(localId, subD); break;
                                case Surface surface: replaced = doc.Objects.Replace(localId, surface); break;
                            }
                        }
                        catch { }
                    }
                    // The layer is applied after the replace, and only when the object is on a
                    // different layer.
                    if (replaced && layerIndex >= 0)
                    {
                        var updated = doc.Objects.FindId(localId);
                        if (updated != null && updated.Attributes.LayerIndex != layerIndex)
                        {
                            var attributes = updated.Attributes.Duplicate();
                            attributes.LayerIndex = layerIndex;
                            doc.Objects.ModifyAttributes(localId, attributes, true);
                        }
                    }
                    if (!replaced)
                        RhinoApp.WriteLine($"[CollabPrototype] Replace failed for {data.ObjectType} — skipping");
                }
                else
                {
                    // The new object gets no requested id, so the document assigns one and the map
                    // links it to the peer id.
                    var attributes = new ObjectAttributes();
                    if (layerIndex >= 0)
                        attributes.LayerIndex = layerIndex;
                    var newId = doc.Objects.Add(geometry, attributes);
                    if (newId != Guid.Empty)
                    {
                        _remoteToLocal[data.ObjectId] = newId;
                        _localToRemote[newId] = data.ObjectId;
                    }
                }
                _needsRedraw = true;
            }
            finally
            {
                EndRemoteApply(doc);
            }
        }

        /// <summary>
        /// Applies a peer's matrix to each listed object by duplicating its geometry, transforming
        /// the copy and replacing the object. Messages with fewer than 16 values or no ids are
        /// dropped.
        /// </summary>
        private void OnRemoteObjectsTransformed(TransformData data)
        {
            if (data?.ObjectIds == null || data.Matrix == null || data.Matrix.Length < 16) return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Unlike GetConnectedDoc, this falls back to the active document when none is
                // bound.
                var doc = _connectedDocSerialNumber != 0
                    ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                    : RhinoDoc.ActiveDoc;
                if (doc == null) return;

                var xform = Transform.Identity;
                // Matrix[r*4+c] becomes M[r][c], the inverse of the layout built in
                // FlushPendingTransform. For example, Matrix[7] becomes M13.
                xform.M00 = data.Matrix[0];
                xform.M01 = data.Matrix[1];
                xform.M02 = data.Matrix[2];
                xform.M03 = data.Matrix[3];
                xform.M10 = data.Matrix[4];
                xform.M11 = data.Matrix[5];
                xform.M12 = data.Matrix[6];
                xform.M13 = data.Matrix[7];
                xform.M20 = data.Matrix[8];
                xform.M21 = data.Matrix[9];
                xform.M22 = data.Matrix[10];
                xform.M23 = data.Matrix[11];
                xform.M30 = data.Matrix[12];
                xform.M31 = data.Matrix[13];
                xform.M32 = data.Matrix[14];
                xform.M33 = data.Matrix[15];

                _receiving = true;
                try
                {
                    foreach (var remoteId in data.ObjectIds)
                    {
                        // Ids that cannot be resolved, and objects missing from the document, are
                        // skipped silently.
                        if (!_remoteToLocal.TryGetValue(remoteId, out var localId) && !Guid.TryParse(remoteId, out localId))
                            continue;
                        var obj = doc.Objects.FindId(localId);
                        if (obj == null) continue;

                        var moved = obj.Geometry.Duplicate();
                        moved.Transform(xform);
                        bool replaced = false;
                        // The same two-stage replace used by ApplyRemoteModify, with the same
                        // ordering rule.
                        try { replaced = doc.Objects.Replace(localId, moved, true); } catch { }
                        if (!replaced)
                        {
                            try
                            {
                                switch (moved)
                                {
                                    case Brep brep: replaced = doc.Objects.Replace(localId, brep); break;
                                    case Mesh mesh: replaced = doc.Objects.Replace(localId, mesh); break;
                                    case Curve curve: replaced = doc.Objects.Replace(localId, curve); break;
                                    case Extrusion extrusion: replaced = doc.Objects.Replace(localId, extrusion); break;
                                    case SubD subD: replaced = doc.Objects.Replace(localId, subD); break;
                                    case Surface surface: replaced = doc.Objects.Replace(localId, surface); break;
                                }
                            }
                            catch { }
                        }
                    }
                    _needsRedraw = true;
                }
                finally
                {
                    EndRemoteApply(doc);
                }
            }));
        }

        public void StartLayoutPolling()
        {
            // Attached to Idle, so polling runs on the UI thread between user actions.
            RhinoApp.Idle += OnIdleLayoutPoll;
        }

        public void StopLayoutPolling()
        {
            RhinoApp.Idle -= OnIdleLayoutPoll;
        }

        /// <summary>
        /// Handles two jobs on Idle. First it performs any batched redraw, even when disconnected.
        /// Then, at most every 500 ms while connected and bound, it diffs the document's page views
        /// against the snapshot and sends deletes, resizes and adds.
        /// </summary>
        private void OnIdleLayoutPoll(object sender, EventArgs e)
        {
            try
            {
                if (_needsRedraw)
                {
                    _needsRedraw = false;
                    try
                    {
                        var redrawDoc = _connectedDocSerialNumber != 0
                            ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                            : RhinoDoc.ActiveDoc;
                        redrawDoc?.Views.Redraw();
                    }
                    catch { }
                }

                if (!Connection.IsConnected) return;
                if (_applyingRemoteLayout) return;
                if (_disconnecting) return;
                if (_connectedDocSerialNumber == 0) return;

                var now = DateTime.UtcNow;
                // For example, a poll at t = 0 ms makes every Idle call before t = 500 ms return
                // here.
                if ((now - _lastLayoutPoll).TotalMilliseconds < LayoutPollMs) return;
                _lastLayoutPoll = now;

                var doc = RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber);
                if (doc == null) return;

                RhinoPageView[] pageViews;
                try { pageViews = doc.Views.GetPageViews(); }
                catch { return; }
                if (pageViews == null) return;

                var current = new Dictionary<string, LayoutData>();
                foreach (var pageView in pageViews)
                {
                    string name;
                    double width, height;
                    try
                    {
                        name = pageView.PageName ?? "";
                        width = pageView.PageWidth;
                        height = pageView.PageHeight;
                    }
                    catch { continue; }
                    // Pages with an empty name are ignored. If two pages share a name, the later
                    // one wins.
                    if (!string.IsNullOrEmpty(name))
                        current[name] = new LayoutData { Name = name, PageWidth = width, PageHeight = height };
                }

                // ToArray copies the keys so entries can be removed inside the loop.
                foreach (var name in _lastLayoutSnapshot.Keys.ToArray())
                {
                    if (current.ContainsKey(name)) continue;
                    var deleted = _lastLayoutSnapshot[name];
                    _lastLayoutSnapshot.Remove(name);
                    Task.Run(() => Connection.SendLayoutDeletedAsync(deleted));
                }

                foreach (var kv in current)
                {
                    if (_lastLayoutSnapshot.TryGetValue(kv.Key, out var previous))
                    {
                        // Sizes within 0.001 count as equal. For example, 210 to 210.0005 is not
                        // sent, but 210 to 297 is. A rename shows up as a delete plus an add,
                        // because layouts are keyed by name.
                        if (Math.Abs(previous.PageWidth - kv.Value.PageWidth) > 0.001
                            || Math.Abs(previous.PageHeight - kv.Value.PageHeight) > 0.001)
                        {
                            _lastLayoutSnapshot[kv.Key] = kv.Value;
                            Task.Run(() => Connection.SendLayoutModifiedAsync(kv.Value));
                        }
                    }
                    else
                    {
                        _lastLayoutSnapshot[kv.Key] = kv.Value;
                        Task.Run(() => Connection.SendLayoutAddedAsync(kv.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                try { RhinoApp.WriteLine($"[CollabPrototype] layout poll error: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Adds a peer's layout unless a page with that exact name already exists. The snapshot is
        /// updated with the page's real size, so the next poll does not send it back as an add.
        /// </summary>
        private void OnRemoteLayoutAdded(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = _connectedDocSerialNumber != 0
                    ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                    : RhinoDoc.ActiveDoc;
                if (doc == null) return;

                try
                {
                    foreach (var existing in doc.Views.GetPageViews())
                    {
                        if (string.Equals(existing.PageName, data.Name, StringComparison.Ordinal)) return;
                    }
                }
                catch { }

                _applyingRemoteLayout = true;
                try
                {
                    // The page size is used only when both dimensions are positive. Otherwise the
                    // default page is created.
                    var pageView = data.PageWidth > 0 && data.PageHeight > 0
                        ? doc.Views.AddPageView(data.Name, data.PageWidth, data.PageHeight)
                        : doc.Views.AddPageView(data.Name);
                    if (pageView != null)
                    {
                        _lastLayoutSnapshot[data.Name] = new LayoutData
                        {
                            Name = data.Name,
                            PageWidth = pageView.PageWidth,
                            PageHeight = pageView.PageHeight
                        };
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[CollabPrototype] Could not apply remote layout add: {ex.Message}");
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }

                if (data.Username != null)
                {
                    string color = data.UserColor ?? "⚪";
                    RhinoApp.WriteLine($"{color} {data.Username} added layout \"{data.Name}\"");
                }
            }));
        }

        /// <summary>
        /// Finds the page by OldName when one is given, otherwise by Name. It renames the page and
        /// applies any positive sizes, then updates the snapshot so the next poll sends nothing
        /// back.
        /// </summary>
        private void OnRemoteLayoutModified(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = _connectedDocSerialNumber != 0
                    ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                    : RhinoDoc.ActiveDoc;
                if (doc == null) return;

                _applyingRemoteLayout = true;
                try
                {
                    string lookupName = !string.IsNullOrEmpty(data.OldName) ? data.OldName : data.Name;
                    RhinoPageView target = null;
                    foreach (var pageView in doc.Views.GetPageViews())
                    {
                        if (string.Equals(pageView.PageName, lookupName, StringComparison.Ordinal))
                        {
                            target = pageView;
                            break;
                        }
                    }
                    // Returning here still runs the finally block, so the guard flag is cleared.
                    if (target == null) return;

                    if (!string.Equals(target.PageName, data.Name, StringComparison.Ordinal))
                        target.PageName = data.Name;
                    if (data.PageWidth > 0)
                        target.PageWidth = data.PageWidth;
                    if (data.PageHeight > 0)
                        target.PageHeight = data.PageHeight;

                    if (!string.IsNullOrEmpty(data.OldName) && data.OldName != data.Name)
                        _lastLayoutSnapshot.Remove(data.OldName);
                    _lastLayoutSnapshot[data.Name] = new LayoutData
                    {
                        Name = data.Name,
                        PageWidth = target.PageWidth,
                        PageHeight = target.PageHeight
                    };
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[CollabPrototype] Could not apply remote layout modify: {ex.Message}");
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }
            }));
        }

        /// <summary>
        /// Closes the first page with that name and removes it from the snapshot, so the next poll
        /// does not send the delete back.
        /// </summary>
        private void OnRemoteLayoutDeleted(LayoutData data)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = _connectedDocSerialNumber != 0
                    ? RhinoDoc.FromRuntimeSerialNumber(_connectedDocSerialNumber)
                    : RhinoDoc.ActiveDoc;
                if (doc == null) return;

                _applyingRemoteLayout = true;
                try
                {
                    foreach (var pageView in doc.Views.GetPageViews())
                    {
                        if (string.Equals(pageView.PageName, data.Name, StringComparison.Ordinal))
                        {
                            try { pageView.Close(); } catch { }
                            break;
                        }
                    }
                    _lastLayoutSnapshot.Remove(data.Name);
                }
                finally
                {
                    _applyingRemoteLayout = false;
                }
            }));
        }

        /// <summary>
        /// Sends the pending transform, then clears all per-command state whether or not the send
        /// ran. After that it releases locks on objects the command left unselected.
        /// </summary>
        private void OnCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                if (Connection.IsConnected && !_disconnecting)
                    FlushPendingTransform();
                _pendingTransformIds = null;
                _pendingTransform = null;
                _newObjectAdded = false;

                // Release locks on objects that are no longer selected after the command.
                if (Connection.IsConnected && !_disconnecting && _myLocks.Count > 0)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        foreach (var remoteId in _myLocks.Keys.ToArray())
                        {
                            // Locks whose ids cannot be resolved are kept. A missing object or an
                            // unselected one is released.
                            if (!_remoteToLocal.TryGetValue(remoteId, out var localId) && !Guid.TryParse(remoteId, out localId))
                                continue;
                            var obj = doc.Objects.FindId(localId);
                            if (obj == null || obj.IsSelected(false) == 0)
                            {
                                if (_myLocks.TryRemove(remoteId, out _))
                                {
                                    Task.Run(() => Connection.SendUnlockObjectAsync(remoteId));
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after the server finishes replaying history. Any local object whose peer id was not
        /// seen during replay or seeding is deleted. For example, an unmapped object with id G
        /// gives G's string, and if _remoteToLocal lacks that key the object is removed.
        /// </summary>
        private void OnReplayCompleted()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var doc = GetConnectedDoc();
                if (doc == null) return;

                // Raised so that deleting orphans is not sent to peers as local deletes.
                _receiving = true;
                try
                {
                    // Copied into a set before the scan, so the lookups are fast and the map can
                    // change during the loop.
                    var knownRemoteIds = new HashSet<string>(_remoteToLocal.Keys);
                    var orphans = new List<Guid>();
                    foreach (var obj in doc.Objects)
                    {
                        if (obj == null || obj.Id == Guid.Empty) continue;
                        string remoteId = _localToRemote.TryGetValue(obj.Id, out var mapped) ? mapped : obj.Id.ToString();
                        if (!knownRemoteIds.Contains(remoteId))
                            orphans.Add(obj.Id);
                    }

                    int removed = 0;
                    foreach (var orphanId in orphans)
                    {
                        var obj = doc.Objects.FindId(orphanId);
                        if (obj != null)
                        {
                            doc.Objects.Delete(obj);
                            removed++;
                        }
                        // Only the local-to-peer entry is dropped, since the orphan's peer id was
                        // by definition not a key in _remoteToLocal.
                        _localToRemote.TryRemove(orphanId, out _);
                    }

                    if (removed > 0)
                    {
                        RhinoApp.WriteLine($"[CollabPrototype] Reconciliation: removed {removed} orphaned object(s)");
                        doc.Views.Redraw();
                    }
                    RhinoApp.WriteLine("[CollabPrototype] Sync reconciliation complete.");
                }
                finally
                {
                    // Also clears Modified, so the cleanup does not leave the document marked as
                    // unsaved.
                    EndRemoteApply(doc);
                }
            }));
        }
    }
}
