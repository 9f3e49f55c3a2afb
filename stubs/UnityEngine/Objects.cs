// Stand-in for UnityEngine's object model: Object (instance ids, Destroy, Unity's == null), GameObject,
// Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, Resources and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private int _instanceId;
        internal bool Destroyed;
        private string _name = "";

        public Object()
        {
            lock (Live) { _instanceId = _nextId++; Live.Add(this); }
        }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && Destroyed);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Destruction happens at once here: the object compares equal to null as soon as this
        /// returns, and OnDisable and OnDestroy run inside the call. Unity instead delays
        /// destruction until after the current Update loop, so the object stays usable for the rest
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>
        /// The sort mode is ignored, so results always come in creation order. With InstanceID,
        /// Unity sorts the results by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

        /// <summary>
        /// Live components on active game objects, and live non-scene objects of the type. As in
        /// Unity, objects whose game object is marked DontSave are not returned.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            ActiveInstances(type).Where(o => !IsDontSave(o is Component c ? c.gameObject : o as GameObject)).ToArray();
        private static bool IsDontSave(GameObject g) => g is not null && (g.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        /// <summary>Everything the engine itself works on (rendering, physics): live and active, whatever its flags.</summary>
        internal static Object[] ActiveInstances(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Snapshot())
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }

        internal static Object[] Snapshot() { lock (Live) return Live.Where(o => !o.Destroyed).ToArray(); }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, (position, rotation));

        /// <summary>Copies this object's fields into a fresh instance (used by Instantiate).</summary>
        internal virtual Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.ReRegister();
            return copy;
        }

        private void ReRegister()
        {
            lock (Live) { _instanceId = _nextId++; Live.Add(this); }
            Destroyed = false;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Snapshot().OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Clones a game object hierarchy and remaps references inside it to the clones.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? pose)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original is GameObject g ? g : (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object plain = original.CloneShallow();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray()) Remap(pair.Value, map);
            root.name = sourceRoot.name + "(Clone)";
            Transform t = root.transform;
            t.SetParent(parent, false);
            if (pose.HasValue) { t.position = pose.Value.Item1; t.rotation = pose.Value.Item2; }
            root.ActivateTree(true);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, false);
            map[source] = copy;
            copy.layer = source.layer; copy.tag = source.tag; copy.hideFlags = source.hideFlags;
            copy.SetActiveSilently(source.activeSelf);
            foreach (Component c in source.Components)
            {
                if (c is Transform st)
                {
                    map[st] = copy.transform;
                    copy.transform.localPosition = st.localPosition; copy.transform.localRotation = st.localRotation; copy.transform.localScale = st.localScale;
                    continue;
                }
                // MemberwiseClone copies every field, including private fields that are not
                // serialized. Unity's Instantiate copies only serialized fields. Reference-type
                // fields such as lists and arrays therefore end up shared between the original and
                // the clone.
                Component cc = (Component)c.CloneShallow();
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                cc.Attach(copy);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            if (!(target is Component) || target is Transform) return;
            for (Type type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    // Only fields typed as a single Object or an Object array are redirected to
                    // the clones. An Object inside a List or another collection keeps pointing at
                    // the original hierarchy. Unity remaps serialized lists as well.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(target, mapped);
                    else if (value is Object[] array && array.Any(a => a is not null && map.ContainsKey(a)))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++) if (array[i] is not null && map.TryGetValue(array[i], out Object m)) copy.SetValue(m, i);
                        field.SetValue(target, copy);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        private bool _awakened;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool awaken)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            _awakened = awaken;
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) NotifyActiveChanged(after);
        }
        internal void SetActiveSilently(bool value) { _activeSelf = value; }

        /// <summary>Runs Awake (first activation) and OnEnable/OnDisable down the tree.</summary>
        internal void NotifyActiveChanged(bool nowActive)
        {
            if (nowActive) _awakened = true;
            foreach (Component c in Components.ToArray()) if (c is MonoBehaviour mb) { if (nowActive) mb.Activate(); else mb.Deactivate(); }
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.NotifyActiveChanged(nowActive);
        }

        internal void ActivateTree(bool root)
        {
            if (activeInHierarchy) NotifyActiveChanged(true);
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (_awakened && activeInHierarchy && c is MonoBehaviour mb) mb.Activate();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
            {
                if (c is MonoBehaviour mb) { if (wasActive) mb.Deactivate(); mb.RunOnDestroy(); }
                c.MarkDestroyed();
            }
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            base.DestroyNow();
        }

        internal override Object CloneShallow() => throw new InvalidOperationException("GameObjects are cloned as trees.");
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        internal void Attach(GameObject owner) { _gameObject = owner; owner.Components.Add(this); OnAttached(); }
        internal virtual void OnAttached() { }
        internal void MarkDestroyed() { base.DestroyNow(); }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            if (this is MonoBehaviour mb) { if (_gameObject.activeInHierarchy) mb.Deactivate(); mb.RunOnDestroy(); }
            _gameObject.Components.Remove(this);
            base.DestroyNow();
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) mb.EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) gameObject.NotifyActiveChanged(nowActive);
        }
        private static float Div(float a, float b) => b != 0f ? a / b : a;
        internal void SetParentRaw(Transform p)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
        }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }
}
