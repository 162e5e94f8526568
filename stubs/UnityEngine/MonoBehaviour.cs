// Stand-in for UnityEngine.MonoBehaviour: the engine calls its message methods by name.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private bool started;
        private bool awoken;

        internal void Added()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            Awaken();
            if (enabled)
            {
                Activate();
            }
        }

        private void Awaken()
        {
            if (awoken)
            {
                return;
            }
            awoken = true;
            Send("Awake");
        }

        internal void Activate()
        {
            Awaken();
            if (enabled && !destroyed)
            {
                Send("OnEnable");
            }
        }

        internal void Deactivate() => Send("OnDisable");

        internal void Removed()
        {
            if (awoken && enabled && gameObject.activeInHierarchy)
            {
                Send("OnDisable");
            }
            if (awoken)
            {
                Send("OnDestroy");
            }
            StopAllCoroutines();
        }

        internal bool Runs => !destroyed && enabled && gameObject.activeInHierarchy;

        internal void RunFrame(string message)
        {
            if (!Runs)
            {
                return;
            }
            if (!started)
            {
                started = true;
                Send("Start");
            }
            Send(message);
        }

        internal void Send(string message)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (method != null)
                {
                    // As the engine does, a message that throws is logged and the frame goes on.
                    try
                    {
                        // Unity runs a Start or other message returning IEnumerator as a
                        // coroutine; here the returned enumerator is dropped, so an iterator body
                        // never runs.
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError(e.InnerException ?? e);
                    }
                    return;
                }
            }
        }

        private readonly List<Coroutine> coroutines = new();

        /// <summary>Runs the routine at once up to its first wait, then once a frame after Update until it ends.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            // Unity refuses, with an error, to start a coroutine on an inactive object; this stub
            // runs it to its first wait regardless.
            if (!coroutine.Step())
            {
                coroutines.Remove(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine? coroutine)
        {
            if (coroutine != null)
            {
                coroutine.Stop();
                coroutines.Remove(coroutine);
            }
        }

        /// <summary>Stops the coroutine running this very enumerator, if any.</summary>
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var coroutine in coroutines.FindAll(c => c.Routine == routine))
            {
                StopCoroutine(coroutine);
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                StopCoroutine(coroutine);
            }
        }

        internal void RunCoroutines()
        {
            if (destroyed || !gameObject.activeInHierarchy)
            {
                StopAllCoroutines();
                return;
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (!coroutine.Finished && !coroutine.Step())
                {
                    coroutines.Remove(coroutine);
                }
            }
        }
    }
}
