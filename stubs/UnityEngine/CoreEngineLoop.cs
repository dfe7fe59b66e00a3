// Stand-in for Unity's player loop and Time: messages, fixed steps, coroutines, end-of-frame destroys, scene changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double frameTime, fixedTimeD, unscaledTimeD;
        internal static float frameDelta, unscaledDelta;
        internal static bool inFixed;
        private static float scale = 1f;

        public static float time => (float)(inFixed ? fixedTimeD : frameTime);
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float fixedTime => (float)fixedTimeD;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)unscaledTimeD;
        public static float unscaledDeltaTime => unscaledDelta;
        // Follows the frames (the host paces them to the wall clock), so stepped tests stay repeatable.
        public static float realtimeSinceStartup => (float)unscaledTimeD;
        public static int frameCount { get; internal set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Reset()
        {
            frameTime = fixedTimeD = unscaledTimeD = 0d;
            frameDelta = unscaledDelta = 0f;
            inFixed = false;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }

    public static class EngineLoop
    {
        internal sealed class Messages
        {
            internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            internal int order;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> pendingDestroy = new List<(Object, double)>();
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        private static int engineSeq;
        private static bool inFrame;

        // Called at the start of each fixed step, before FixedUpdate messages.
        public static event Action BeforeFixedUpdate;

        internal static bool InFrame => inFrame;

        public static void Frame(float deltaTime)
        {
            if (inFrame) throw new InvalidOperationException("EngineLoop.Frame called from inside a frame");
            inFrame = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDelta = deltaTime;
                Time.unscaledTimeD += deltaTime;
                Time.frameDelta = deltaTime * Time.timeScale;
                Time.frameTime += Time.frameDelta;

                // Every fixed step that is due runs, with no cap like Unity's
                // Time.maximumDeltaTime; for example, Frame(1f) with fixedDeltaTime 0.02 runs 50
                // FixedUpdate passes, and Time.deltaTime stays 1.
                while (Time.fixedDeltaTime > 0f && Time.fixedTimeD + Time.fixedDeltaTime <= Time.frameTime + 1e-7)
                {
                    Time.fixedTimeD += Time.fixedDeltaTime;
                    RunStarts();
                    Time.inFixed = true;
                    try
                    {
                        try { BeforeFixedUpdate?.Invoke(); }
                        catch (Exception e) { Debug.LogException(e); }
                        Pass(m => m.FixedUpdate);
                    }
                    finally { Time.inFixed = false; }
                }
                RunStarts();
                Pass(m => m.Update);
                RunCoroutines();
                Animator.WritePoses();
                Pass(m => m.LateUpdate);
                // OnGUI runs once per queued event (a mouse press or release first, then Repaint).
                GUI.BeginFrame();
                do Pass(m => m.OnGUI); while (GUI.NextEvent());
                EndOfFrame();
            }
            finally { inFrame = false; }
        }

        // Clears the scene, assets, time, input, scene name and every registration, for tests.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.engineDestroyed && go.transform.parent is null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            BeforeFixedUpdate = null;
            inFrame = false;
            Time.Reset();
            Input.Reset();
            Resources.Reset();
            Application.Reset();
            SceneManagement.SceneManager.Reset();
            Random.InitState(12345);
        }

        internal static void Send(MonoBehaviour target, MethodInfo m)
        {
            if (m == null || target.engineDestroyed) return;
            try
            {
                if (!MonoMod.RuntimeDetour.Hook.TryInvoke(m, target, out object result)) result = m.Invoke(target, null);
                // A routine returned by any message, Update included, is started as a coroutine
                // here; Unity does this for Start but reports an error when Update is written as a
                // coroutine.
                if (result is IEnumerator routine && target.gameObject.running) target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages msgs)) return msgs;
            MethodInfo Find(string name)
            {
                for (Type k = type; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                {
                    MethodInfo m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
            msgs = new Messages
            {
                Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"),
                FixedUpdate = Find("FixedUpdate"), LateUpdate = Find("LateUpdate"), OnGUI = Find("OnGUI"),
                OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"),
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            cache[type] = msgs;
            return msgs;
        }

        // Kept sorted by [DefaultExecutionOrder], then by creation.
        internal static void Register(MonoBehaviour mb)
        {
            mb.engineMessages = For(mb.GetType());
            mb.engineSeq = ++engineSeq;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].engineMessages.order > mb.engineMessages.order) i--;
            behaviours.Insert(i, mb);
        }

        // Brings Awake/OnEnable/OnDisable up to date for a GameObject's subtree after an activation change.
        internal static void Refresh(GameObject go)
        {
            if (go.engineDestroyed) return;
            foreach (Component c in go.components.ToArray()) Refresh(c);
            if (!go.running) StopCoroutines(null, null, go);
            foreach (Transform child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.engineDestroyed || mb.engineDying) return;
            if (!mb.engineAwoken && mb.gameObject.running)
            {
                mb.engineAwoken = true;
                Send(mb, mb.engineMessages.Awake);
            }
            bool shouldLive = mb.engineAwoken && mb.enabledFlag && !mb.engineDestroyed && !mb.engineDying && mb.gameObject.running;
            if (shouldLive && !mb.engineLive)
            {
                mb.engineLive = true;
                Send(mb, mb.engineMessages.OnEnable);
            }
            else if (!shouldLive && mb.engineLive)
            {
                mb.engineLive = false;
                Send(mb, mb.engineMessages.OnDisable);
            }
        }

        internal static void MarkAsset(GameObject root)
        {
            root.isAsset = true;
            Refresh(root);
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.engineLive && !mb.engineStarted && !mb.engineDestroyed)
                {
                    mb.engineStarted = true;
                    Send(mb, mb.engineMessages.Start);
                }
            }
        }

        private static void Pass(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                MethodInfo m = pick(mb.engineMessages);
                if (m != null && mb.engineLive && mb.engineStarted && !mb.engineDestroyed) Send(mb, m);
            }
        }

        internal static IEnumerable<T> SceneComponents<T>() where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.running) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                    if (c is T t && !c.engineDestroyed) yield return t;
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine, GameObject onObject = null)
        {
            foreach (Coroutine c in coroutines)
                if ((owner is null || ReferenceEquals(c.owner, owner)) && (routine == null || c.routine == routine) &&
                    (onObject is null || ReferenceEquals(c.owner.gameObject, onObject)))
                    c.done = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.engineDestroyed || !c.owner.gameObject.running) { c.done = true; continue; }
                if (Time.frameCount < c.resumeFrame) continue;
                if (c.wait is WaitForSeconds && Time.time < c.waitUntil) continue;
                if (c.wait is Coroutine other && !other.done) continue;
                Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs the coroutine until its next yield; nested IEnumerators run as part of it.
        private static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    c.done = true;
                    // A coroutine waiting on this one goes on in the same frame.
                    foreach (Coroutine waiting in coroutines.ToArray())
                        if (!waiting.done && ReferenceEquals(waiting.wait, c)) { waiting.wait = null; Step(waiting); }
                    return;
                }
                object current = top.Current;
                c.resumeFrame = Time.frameCount + 1;
                // Any yielded value other than a nested IEnumerator, a WaitForSeconds or a
                // Coroutine, including WaitForFixedUpdate and WaitForEndOfFrame, only waits for
                // the next frame's coroutine pass after Update. Unity resumes those two after the
                // fixed step and at the end of the frame.
                c.wait = current;
                if (current is IEnumerator nested)
                {
                    c.wait = null;
                    c.stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds w) c.waitUntil = Time.time + w.seconds;
                return;
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (Object.IsNull(obj)) return;
            pendingDestroy.Add((obj, Time.frameTime + delay));
        }

        private static void EndOfFrame()
        {
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                (Object obj, double due) = pendingDestroy[i];
                if (due > Time.frameTime + 1e-7) continue;
                pendingDestroy.RemoveAt(i--);
                DestroyNow(obj);
            }
            SceneManagement.SceneManager.ApplyPending();
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj) || obj.engineDying) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    void Gather(GameObject g) { all.Add(g); foreach (Transform ch in g.transform.children) Gather(ch.gameObject); }
                    Gather(go);
                    foreach (GameObject g in all) { g.engineDying = true; foreach (Component c in g.components) c.engineDying = true; }
                    foreach (GameObject g in all)
                        foreach (Component c in g.components.ToArray())
                            if (c is MonoBehaviour mb && mb.engineLive) { mb.engineLive = false; Send(mb, mb.engineMessages.OnDisable); }
                    foreach (GameObject g in all)
                        foreach (Component c in g.components.ToArray())
                            if (c is MonoBehaviour mb && mb.engineAwoken) Send(mb, mb.engineMessages.OnDestroy);
                    go.transform.parent?.children.Remove(go.transform);
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components) c.engineDestroyed = true;
                        g.engineDestroyed = true;
                        StopCoroutines(null, null, g);
                    }
                    objects.RemoveAll(g => g.engineDestroyed);
                    behaviours.RemoveAll(b => b.engineDestroyed);
                    break;
                case Transform tr:
                    Debug.LogError($"Destroying the Transform of '{tr.name}' is not allowed; destroy the GameObject instead.");
                    break;
                case Component comp:
                    comp.engineDying = true;
                    if (comp is MonoBehaviour m)
                    {
                        if (m.engineLive) { m.engineLive = false; Send(m, m.engineMessages.OnDisable); }
                        if (m.engineAwoken) Send(m, m.engineMessages.OnDestroy);
                        StopCoroutines(m, null);
                        behaviours.Remove(m);
                    }
                    comp.gameObject.components.Remove(comp);
                    comp.engineDestroyed = true;
                    break;
                default:
                    obj.engineDestroyed = true;
                    break;
            }
        }
    }
}
