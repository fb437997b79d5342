// Stand-in for the game engine's player loop: the one frame call that a host makes, and a reset of the whole world.
//
// Usage (a host or a test):
//     EngineLoop.Reset();                          // empty world, clocks at zero, keys up, one loaded scene "Main" (build index 0)
//     var go = new GameObject("Plugin");
//     go.AddComponent<Plugin>();                   // Awake, then OnEnable, at once
//     Input.SetKey(KeyCode.F10, true);             // keys / mouse / axes for the next frame
//     GUILayout.Click = "OK";                      // the next GUILayout.Button "OK" drawn is clicked; GUILayout.Drawn lists the texts drawn
//     EngineLoop.Frame();                          // one frame of 1/60 s: Start (first time), FixedUpdate, Update, LateUpdate, OnGUI ...
//     EngineLoop.Frames(10, 0.1f);                 // several frames
//     Object.Destroy(go);                          // at the end of the frame: OnDisable, OnDestroy; go == null from then on
//     Object.DestroyImmediate(go);                 // the same, at once
// Errors thrown by the messages are written to the console and kept in EngineLoop.Errors, and the frame goes on,
// as the engine does.
//
// One frame, in order: Time advances (deltaTime = dt * timeScale, frameCount + 1); delayed Destroy calls that are due;
// Start for every live behaviour that has not started; FixedUpdate (once a frame, Time.deltaTime reads fixedDeltaTime
// inside it) and coroutines waiting on WaitForFixedUpdate; Update; due Invoke calls; coroutines waiting on a frame
// (yield return null, WaitForSeconds by Time.time, WaitForSecondsRealtime, another coroutine);
// LateUpdate; Application.onBeforeRender; OnGUI; then the key and button edges are cleared, and the objects given to
// Destroy (during the frame or before it) are destroyed.
// "Live" = not destroyed, enabled, and its GameObject active in the hierarchy. Behaviours run in the order they woke,
// after sorting by [DefaultExecutionOrder].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Msg { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy }
        internal enum Wait { Frame, Time, Fixed, Coroutine }

        static readonly string[] MsgNames = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> delayedDestroys = new List<(Object, double)>();
        static readonly List<Object> endOfFrameDestroys = new List<Object>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static int seq;
        static bool inFixed;

        sealed class Invocation { public MonoBehaviour owner; public string name; public double at; public float repeat; }

        /// <summary>Exceptions thrown by messages, coroutines and invokes since the last Reset (they are also written to the console).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds (see the top of this file).</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);

            foreach (var (obj, at) in delayedDestroys.ToArray())
                if (Time.timeAsDouble >= at) { delayedDestroys.Remove((obj, at)); Object.DestroyNow(obj); }

            foreach (var b in Snapshot())
                if (!b.m_Started && Live(b)) { b.m_Started = true; Send(b, Msg.Start, true); }

            float dt = Time.deltaTime;
            Time.deltaTime = Time.fixedDeltaTime; inFixed = true; Time.inFixedTimeStep = true;
            Run(Msg.FixedUpdate);
            StepCoroutines(Wait.Fixed);
            Time.deltaTime = dt; inFixed = false; Time.inFixedTimeStep = false;

            Run(Msg.Update);
            RunInvokes();
            StepCoroutines(Wait.Frame);
            Run(Msg.LateUpdate);
            try { Application.BeforeRender(); } catch (Exception ex) { Report(ex, "Application.onBeforeRender"); }
            Run(Msg.OnGUI);
            Input.EndFrame();
            // An OnDestroy may destroy more, which goes in the same frame.
            while (endOfFrameDestroys.Count > 0)
            {
                var due = endOfFrameDestroys.ToArray();
                endOfFrameDestroys.Clear();
                foreach (var obj in due) Object.DestroyNow(obj);
            }
        }

        /// <summary>Runs <paramref name="count"/> frames of <paramref name="deltaTime"/> seconds each.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }

        /// <summary>Destroys every object and clears the world: clocks, input, scenes, random seed, pending calls and errors.</summary>
        public static void Reset()
        {
            foreach (var go in Object.registry.Values.OfType<GameObject>().Where(g => !g.m_Destroyed && g.transform.m_Parent == null).ToList())
                Object.DestroyNow(go);
            foreach (var o in Object.registry.Values.ToList()) o.MarkDestroyed();
            Object.registry.Clear();
            behaviours.Clear(); coroutines.Clear(); delayedDestroys.Clear(); endOfFrameDestroys.Clear(); invokes.Clear(); Errors.Clear();
            Resources.Clear();
            Application.Reset();
            Time.Reset(); Input.Reset(); Random.InitState(0);
            Physics.Reset();
            Camera.main = null;
            SceneManager.Reset();
        }

        // ---- behaviours and messages ----
        internal static void Register(MonoBehaviour b)
        {
            b.m_Seq = ++seq;
            int order = Order(b.GetType());
            int i = behaviours.Count;
            while (i > 0 && Order(behaviours[i - 1].GetType()) > order) i--;
            behaviours.Insert(i, b);
        }
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }
        static MonoBehaviour[] Snapshot() => behaviours.ToArray();
        static bool Live(MonoBehaviour b) => b.m_Live && !b.m_Destroyed && b.m_GameObject != null && b.m_GameObject.activeInHierarchy;

        static void Run(Msg msg)
        {
            foreach (var b in Snapshot())
                if (b.m_Started && Live(b)) Send(b, msg);
        }

        internal static MethodInfo FindMethod(Type t, string name)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Send(MonoBehaviour b, Msg msg, bool startAsCoroutine = false)
        {
            var t = b.GetType();
            if (!messages.TryGetValue(t, out var ms))
                messages[t] = ms = MsgNames.Select(n => FindMethod(t, n)).ToArray();
            var m = ms[(int)msg];
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (startAsCoroutine && r is IEnumerator e) Start(b, e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex, b.GetType().Name + "." + m.Name); }
        }

        static void Report(Exception ex, string where)
        {
            Errors.Add(ex);
            Console.Error.WriteLine("[engine] " + where + ": " + ex);
        }

        // ---- coroutines ----
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine until its next wait; a yielded IEnumerator runs nested, inline.
        static void Advance(Coroutine c)
        {
            while (true)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Report(ex, "coroutine of " + c.owner.GetType().Name); Finish(c); return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                var y = top.Current;
                c.readyFrame = Time.frameCount + 1;
                switch (y)
                {
                    case null: c.wait = Wait.Frame; return;
                    case WaitForSeconds s: c.wait = Wait.Time; c.until = Time.timeAsDouble + s.m_Seconds; return;
                    case WaitForFixedUpdate _: c.wait = Wait.Fixed; if (inFixed) c.readyFrame = Time.frameCount; return;
                    case Coroutine other: c.wait = Wait.Coroutine; c.waitFor = other; if (other.done) continue; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: c.wait = Wait.Frame; return;
                }
            }
        }
        static void Finish(Coroutine c) { c.done = true; c.stack.Clear(); coroutines.Remove(c); }

        static void StepCoroutines(Wait phase)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || !coroutines.Contains(c) || Time.frameCount < c.readyFrame) continue;
                if (c.owner.m_Destroyed || !c.owner.m_GameObject.activeInHierarchy) continue;
                bool ready = c.wait switch
                {
                    Wait.Frame => phase == Wait.Frame,
                    Wait.Time => phase == Wait.Frame && Time.timeAsDouble >= c.until,
                    Wait.Coroutine => phase == Wait.Frame && (c.waitFor == null || c.waitFor.done),
                    _ => c.wait == phase,
                };
                if (ready) Advance(c);
            }
        }

        internal static void Stop(Coroutine c) { if (c != null) Finish(c); }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner && c.root == routine).ToList()) Finish(c);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) Finish(c);
        }

        // ---- invokes and delayed destroys ----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float repeat) =>
            invokes.Add(new Invocation { owner = owner, name = name, at = Time.timeAsDouble + time, repeat = repeat });
        internal static void CancelInvokes(MonoBehaviour owner, string name) =>
            invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (name == null || i.name == name));
        internal static bool IsInvoking(MonoBehaviour owner, string name) =>
            invokes.Any(i => ReferenceEquals(i.owner, owner) && (name == null || i.name == name));
        static void RunInvokes()
        {
            foreach (var inv in invokes.ToArray())
            {
                if (!invokes.Contains(inv) || Time.timeAsDouble < inv.at) continue;
                if (inv.repeat > 0f) inv.at += inv.repeat; else invokes.Remove(inv);
                var b = inv.owner;
                if (b.m_Destroyed || !b.m_GameObject.activeInHierarchy) continue;
                var m = FindMethod(b.GetType(), inv.name);
                if (m == null) { Console.Error.WriteLine("[engine] Trying to Invoke method: " + b.GetType().Name + "." + inv.name + " couldn't be called."); continue; }
                try { m.Invoke(b, null); }
                catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex, b.GetType().Name + "." + inv.name); }
            }
        }
        internal static void ScheduleDestroy(Object obj, double at) => delayedDestroys.Add((obj, at));
        internal static void DestroyAtEndOfFrame(Object obj) => endOfFrameDestroys.Add(obj);
    }
}
