// Stand-in for the Unity player loop (Unity engine host): the host-facing frame driver. RunFrame
// advances Time and calls, in Unity's order, Start, FixedUpdate per fixed step, Update, coroutines,
// LateUpdate, camera rendering, OnGUI, end-of-frame coroutines, then due destroys; Reset clears all.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly List<(Object Target, double Due)> destroys = new();

        internal static bool InFrame { get; private set; }

        /// <summary>
        /// The frame length is whatever the caller passes, 1/60 s by default, unlike Unity, which
        /// measures the real time elapsed between frames.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.BeginFrame(deltaTime);
                StartNew();
                while (Time.NextFixedStep())
                {
                    SendAll("FixedUpdate");
                    StepCoroutines(Coroutine.Phase.Fixed);
                }
                StartNew();
                SendAll("Update");
                StepCoroutines(Coroutine.Phase.Update);
                SendAll("LateUpdate");
                Camera.RenderAll();
                var button = Mouse.current.leftButton;
                if (button.wasPressedThisFrame) GuiPass(EventType.MouseDown);
                if (button.wasReleasedThisFrame) GuiPass(EventType.MouseUp);
                GUI.Drawn.Clear();
                GuiPass(EventType.Repaint);
                Event.current = null;
                StepCoroutines(Coroutine.Phase.EndOfFrame);
            }
            finally
            {
                InFrame = false;
            }
            // Due destroys are carried out only after camera rendering, OnGUI and end-of-frame
            // coroutines, unlike Unity, which destroys objects before rendering.
            foreach (var entry in destroys.Where(entry => entry.Due <= Time.timeAsDouble).ToArray())
            {
                destroys.Remove(entry);
                if (entry.Target) entry.Target.Release();
            }
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
        }

        // A level load: a new scene (with its own handle) becomes the active one.
        public static void LoadScene() => SceneManager.NewScene();

        // Destroys every object and resets time, input and the GUI record.
        public static void Reset()
        {
            foreach (var root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToArray()) root.Release();
            foreach (var obj in Object.Live.ToArray()) obj.Release();
            Behaviours.Clear();
            Coroutines.Clear();
            destroys.Clear();
            Time.Reset();
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            GUI.Drawn.Clear();
            SceneManager.NewScene();
        }

        internal static void DestroyAt(Object target, double due) => destroys.Add((target, due));

        internal static void Report(Exception e) => Console.Error.WriteLine(e);

        static void StartNew()
        {
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.live && !behaviour.started)
                {
                    behaviour.started = true;
                    if (behaviour.Send("Start") is System.Collections.IEnumerator routine) behaviour.StartCoroutine(routine);
                }
        }

        static void SendAll(string message)
        {
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.live && behaviour.started) behaviour.Send(message);
        }

        static void StepCoroutines(Coroutine.Phase phase)
        {
            foreach (var coroutine in Coroutines.ToArray())
                if (coroutine.Ready(phase)) coroutine.Step();
            Coroutines.RemoveAll(coroutine => coroutine.Done);
        }

        /// <summary>
        /// Only MouseDown, MouseUp and Repaint passes are sent, with no Layout event before them,
        /// unlike Unity, which runs a Layout pass ahead of each OnGUI event.
        /// </summary>
        static void GuiPass(EventType type)
        {
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.live && behaviour.started)
                {
                    Event.current = new Event(type);
                    GUI.BeginCall();
                    behaviour.Send("OnGUI");
                }
        }
    }
}
