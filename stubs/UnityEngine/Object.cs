// Stand-in for the Unity engine, which is not on these machines and is not rebuilt: only the
// members ZalvaNo calls, each doing the plain thing. Objects, components and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Follows Unity's null rule: a destroyed Object compares equal to null.
    /// </summary>
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroys at once; null and objects already destroyed are ignored.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            // Unity waits until after the current frame's Update loop to destroy an object; here
            // OnDestroy runs and the object compares equal to null within this call.
            obj.OnDestroyed();
            obj.destroyed = true;
        }

        public static Object Instantiate(Object original)
        {
            // For a component, Unity copies its whole GameObject; this stub copies only the
            // component, which keeps the original's gameObject and is on no component list.
            return original.Clone();
        }

        internal virtual void OnDestroyed()
        {
        }

        internal virtual Object Clone()
        {
            return (Object)MemberwiseClone();
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return destroyed;
            }
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            // Only the flag changes. Unlike Unity, an inactive object's behaviours still get
            // Update in RunFrame, and no OnEnable or OnDisable is sent.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity calls Awake on a new behaviour at once and Start before its first Update; this
            // stub sends neither.
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
            }
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
        }

        /// <summary>
        /// Takes its children and components with it.
        /// </summary>
        internal override void OnDestroyed()
        {
            transform.parent = null;
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
        }

        internal override Object Clone()
        {
            // Unlike Unity, the copy gets a fresh transform with no parent, so children, position
            // and scale are not copied.
            GameObject copy = new GameObject(name + "(Clone)");
            foreach (Component component in components)
            {
                if (!(component is Transform))
                {
                    copy.Attach((Component)component.Clone());
                }
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override void OnDestroyed()
        {
            gameObject.Detach(this);
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;

        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 localPosition { get; set; }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform is not null)
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value is not null)
                {
                    value.children.Add(this);
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the first step at once, as Unity does; the rest run in RunFrame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>
        /// Plays one frame of the engine: Update of each live MonoBehaviour, then one step of each
        /// coroutine whose wait is over.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour != null)
                {
                    behaviour.Call("Update");
                }
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.owner == null || !coroutine.Step())
                {
                    coroutines.Remove(coroutine);
                }
            }
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            live.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>
        /// Calls a message method such as Update, private ones too, as Unity does.
        /// </summary>
        private void Call(string methodName)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError(e.InnerException);
                    }
                    return;
                }
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;

        private readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// Runs one step unless the last yielded value still waits; false once the routine ended or
        /// threw (the exception is logged, as Unity does).
        /// </summary>
        internal bool Step()
        {
            object wait = routine.Current;
            if ((wait is CustomYieldInstruction instruction && instruction.keepWaiting) || (wait is AsyncOperation operation && !operation.isDone))
            {
                return true;
            }
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }
    }
}
