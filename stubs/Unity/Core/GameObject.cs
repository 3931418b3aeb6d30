// Stand-in for the Unity engine (UnityEngine.CoreModule): GameObject, Component, Behaviour, MonoBehaviour and
// coroutines, with Unity's active/enabled rules; the messages themselves are sent by Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        // Built while Engine.BuildingPrefab was set: a prefab asset, not in the scene.
        internal readonly bool isAsset;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = Engine.BuildingPrefab;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            Engine.Changed();
            foreach (var type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        // Clone shell used by Instantiate: same kind of Transform, no components, no messages.
        internal GameObject(GameObject source, Type transformType)
        {
            _activeSelf = source._activeSelf;
            Attach((Transform)Activator.CreateInstance(transformType, true));
        }

        internal List<Component> ComponentsInternal => _components;

        public Transform transform { get; private set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return true;
            }
        }

        internal bool inScene
        {
            get
            {
                var root = transform;
                while (root.parent != null) root = root.parent;
                return !root.gameObject.isAsset && !destroyed;
            }
        }

        public Scene scene => new Scene(inScene);

        internal void Attach(Component component)
        {
            component.gameObjectInternal = this;
            _components.Add(component);
            if (component is Transform t) transform = t;
        }

        internal void Detach(Component component) => _components.Remove(component);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Host part: adds a component of a runtime type (BepInEx creates plugins this way).</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            Engine.UpdateActivation(this, component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
            {
                if (c is T match) return match;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Engine.Changed();
            Engine.UpdateActivation(this);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectInternal;

        public GameObject gameObject => gameObjectInternal;
        public Transform transform => gameObjectInternal.transform;

        public override string name
        {
            get => gameObjectInternal != null ? gameObjectInternal.name : base.name;
            set { if (gameObjectInternal != null) gameObjectInternal.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObjectInternal.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.ComponentsInternal)
            {
                if (c is T match) result.Add(match);
            }
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null) Engine.UpdateActivation(gameObject, this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enabledNotified;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity refuses, with an error, to start a coroutine on an inactive GameObject. Here
            // the routine runs to its first yield anyway, and Engine.Frame drops it on the next
            // frame.
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) Engine.Coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator _routine;
        private float _resumeAt = -1f;
        private int _stepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _routine = routine;
        }

        internal bool Ready => Time.frameCount > _stepFrame && Time.unscaledTime >= _resumeAt;

        // Runs to the next yield; false once the routine has finished.
        internal bool Step()
        {
            _stepFrame = Time.frameCount;
            if (!_routine.MoveNext()) return false;
            // Only WaitForSecondsRealtime is understood here. Any other yielded value, such as
            // null, WaitForSeconds or another Coroutine, resumes on the next frame. Unity instead
            // waits game time for WaitForSeconds and waits for a yielded Coroutine to finish.
            _resumeAt = _routine.Current is WaitForSecondsRealtime wait ? Time.unscaledTime + wait.seconds : -1f;
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid) { _valid = valid; }

        public bool IsValid() => _valid;
    }
}
