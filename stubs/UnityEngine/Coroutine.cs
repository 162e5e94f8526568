// Stand-in for the engine's coroutines: an enumerator a behaviour runs a step each frame after Update,
// waiting on null (next frame), WaitForSeconds or a nested enumerator.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new();
        private float _waitUntil;

        internal Coroutine(IEnumerator routine)
        {
            _stack.Push(routine);
        }

        /// <summary>Runs until the next wait; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (Time.time < _waitUntil)
            {
                return true;
            }
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        _waitUntil = Time.time + wait.Seconds;
                        return true;
                    default:
                        return true;
                }
            }
            return false;
        }
    }
}
