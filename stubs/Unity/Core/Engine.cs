// Stand-in for the Unity engine's player loop (host part): sends Unity's messages by name (Awake, OnEnable,
// Start, Update, LateUpdate, OnDisable, OnDestroy) under Unity's active/enabled rules, runs coroutines, the
// layout pass and deferred destroys, and takes the input the host gives for the next frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Screen size in pixels; the root canvas covers it.</summary>
        public static Vector2 ScreenSize = new Vector2(1920f, 1080f);

        /// <summary>Objects created while set are prefab assets: outside the scene, they get no messages.</summary>
        public static bool BuildingPrefab;

        /// <summary>Counts structural changes (objects created, destroyed, moved, shown or hidden).</summary>
        public static int Version { get; private set; }

        /// <summary>True after pad input, false after mouse or keyboard input (ZInput reads it).</summary>
        public static bool GamepadActive { get; private set; }

        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        private static readonly List<KeyCode> QueuedKeys = new List<KeyCode>();
        private static readonly List<MoveDirection> QueuedMoves = new List<MoveDirection>();
        private static float _queuedScroll;
        private static Vector2? _queuedPointer;
        internal static readonly List<MoveDirection> Moves = new List<MoveDirection>();
        internal static bool PointerMoved;

        /// <summary>Keys (and mouse buttons Mouse0..Mouse6, pad buttons JoystickButton0..) pressed during the next frame.</summary>
        public static void Press(params KeyCode[] keys) => QueuedKeys.AddRange(keys);

        /// <summary>Moves the pointer (screen pixels, origin bottom-left) before the next frame.</summary>
        public static void MovePointer(Vector2 position) => _queuedPointer = position;

        public static void Scroll(float notches) => _queuedScroll += notches;

        /// <summary>A pad direction: the event system moves the selection during the next frame.</summary>
        public static void Move(MoveDirection direction) => QueuedMoves.Add(direction);

        /// <summary>Root GameObjects of the scene, in creation order.</summary>
        public static List<GameObject> SceneRoots()
        {
            var roots = new List<GameObject>();
            foreach (var o in Object.Live)
            {
                if (o is GameObject go && !go.destroyed && go.transform.parent == null && !go.isAsset) roots.Add(go);
            }
            return roots;
        }

        internal static void Changed() => Version++;

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            // Unity's loop also sends FixedUpdate and OnGUI. A frame here sends only Start, Update
            // and LateUpdate, steps coroutines between Update and LateUpdate, and then runs layout
            // and the deferred destroys.
            Time.frame++;
            TakeInput();

            foreach (var b in Behaviours.ToArray())
            {
                if (!b.started && b.isActiveAndEnabled && b.awoken)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (var b in Behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            }
            foreach (var c in Coroutines.ToArray())
            {
                if (!Coroutines.Contains(c)) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { Coroutines.Remove(c); continue; }
                if (!c.Ready) continue;
                bool more;
                try { more = c.Step(); }
                catch (Exception e) { LogException(e); more = false; }
                if (!more) Coroutines.Remove(c);
            }
            foreach (var b in Behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            }
            UI.LayoutEngine.Run();
            FlushDestroys();
            Input.Down.Clear();
            Input.scroll = Vector2.zero;
            Moves.Clear();
            PointerMoved = false;
        }

        private static void TakeInput()
        {
            foreach (var key in QueuedKeys) Input.Down.Add(key);
            if (_queuedPointer.HasValue)
            {
                PointerMoved = true;
                Input.pointer = new Vector3(_queuedPointer.Value.x, _queuedPointer.Value.y, 0f);
                _queuedPointer = null;
            }
            Input.scroll = new Vector2(0f, _queuedScroll);
            Moves.AddRange(QueuedMoves);
            bool pad = QueuedMoves.Count > 0;
            bool other = PointerMoved || _queuedScroll != 0f;
            foreach (var key in QueuedKeys)
            {
                if (key >= KeyCode.JoystickButton0) pad = true;
                else other = true;
            }
            if (pad) GamepadActive = true;
            else if (other) GamepadActive = false;
            QueuedKeys.Clear();
            QueuedMoves.Clear();
            _queuedScroll = 0f;
        }

        // Brings the messages of a GameObject's subtree (or of one component) in line with its active/enabled
        // state: Awake on first activation, then OnEnable/OnDisable as the state changes.
        internal static void UpdateActivation(GameObject root, Component only = null)
        {
            if (!root.inScene) return;
            var targets = new List<MonoBehaviour>();
            if (only != null)
            {
                if (only is MonoBehaviour mb) targets.Add(mb);
            }
            else
            {
                targets.AddRange(root.transform.GetComponentsInChildren<MonoBehaviour>(true));
            }
            foreach (var b in targets)
            {
                if (b.destroyed) continue;
                if (!b.awoken && b.gameObject.activeInHierarchy)
                {
                    b.awoken = true;
                    Behaviours.Add(b);
                    Send(b, "Awake");
                }
                bool enabledNow = b.awoken && b.isActiveAndEnabled;
                if (enabledNow != b.enabledNotified)
                {
                    b.enabledNotified = enabledNow;
                    Send(b, enabledNow ? "OnEnable" : "OnDisable");
                }
            }
        }

        private static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
                Object.Live.RemoveAll(o => o.destroyed);
            }
        }

        /// <summary>
        /// Passing a Transform on its own changes nothing here. Unity instead logs an error saying
        /// a Transform can't be destroyed.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                var behaviours = go.transform.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var b in behaviours) Retire(b);
                var all = go.transform.GetComponentsInChildren<Component>(true);
                go.transform.DetachFromParent();
                foreach (var c in all)
                {
                    c.destroyed = true;
                    c.gameObject.destroyed = true;
                }
                Changed();
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b) Retire(b);
                c.gameObject.Detach(c);
                c.destroyed = true;
                Changed();
            }
            else if (!(o is Component))
            {
                o.destroyed = true;
            }
        }

        private static void Retire(MonoBehaviour b)
        {
            if (b.destroyed) return;
            if (b.enabledNotified)
            {
                b.enabledNotified = false;
                Send(b, "OnDisable");
            }
            if (b.awoken) Send(b, "OnDestroy");
            b.destroyed = true;
            Behaviours.Remove(b);
            Coroutines.RemoveAll(c => c.owner == b);
        }

        private static void Send(MonoBehaviour target, string message)
        {
            var method = FindMessage(target.GetType(), message);
            if (method == null) return;
            try
            {
                // Unity runs a message method that returns IEnumerator (such as IEnumerator Start)
                // as a coroutine. Here the returned iterator is dropped, so none of that method's
                // body runs.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }

        internal static void LogException(Exception e)
        {
            System.Console.WriteLine("[Error  :     Unity] " + e);
            System.Console.Out.Flush();
        }
    }
}
