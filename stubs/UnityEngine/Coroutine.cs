// Stand-in for the engine's coroutines: each frame, after Update, a running coroutine resumes once its
// yield (null: next frame; WaitForSeconds: engine time; an IEnumerator: when that one ends) is done.
// One that throws is logged and ends, as in the engine; its owner's destruction or deactivation ends it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new();

        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            running.Add(this);
            Step();
        }

        internal static void RunAll()
        {
            foreach (var coroutine in running.ToList())
            {
                if (coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    running.Remove(coroutine);
                }
                else if (running.Contains(coroutine) && Time.time >= coroutine.resumeAt)
                {
                    coroutine.Step();
                }
            }
        }

        internal void Stop() => running.Remove(this);

        private void Step()
        {
            while (stack.Count > 0)
            {
                bool more;
                try
                {
                    more = stack.Peek().MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.LogError(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                switch (stack.Peek().Current)
                {
                    case WaitForSeconds wait:
                        resumeAt = Time.time + wait.seconds;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        resumeAt = Time.time + Time.deltaTime / 2;
                        return;
                }
            }
            Stop();
        }
    }
}
