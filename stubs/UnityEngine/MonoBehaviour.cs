// Stand-in for the engine's MonoBehaviour, coroutines and frame loop (UnityEngine): only what OblaLin uses, plus RunFrame for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }


    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_frame;
        internal bool m_done;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_destroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        bool m_awoken;
        bool m_started;
        bool m_onEnabled;
        bool m_registered;

        internal void ResetState()
        {
            m_registered = false;
            m_awoken = false;
            m_started = false;
            m_onEnabled = false;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_messages[(type, name)] = m;
            return m;
        }

        void Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e && message == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex, this);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
            }
        }

        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        static int Order(Type type)
        {
            if (!s_order.TryGetValue(type, out int order))
            {
                DefaultExecutionOrder a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
                s_order[type] = order = a != null ? a.order : 0;
            }
            return order;
        }

        internal void Attach()
        {
            if (!m_registered)
            {
                m_registered = true;
                int order = Order(GetType());
                int at = s_all.Count == 0 || Order(s_all[s_all.Count - 1].GetType()) <= order ? s_all.Count - 1 : s_all.FindLastIndex(b => Order(b.GetType()) <= order);
                s_all.Insert(at + 1, this);
            }
            if (m_gameObject.activeInHierarchy) Wake();
        }

        void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Send("Awake");
            }
            if (!m_destroyed && isActiveAndEnabled && !m_onEnabled)
            {
                m_onEnabled = true;
                Send("OnEnable");
            }
        }

        internal void EnabledChanged()
        {
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken) return;
            if (enabled && !m_onEnabled)
            {
                m_onEnabled = true;
                Send("OnEnable");
            }
            else if (!enabled && m_onEnabled)
            {
                m_onEnabled = false;
                Send("OnDisable");
            }
        }

        internal void ActiveChanged(bool wasActiveAndEnabled)
        {
            if (m_gameObject.activeInHierarchy)
            {
                Wake();
            }
            else if (wasActiveAndEnabled && m_onEnabled)
            {
                m_onEnabled = false;
                Send("OnDisable");
                StopAllCoroutines();
            }
        }

        internal void Teardown()
        {
            if (m_destroyed) return;
            if (m_onEnabled)
            {
                m_onEnabled = false;
                Send("OnDisable");
            }
            if (m_awoken) Send("OnDestroy");
            StopAllCoroutines();
            s_all.Remove(this);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            s_destroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        /// <summary>
        /// Does nothing in this stub. Unity cancels every pending Invoke of that method name on
        /// this behaviour.
        /// </summary>
        public void CancelInvoke(string methodName)
        {
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_owner = this };
            c.m_stack.Push(routine);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            s_coroutines.Remove(routine);
        }


        public void StopAllCoroutines()
        {
            foreach (Coroutine c in s_coroutines.Where(c => c.m_owner == this).ToList()) StopCoroutine(c);
        }

        static void Step(Coroutine c)
        {
            c.m_wait = null;
            while (!c.m_done)
            {
                if (c.m_owner == null || c.m_stack.Count == 0)
                {
                    StopCoroutineOf(c);
                    return;
                }
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex, c.m_owner);
                    StopCoroutineOf(c);
                    return;
                }
                if (!more)
                {
                    c.m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                c.m_wait = y ?? "frame";
                c.m_frame = Time.frameCount;
                return;
            }
        }

        static void StopCoroutineOf(Coroutine c)
        {
            c.m_done = true;
            s_coroutines.Remove(c);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToList())
            {
                if (c.m_done) continue;
                if (c.m_owner == null || !c.m_owner.m_gameObject.activeInHierarchy)
                {
                    StopCoroutineOf(c);
                    continue;
                }
                object w = c.m_wait;
                bool ready;
                if (w is WaitForEndOfFrame) ready = endOfFrame;
                else if (endOfFrame) ready = false;
                else if (w is Coroutine other) ready = other.m_done;
                else ready = Time.frameCount > c.m_frame;
                if (ready) Step(c);
            }
        }

        static void Call(string message, bool needStarted)
        {
            foreach (MonoBehaviour b in s_all.ToList())
            {
                if (b.m_destroyed || !b.isActiveAndEnabled || (needStarted && !b.m_started)) continue;
                b.Send(message);
            }
        }

        // The one member the engine lacks: runs one frame (the player loop's phases) for the host and the tests.
        public static void RunFrame()
        {
            Run(PlayerLoop.GetCurrentPlayerLoop());
        }

        static void Run(PlayerLoopSystem system)
        {
            try
            {
                system.updateDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }

        internal static void FrameStart()
        {
            Time.Advance();
            foreach (MonoBehaviour b in s_all.ToList())
            {
                if (b.m_destroyed || b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                b.Send("Start");
            }
        }

        internal static void FixedUpdates() => Call("FixedUpdate", true);

        internal static void Updates()
        {
            Call("Update", true);
            RunCoroutines(false);
        }

        internal static void LateUpdates() => Call("LateUpdate", true);

        internal static void FrameEnd()
        {
            RunCoroutines(true);
            foreach (KeyValuePair<Object, float> d in s_destroy.ToList())
            {
                if (d.Value > Time.time) continue;
                s_destroy.Remove(d);
                d.Key.DestroyNow();
            }
        }
    }
}
