// Stand-in for the engine's coroutines: a behaviour's enumerator stepped once a frame after Update; it waits on
// null (the next frame), WaitForSeconds, WaitUntil, a nested enumerator or another coroutine. One that throws is
// logged and ends, as in the engine; its owner's destruction or deactivation ends it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new();
        private Func<bool>? _waiting;

        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
            _stack.Push(routine);
        }

        internal IEnumerator Routine { get; }

        public bool Finished { get; private set; }

        internal void Stop()
        {
            Finished = true;
            _stack.Clear();
        }

        /// <summary>Runs the routine until its next wait that is not yet over; false once it has ended.</summary>
        internal bool Step()
        {
            while (!Finished)
            {
                if (_waiting != null)
                {
                    if (!_waiting())
                    {
                        return true;
                    }
                    _waiting = null;
                }
                if (_stack.Count == 0)
                {
                    Finished = true;
                    break;
                }
                var top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    Stop();
                    break;
                }
                if (!more)
                {
                    // A routine that stopped itself has an empty stack already.
                    _stack.TryPop(out _);
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        int frame = Time.frameCount;
                        _waiting = () => Time.frameCount > frame;
                        break;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.Seconds;
                        _waiting = () => Time.time >= until;
                        break;
                    case CustomYieldInstruction custom:
                        _waiting = () => !custom.keepWaiting;
                        break;
                    case Coroutine other:
                        _waiting = () => other.Finished;
                        break;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        break;
                    default:
                        frame = Time.frameCount;
                        _waiting = () => Time.frameCount > frame;
                        break;
                }
            }
            return false;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }
}
