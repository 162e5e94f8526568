// Stand-in for UnityEngine.MonoBehaviour: the engine calls its message methods by name.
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
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        private readonly System.Collections.Generic.List<Coroutine> coroutines = new();

        /// <summary>Runs the routine to its first wait now, then a step each frame after Update.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step())
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine? coroutine)
        {
            if (coroutine != null)
            {
                coroutines.Remove(coroutine);
            }
        }

        internal void RunCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                if (Runs && coroutines.Contains(coroutine) && !coroutine.Step())
                {
                    coroutines.Remove(coroutine);
                }
            }
        }
    }
}
