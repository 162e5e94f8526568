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

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => new(this, routine);

        public void StopCoroutine(Coroutine? routine) => routine?.Stop();
    }
}
