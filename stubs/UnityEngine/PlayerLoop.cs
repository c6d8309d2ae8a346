// Stand-in for Unity's player loop, for the host: holds the one scene, sends the messages, steps the
// coroutines and runs posted continuations on its thread, a frame at a time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        class FrameContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> m_Posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                m_Posted.Enqueue(() => d(state));
            }
        }

        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<Object> s_ToDestroy = new List<Object>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly FrameContext s_Context = new FrameContext();
        static int s_Frame;
        internal static bool s_Quit;

        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Frame++;
            while (s_Context.m_Posted.TryDequeue(out var posted))
            {
                posted();
            }
            foreach (var behaviour in Behaviours().Where(b => !b.m_Started))
            {
                behaviour.m_Started = true;
                Send(behaviour, "Start");
            }
            Send(Behaviours(), "Update");
            StepCoroutines(false);
            Send(Behaviours(), "LateUpdate");
            DestroyPending();
            StepCoroutines(true);
        }

        public static void Run(Func<bool> until = null)
        {
            while (!s_Quit && (until == null || !until()))
            {
                var begin = Time.realtimeSinceStartup;
                RunFrame();
                var rest = 1 / 60f - (Time.realtimeSinceStartup - begin);
                if (rest > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(rest));
                }
            }
        }

        public static void Clear()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            foreach (var go in s_Objects.ToArray())
            {
                Object.Destroy(go);
            }
            DestroyPending();
            s_Coroutines.Clear();
            s_Context.m_Posted.Clear();
            s_Quit = false;
        }

        internal static void Post(Action action)
        {
            s_Context.m_Posted.Enqueue(action);
        }

        internal static IEnumerable<GameObject> GameObjects()
        {
            return s_Objects.ToArray();
        }

        internal static void Add(GameObject go)
        {
            s_Objects.Add(go);
        }

        internal static void Destroy(Object obj)
        {
            s_ToDestroy.Add(obj);
        }

        internal static void AwakeAll(GameObject go)
        {
            foreach (var component in go.m_Components.ToArray())
            {
                Awake(component);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    AwakeAll(child.gameObject);
                }
            }
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                Send(behaviour, "Awake");
            }
        }

        internal static void Quit()
        {
            Send(Behaviours(), "OnApplicationQuit");
            s_Quit = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine {m_Owner = owner};
            coroutine.m_Stack.Push(routine);
            s_Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var coroutine in s_Coroutines.Where(c => c.m_Owner == (object) owner))
            {
                coroutine.m_Stack.Clear();
            }
        }

        static MonoBehaviour[] Behaviours()
        {
            return s_Objects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_Components.OfType<MonoBehaviour>())
                .Where(b => b.m_Awoken && !b.m_Destroyed)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ToArray();
        }

        static void Send(IEnumerable<MonoBehaviour> behaviours, string message)
        {
            foreach (var behaviour in behaviours)
            {
                Send(behaviour, message);
            }
        }

        static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!s_Messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_Messages[key] = method;
            }
            try
            {
                // Only the call is made: a Start or other message written as an IEnumerator
                // returns an enumerator that is dropped here, where Unity runs it as a coroutine.
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var coroutine in s_Coroutines.ToArray())
            {
                var wait = coroutine.m_Wait;
                // Besides nested enumerators, only AsyncOperation and WaitForEndOfFrame are told
                // apart; any other yielded value resumes the coroutine on the next frame, where
                // Unity gives yield instructions such as WaitForSeconds their own timing.
                if (endOfFrame != wait is WaitForEndOfFrame || !endOfFrame && coroutine.m_Frame == s_Frame || wait is AsyncOperation op && !op.isDone)
                {
                    continue;
                }
                Step(coroutine);
            }
            s_Coroutines.RemoveAll(c => c.m_Stack.Count == 0);
        }

        static void Step(Coroutine coroutine)
        {
            coroutine.m_Frame = s_Frame;
            coroutine.m_Wait = null;
            var stack = coroutine.m_Stack;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.TryPop(out _);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    stack.Clear();
                    return;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                coroutine.m_Wait = top.Current;
                return;
            }
        }

        static void DestroyPending()
        {
            while (s_ToDestroy.Count > 0)
            {
                var obj = s_ToDestroy[0];
                s_ToDestroy.RemoveAt(0);
                if (obj.m_Destroyed)
                {
                    continue;
                }
                if (obj is GameObject go)
                {
                    foreach (Transform child in go.transform.m_Children.ToArray())
                    {
                        s_ToDestroy.Insert(0, child.gameObject);
                    }
                    foreach (var component in go.m_Components.ToArray())
                    {
                        DestroyComponent(component);
                    }
                    go.m_Destroyed = true;
                    go.transform.SetParent(null);
                    s_Objects.Remove(go);
                }
                else
                {
                    DestroyComponent((Component) obj);
                }
            }
        }

        static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                StopCoroutines(behaviour);
                // Only OnDestroy is sent; Unity sends OnDisable before OnDestroy to an enabled
                // behaviour on an active object.
                if (behaviour.m_Awoken)
                {
                    Send(behaviour, "OnDestroy");
                }
            }
            component.m_Destroyed = true;
            component.gameObject.m_Components.Remove(component);
        }
    }
}
