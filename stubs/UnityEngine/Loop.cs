// Stand-in for Unity's engine (UnityEngine): the frame loop the host drives (EngineLoop), Time, coroutines,
// scenes (SceneManager), Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Host side (not Unity's): runs frames.
    public static class EngineLoop
    {
        public static void Run(int frames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);

            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && Running(b)) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in Behaviours())
                if (b.started && Running(b)) b.Call("Update");
            foreach (Coroutine c in Routines()) if (!c.done && c.wait != Coroutine.EndOfFrame) c.Tick();
            foreach (MonoBehaviour b in Behaviours())
                if (b.started && Running(b)) b.Call("LateUpdate");
            Object.FlushPending();
            foreach (Coroutine c in Routines()) if (!c.done && c.wait == Coroutine.EndOfFrame) c.Tick();
            Object.FlushPending();
        }

        private static bool Running(MonoBehaviour b) { return !b.destroyed && b.enabledSelf && b.gameObject.live; }
        private static MonoBehaviour[] Behaviours() { return Object.Live.Values.OfType<MonoBehaviour>().Where(Running).ToArray(); }
        private static Coroutine[] Routines() { return Object.Live.Values.OfType<MonoBehaviour>().SelectMany(b => b.routines).ToArray(); }
    }

    public static class Time
    {
        private static double _time, _unscaled;
        public static float time { get { return (float)_time; } }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get { return (float)_unscaled; } }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Both clocks advance by exactly the step the host passes, with no timeScale, so time and
        /// unscaledTime always move together, unlike Unity, where timeScale scales time and
        /// deltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            _time += dt;
            _unscaled += dt;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // A running coroutine: a stack of nested enumerators and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly object EndOfFrame = new object();
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object wait;
        internal bool done;
        private float _until;
        private int _frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal void Tick()
        {
            if (wait != EndOfFrame && Time.frameCount <= _frame) return;
            if (wait is WaitForSeconds && Time.time < _until - 1e-5f) return;
            if (wait is Coroutine c && !c.done) return;
            Step();
        }

        internal void Step()
        {
            wait = null;
            while (!done && _stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; _stack.Clear(); }
                if (!more) { if (_stack.Count > 0) _stack.Pop(); continue; }
                object y = _stack.Peek().Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is Coroutine other && other.done) continue;
                if (y is WaitForSeconds w) _until = Time.time + w.seconds;
                wait = y is WaitForEndOfFrame ? EndOfFrame : y;
                _frame = Time.frameCount;
                return;
            }
            done = true;
            _owner.routines.Remove(this);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed text here, where Unity returns the version set in the player settings and the
        /// engine's real version.
        /// </summary>
        public static string version { get { return "0.1"; } }
        public static string unityVersion { get { return "2021.3.0f1"; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene("");
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return _active; }

        // The stand-in's scene load: the active scene takes the name, and sceneLoaded is raised.
        public static void LoadScene(string name)
        {
            _active = new Scene(name);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
