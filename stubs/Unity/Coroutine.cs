// Stand-in for UnityEngine.Coroutine and the yield instructions (Unity engine host): an IEnumerator
// stepped by the frame loop; what it yields says when it goes on (next frame, after some seconds,
// after a fixed step, at the end of the frame, or when a nested routine is done).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Yielded as a nested enumerator: it waits while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;

        public WaitForSecondsRealtime(float time) => until = Time.unscaledTimeAsDouble + time;

        public override bool keepWaiting => Time.unscaledTimeAsDouble < until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        object waitFor;
        double resumeAt;
        int steppedFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready(Phase phase) => !Done && waitFor switch
        {
            WaitForFixedUpdate => phase == Phase.Fixed,
            WaitForEndOfFrame => phase == Phase.EndOfFrame,
            _ when phase != Phase.Update => false,
            WaitForSeconds => Time.timeAsDouble >= resumeAt,
            Coroutine other => other.Done,
            _ => Time.frameCount > steppedFrame
        };

        // Runs the routine to its next yield; a yielded enumerator runs at once as a nested step.
        internal void Step()
        {
            steppedFrame = Time.frameCount;
            while (!Done)
            {
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    EngineLoop.Report(e);
                    Done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    Done = stack.Count == 0;
                    continue;
                }
                waitFor = top.Current;
                if (waitFor is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (waitFor is WaitForSeconds wait) resumeAt = Time.timeAsDouble + wait.seconds;
                return;
            }
        }
    }
}
