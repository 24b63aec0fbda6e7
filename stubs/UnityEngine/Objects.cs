// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// the object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// coroutines and the messages the engine sends to scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Set once the object is destroyed: from then on it compares equal to null.
        internal bool m_Destroyed;

        public virtual string name { get; set; } = "";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroyed at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                EngineLoop.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once; Unity
        /// refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj))
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => m_Destroyed = true;

        // A GameObject (or a component's) is copied with its children and components, under the
        // original's parent; an asset is copied shallowly.
        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is Component ? ((Component)(Object)original).gameObject : original as GameObject;
            if (source == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component))
            {
                CopyFields((Component)pair.Key, (Component)pair.Value, map);
            }
            // The clone is put under the original's parent in this stub; Unity's Instantiate with
            // no parent argument leaves the clone's parent null, at the root of the scene.
            clone.transform.SetParent(source.transform.parent, false);
            clone.RefreshTree();
            return (T)map[original];
        }

        // Copies what the engine would serialize: the public fields of scripts, the fields of the
        // engine's own components. References into the copied tree go to the copies, events are
        // new and empty.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour)
            {
                ((Behaviour)to).m_Enabled = ((Behaviour)from).m_Enabled;
            }
            if (from is Transform)
            {
                ((Transform)from).CopyTo((Transform)to);
                return;
            }
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A private field of a script is skipped here even when marked SerializeField,
                    // which Unity serializes and so copies into the clone.
                    if (f.IsInitOnly || f.IsNotSerialized || (!engineType && !f.IsPublic))
                    {
                        continue;
                    }
                    object value = f.GetValue(from);
                    Object mapped;
                    if (value is Object && map.TryGetValue((Object)value, out mapped))
                    {
                        value = mapped;
                    }
                    else if (value is Events.UnityEventBase)
                    {
                        // Each UnityEvent field gets a new empty event in this stub, so the clone
                        // loses the event's persistent listeners; Unity copies those listeners
                        // with the event.
                        value = Activator.CreateInstance(value.GetType(), true);
                    }
                    f.SetValue(to, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private Transform m_Transform;
        private bool m_ActiveSelf = true;
        internal bool m_Dying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
            EngineLoop.Register(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        [Obsolete("GameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active
        {
            get { return activeInHierarchy; }
            set { SetActive(value); }
        }

        public void SetActive(bool value)
        {
            m_ActiveSelf = value;
            RefreshTree();
        }

        // Awake and OnEnable run at once when the object is active. Adding a RectTransform
        // replaces the Transform; uGUI components and the Canvas bring one.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(m_Transform))
                {
                    ReplaceTransform((Transform)Activator.CreateInstance(componentType, true));
                }
                return m_Transform;
            }
            if (componentType.Namespace == "UnityEngine.UI" || componentType == typeof(Canvas))
            {
                AddComponent(typeof(RectTransform));
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.Refresh();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // The first component of that type (or a subclass).
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = m_Transform;
            replacement.m_GameObject = this;
            old.CopyTo(replacement);
            replacement.m_Parent = old.m_Parent;
            replacement.m_Children.AddRange(old.m_Children);
            replacement.m_Children.ForEach(child => child.m_Parent = replacement);
            if (old.m_Parent != null)
            {
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = replacement;
            }
            m_Components[m_Components.IndexOf(old)] = replacement;
            m_Transform = replacement;
            old.m_Destroyed = true;
        }

        // This object and every descendant, parents before children.
        internal List<GameObject> Tree()
        {
            var list = new List<GameObject> { this };
            foreach (Transform child in m_Transform.m_Children)
            {
                list.AddRange(child.m_GameObject.Tree());
            }
            return list;
        }

        private List<Component> TreeComponents() => Tree().SelectMany(go => go.m_Components).ToList();

        // Sends Awake/OnEnable/OnDisable as the activity of this tree requires.
        internal void RefreshTree() => TreeComponents().ForEach(c => c.Refresh());

        internal void SendMessage(string methodName, object value)
        {
            bool received = false;
            foreach (MonoBehaviour c in m_Components.OfType<MonoBehaviour>().ToList())
            {
                received |= Messages.SendWithArgument(c, methodName, value);
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        // A copy of this tree with no messages sent yet; map gets original -> copy for every
        // GameObject and component.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name) { m_ActiveSelf = m_ActiveSelf };
            map[this] = copy;
            foreach (Component c in m_Components.Where(c => !c.m_Destroyed))
            {
                if (c is Transform)
                {
                    map[c] = copy.AddComponent(c.GetType());
                    continue;
                }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = copy;
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                Transform childCopy = child.m_GameObject.CloneTree(map).m_Transform;
                childCopy.m_Parent = copy.m_Transform;
                copy.m_Transform.m_Children.Add(childCopy);
            }
            return copy;
        }

        // OnDisable for the whole tree, then OnDestroy.
        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Dying)
            {
                return;
            }
            List<GameObject> tree = Tree();
            tree.ForEach(go => go.m_Dying = true);
            List<Component> components = TreeComponents();
            foreach (Component c in components)
            {
                c.m_Dying = true;
                c.Refresh();
            }
            components.ForEach(c => c.SendDestroy());
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            foreach (GameObject go in tree)
            {
                go.m_Destroyed = true;
                EngineLoop.Unregister(go);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_Dying;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        public override string name
        {
            get { return m_GameObject.name; }
            set { m_GameObject.name = value; }
        }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        // Calls methodName on every script of this GameObject that has it.
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);

        // Awake when the object first is active; behaviours add OnEnable/OnDisable.
        internal virtual void Refresh()
        {
            if (!m_Awoken && !m_Dying && !m_Destroyed && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
            }
        }

        internal void SendDestroy()
        {
            if (!m_Destroyed && m_Awoken)
            {
                Messages.Send(this, "OnDestroy");
            }
            m_Destroyed = true;
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform does nothing here and reports nothing; Unity also keeps the
            // Transform but logs an error.
            if (m_Destroyed || m_Dying || this is Transform)
            {
                return;
            }
            m_Dying = true;
            Refresh();
            SendDestroy();
            m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        // OnEnable was sent and OnDisable not yet.
        internal bool m_Live;
        internal bool m_Started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                m_Enabled = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => m_Live;

        internal override void Refresh()
        {
            base.Refresh();
            bool live = m_Enabled && m_Awoken && !m_Dying && !m_Destroyed && m_GameObject.activeInHierarchy;
            if (live == m_Live)
            {
                return;
            }
            m_Live = live;
            Messages.Send(this, live ? "OnEnable" : "OnDisable");
            if (!live)
            {
                OnEngineDisable();
            }
        }

        // What an engine component does itself when it stops (an audio source falls silent).
        internal virtual void OnEngineDisable()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine to its first yield at once.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            EngineLoop.AddCoroutine(co);
            co.Step();
            return co;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Owner;
        private readonly IEnumerator m_Routine;
        private object m_Wait;
        private int m_WaitFrame;
        private float m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        // Whether what the routine waits for is there: null (or anything else) is the next frame.
        internal bool Ready()
        {
            try
            {
                return m_Wait is WaitForSeconds ? Time.time >= m_WaitUntil
                    : m_Wait is WaitUntil ? ((WaitUntil)m_Wait).m_Predicate()
                    : m_Wait is WWW ? ((WWW)m_Wait).isDone
                    : m_Wait is Coroutine ? ((Coroutine)m_Wait).m_Done
                    : Time.frameCount > m_WaitFrame;
            }
            catch (Exception e)
            {
                Debug.LogException(e, m_Owner);
                m_Done = true;
                return false;
            }
        }

        // Runs to the next yield; a yielded IEnumerator runs as a nested coroutine.
        internal void Step()
        {
            try
            {
                m_Done = !m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, m_Owner);
                m_Done = true;
            }
            if (m_Done)
            {
                return;
            }
            m_Wait = m_Routine.Current is IEnumerator ? m_Owner.StartCoroutine((IEnumerator)m_Routine.Current) : m_Routine.Current;
            m_WaitFrame = Time.frameCount;
            m_WaitUntil = Time.time + ((m_Wait as WaitForSeconds)?.m_Seconds ?? 0f);
        }
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;

        public Transform parent => m_Parent;
        public int childCount => m_Children.Count;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.position + m_Parent.rotation * m_LocalPosition; }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.rotation.Inverse() * (value - m_Parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : m_Parent.rotation.Inverse() * value; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            m_GameObject.RefreshTree();
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }
            return m_Children[index];
        }

        // A direct child by name, or a path of names "a/b".
        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                t = t?.m_Children.FirstOrDefault(child => child.m_GameObject.name == part);
            }
            return t;
        }

        public void LookAt(Transform target) => rotation = Quaternion.LookRotation(target.position - position, Vector3.up);

        internal virtual void CopyTo(Transform other)
        {
            other.m_LocalPosition = m_LocalPosition;
            other.m_LocalRotation = m_LocalRotation;
        }
    }

    // uGUI's transform: a rectangle relative to its parent's; nothing is laid out.
    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// The pivot is fixed at the centre in this stub, and offsetMin and offsetMax are worked
        /// out from it; in Unity the pivot is a property that can be set, and this centre is only
        /// its default.
        /// </summary>
        private static readonly Vector2 s_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        // Corner offsets from the anchors, kept in step with the size as the engine does.
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, s_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - s_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - s_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Scale(offset, s_Pivot);
            }
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            RectTransform rt = other as RectTransform;
            if (rt != null)
            {
                rt.anchoredPosition = anchoredPosition;
                rt.sizeDelta = sizeDelta;
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    // The engine's messages to scripts, found by name whatever their access modifier (inherited
    // ones too); the engine's own types answer none.
    internal static class Messages
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        // The script's method of that name that takes no argument, or null.
        internal static MethodInfo Find(Type type, string name)
        {
            Dictionary<string, MethodInfo> methods;
            if (!s_Cache.TryGetValue(type, out methods))
            {
                s_Cache[type] = methods = new Dictionary<string, MethodInfo>();
            }
            MethodInfo method;
            if (!methods.TryGetValue(name, out method))
            {
                methods[name] = method = ScriptMethods(type).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            }
            return method;
        }

        // Sends a message; false when the script has no such method.
        internal static bool Send(Component target, string name) => Invoke(target, Find(target.GetType(), name), null);

        // A method that takes the value, or none.
        internal static bool SendWithArgument(Component target, string name, object value)
        {
            MethodInfo method = ScriptMethods(target.GetType()).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 1
                && (value == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(value)));
            return method != null ? Invoke(target, method, new[] { value }) : Send(target, name);
        }

        private static IEnumerable<MethodInfo> ScriptMethods(Type type)
        {
            for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return m;
                }
            }
        }

        // An exception is logged; a returned IEnumerator (IEnumerator Start) runs as a coroutine.
        private static bool Invoke(Component target, MethodInfo method, object[] args)
        {
            if (method == null)
            {
                return false;
            }
            try
            {
                IEnumerator routine = method.Invoke(target, args) as IEnumerator;
                if (routine != null)
                {
                    ((MonoBehaviour)target).StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException, target);
            }
            return true;
        }
    }
}
