// Stand-in for the Unity engine: a plain scene graph (objects, components, transforms and
// rectangles without rotation) with just the members this plug-in and the stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        /// <summary>
        /// Components are compared exactly in this stub; Unity's Color == treats two colors as
        /// equal when they differ by only a tiny amount.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 min { get { return new Vector2(x, y); } }
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Object
    {
        string objectName;
        internal bool destroyed;

        // a component's name is its game object's
        public string name
        {
            get { return this is Component c ? c.gameObject.name : objectName; }
            set { if (this is Component c) c.gameObject.name = value; else objectName = value; }
        }

        public static implicit operator bool(Object o) { return o is object && !o.destroyed; }

        // deep copy of the object's whole hierarchy; references into it point into the copy
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = src.CloneTree(map);
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        static void Remap(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType || f.FieldType.IsArray)
                        f.SetValue(target, Copy(f.GetValue(target), map));
        }

        // what a clone holds in place of a field value: hierarchy members are mapped, events and
        // delegates start empty, serialized data is copied
        static object Copy(object v, Dictionary<object, object> map)
        {
            object mapped;
            if (v == null || v is string) return v;
            if (v is Object) return map.TryGetValue(v, out mapped) ? mapped : v;
            if (v is Delegate) return null;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType());
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++) if (!(b.GetValue(i) is ValueType)) b.SetValue(Copy(b.GetValue(i), map), i);
                return b;
            }
            if (v.GetType().IsSerializable && !(v is ValueType))
            {
                object c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                Remap(c, map);
                return c;
            }
            return v;
        }

        /// <summary>
        /// Destruction is immediate in this stub, unlike Unity, which delays Destroy until the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                // Only the components, child transforms included, are marked destroyed here, so
                // child game objects still test as alive; Unity destroys the children together
                // with their parent.
                foreach (var c in go.GetComponentsInChildren<Component>(true)) { c.destroyed = true; c.SendMessage("OnDestroy"); }
            }
            else if (obj is Component c && !(c is Transform)) { c.gameObject.components.Remove(c); c.SendMessage("OnDestroy"); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        GameObject(string name, Transform t) { this.name = name; transform = t; Attach(t); }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes in this stub; Unity's SetActive also sends Awake, OnEnable or
        /// OnDisable to the components it activates or deactivates.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        // as the engine does, Awake runs when a component is added to an active object
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            // Only Awake is sent in this stub; Unity also sends OnEnable to an enabled behaviour
            // and Start before its next update.
            if (activeInHierarchy) c.SendMessage("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive) where T : class
        {
            if (!includeInactive && !active) return;
            foreach (var c in components) if (c is T t) list.Add(t);
            foreach (Transform child in transform) child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>
        /// Inactive objects are searched here too, while Unity's GetComponentInParent by default
        /// skips components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var t = (Transform)transform.Clone();
            var go = new GameObject(name, t) { active = active };
            map[this] = go;
            map[transform] = t;
            foreach (var c in components)
                if (c != transform) { var k = c.Clone(); go.Attach(k); map[c] = k; }
            foreach (Transform child in transform) child.gameObject.CloneTree(map).transform.SetParent(t, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }

        internal virtual Component Clone() { return (Component)MemberwiseClone(); }

        // calls a method of that name, public or not, as the engine calls its messages
        public void SendMessage(string methodName)
        {
            // Only this component's own method is called, and a missing method is silently
            // ignored; Unity's SendMessage calls the method on every MonoBehaviour of the game
            // object and by default logs an error when none has it.
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        List<Transform> children = new List<Transform>();
        Vector3 local;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }

        public virtual Vector3 localPosition { get { return local; } set { local = value; } }

        public Vector3 lossyScale { get { return parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale); } }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set
            {
                if (parentT == null) { localPosition = value; return; }
                Vector3 s = parentT.lossyScale, d = value - parentT.position;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        public Vector3 TransformPoint(Vector3 p) { return position + Vector3.Scale(lossyScale, p); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetAsLastSibling() { if (parentT != null) { parentT.children.Remove(this); parentT.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentT != null) { parentT.children.Remove(this); parentT.children.Insert(0, this); } }
        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.children.IndexOf(this); }

        // a path of child names separated by '/'
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // a copy of the list, so children may be destroyed while it is walked
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        internal override Component Clone()
        {
            var t = (Transform)base.Clone();
            t.parentT = null;
            t.children = new List<Transform>();
            return t;
        }
    }

    // anchored rectangle: its local position follows from its anchors in the parent's rectangle
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;

        Rect ParentRect { get { return parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0); } }

        Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * pr.width,
                                   pr.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * pr.height);
            }
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get { return AnchorPoint + anchoredPosition; }
            // Only x and y are kept in this stub, so a z value set here reads back as 0; Unity's
            // RectTransform keeps z in its local position.
            set { anchoredPosition = (Vector2)value - AnchorPoint; }
        }

        // bottom-left, top-left, top-right, bottom-right
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }

    public class Sprite : Object { }
    public class Material : Object { }

    public class Canvas : Behaviour
    {
        // the outermost canvas above this one
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    top = t.gameObject.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }
}
