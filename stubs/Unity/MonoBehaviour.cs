// Stand-in for UnityEngine.MonoBehaviour (Unity engine host): a scripted behaviour whose messages
// (Awake, OnEnable, Start, Update, ..., OnDestroy, private ones too) the frame loop finds by
// reflection, and which runs coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        bool awoken;
        internal bool live, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // An inactive object silently gets null here, where Unity also logs an error saying
            // that the coroutine could not be started.
            if (!gameObject.activeInHierarchy) return null;
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Brings the message state in line with activation and `enabled`.
        internal void Refresh()
        {
            bool active = gameObject.activeInHierarchy;
            if (!active) StopCoroutines();
            if (active && !awoken)
            {
                awoken = true;
                Send("Awake");
                if (destroyed) return;
            }
            bool run = active && enabled;
            if (run == live) return;
            live = run;
            Send(run ? "OnEnable" : "OnDisable");
        }

        void StopCoroutines()
        {
            foreach (var coroutine in EngineLoop.Coroutines)
                if (ReferenceEquals(coroutine.owner, this)) coroutine.Done = true;
        }

        internal object Send(string message)
        {
            var type = GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                return method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.Report(e.InnerException);
                return null;
            }
        }

        internal override void Release()
        {
            StopCoroutines();
            if (live)
            {
                live = false;
                Send("OnDisable");
            }
            if (awoken)
            {
                awoken = false;
                Send("OnDestroy");
            }
            EngineLoop.Behaviours.Remove(this);
            base.Release();
        }
    }
}
