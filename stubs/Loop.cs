// Stand-in of the Unity engine, not the maker's code: the player loop, the clock, coroutines and
// the debug output, written from what the game's scripts call and what a host needs to run them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's entry: Reset clears the scene and the clock and starts loading, the host builds
    /// its scene, and Step runs one fixed step of 0.02 s and one frame (the first Step awakes the
    /// loaded scene).
    /// </summary>
    public static class EngineLoop
    {
        public const float stepLength = 0.02f;
        internal static long stepCount;
        public static bool loading { get; private set; } = true;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToArray()) { MarkDestroyed(gameObject); }
            objects.Clear();
            pendingDestroys.Clear();
            routines.Clear();
            Physics.Clear();
            Debug.lines.Clear();
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            stepCount = 0;
            loading = true;
        }

        /// <summary>A prefab asset: its hierarchy takes no part in the loop, only in Instantiate.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name) { prefabAsset = true };

        /// <summary>Ends loading: every active scene object is awoken before any Start runs.</summary>
        public static void Load()
        {
            if (!loading) { return; }
            loading = false;
            for (int i = 0; i < objects.Count; i++) { Awaken(objects[i]); }
        }

        public static void Step()
        {
            Load();
            var behaviours = new List<MonoBehaviour>(Live<MonoBehaviour>());
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.started && behaviour.awoken && Runs(behaviour)) { behaviour.started = true; Call(behaviour, "Start", null); }
            }
            Send(behaviours, "FixedUpdate");
            Physics.Simulate(stepLength);
            Resume(true);
            Send(behaviours, "Update");
            Resume(false);
            while (pendingDestroys.Count > 0)
            {
                Object target = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                if (target is GameObject gameObject) { gameObject.transform.SetParent(null); }
                else if (target is Component component) { component.gameObject.components.Remove(component); }
                MarkDestroyed(target);
            }
            stepCount++;
            Debug.lines.RemoveAll(line => line.time + line.duration < Time.time - 1e-4f);
        }

        public static void Run(float seconds)
        {
            for (long steps = (long)Math.Round(seconds / stepLength); steps > 0; steps--) { Step(); }
        }

        internal static void Register(GameObject gameObject) => objects.Add(gameObject);

        internal static bool InLoop(GameObject gameObject) => !gameObject.destroyed && !gameObject.isAsset && gameObject.activeInHierarchy;

        private static bool Runs(MonoBehaviour behaviour) => behaviour.enabled && !behaviour.destroyed && InLoop(behaviour.gameObject);

        internal static IEnumerable<T> Live<T>() where T : Component
        {
            foreach (GameObject gameObject in objects)
            {
                if (InLoop(gameObject)) { foreach (Component c in gameObject.components) { if (c is T match) { yield return match; } } }
            }
        }

        /// <summary>Awakes the scripts of an active, loaded hierarchy that have not been awoken yet.</summary>
        internal static void Awaken(GameObject gameObject)
        {
            if (loading || !InLoop(gameObject)) { return; }
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.awoken) { behaviour.awoken = true; Call(behaviour, "Awake", null); }
            }
            foreach (Transform child in gameObject.transform.children.ToArray()) { Awaken(child.gameObject); }
        }

        private static void Send(List<MonoBehaviour> behaviours, string methodName)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.started && Runs(behaviour)) { Call(behaviour, methodName, null); }
            }
        }

        /// <summary>Calls a script's method by name, private ones included, with the value if it takes one.</summary>
        internal static void Call(MonoBehaviour behaviour, string methodName, object value)
        {
            Type type = behaviour.GetType();
            if (!methods.TryGetValue((type, methodName), out MethodInfo method))
            {
                method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                methods[(type, methodName)] = method;
            }
            if (method == null) { return; }
            object[] arguments = method.GetParameters().Length == 1 ? new[] { value } : null;
            method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }

        internal static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed) { pendingDestroys.Add(obj); }
        }

        private static void MarkDestroyed(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                objects.Remove(gameObject);
                foreach (Component component in gameObject.components) { component.destroyed = true; }
                foreach (Transform child in gameObject.transform.children) { MarkDestroyed(child.gameObject); }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Advance(coroutine);
            if (!coroutine.done) { routines.Add(coroutine); }
            return coroutine;
        }

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext()) { coroutine.done = true; }
            coroutine.wait = coroutine.routine.Current;
            coroutine.since = Time.time;
            coroutine.yieldStep = stepCount;
        }

        /// <summary>Resumes the routines due: WaitForFixedUpdate after the physics step, the others later in the frame.</summary>
        private static void Resume(bool fixedStep)
        {
            foreach (Coroutine coroutine in routines.ToArray())
            {
                if (coroutine.done || coroutine.owner.destroyed || coroutine.yieldStep >= stepCount) { continue; }
                bool due = coroutine.wait is WaitForFixedUpdate ? fixedStep
                    : !fixedStep && (!(coroutine.wait is WaitForSeconds wait) || Time.time + 1e-4f >= coroutine.since + wait.seconds);
                if (due) { Advance(coroutine); }
            }
            routines.RemoveAll(coroutine => coroutine.done || coroutine.owner.destroyed);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object wait;
        internal float since;
        internal long yieldStep;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate { }

    public static class Time
    {
        public static float time => (float)(EngineLoop.stepCount * (double)EngineLoop.stepLength);
        public static float deltaTime => EngineLoop.stepLength;
        public static float fixedDeltaTime => EngineLoop.stepLength;
    }

    public static class Debug
    {
        public struct Line
        {
            public Vector3 start, end;
            public Color color;
            public float duration, time;
        }

        /// <summary>The lines drawn that have not outlived their duration, for the host to read.</summary>
        public static readonly List<Line> lines = new List<Line>();

        public static void Log(object message) => Console.WriteLine(message);

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
            lines.Add(new Line { start = start, end = end, color = color, duration = duration, time = Time.time });
        }
    }
}
