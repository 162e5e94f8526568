// Stand-in for the game's key-value store on a car or other object: keeps values by key and calls observers on change.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KeyValue.Runtime
{
    public enum SetValueOrigin
    {
        Default,
        Import,
        PropertyUpdate,
        User
    }

    public interface IKeyValueObject
    {
        Value this[string key] { get; set; }
    }

    public class KeyValueObject : MonoBehaviour, IKeyValueObject
    {
        private readonly Dictionary<string, Value> _values = new();
        private readonly Dictionary<string, List<Observer>> _observers = new();

        public Value this[string key]
        {
            get => Get(key);
            set => Set(key, value);
        }

        public IEnumerable<string> Keys => _values.Keys;

        public IReadOnlyDictionary<string, Value> Dictionary => _values;

        /// <summary>The stored value; Null when the key is not set.</summary>
        public Value Get(string key) => _values.TryGetValue(key, out Value value) ? value : Value.Null();

        /// <summary>Stores the value (Null removes the key) and calls the key's observers, unless it equals the stored one.</summary>
        public void Set(string key, Value value, SetValueOrigin origin = SetValueOrigin.Default)
        {
            if (Get(key) == value)
            {
                return;
            }
            if (value.IsNull)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
            if (_observers.TryGetValue(key, out var observers))
            {
                foreach (var observer in observers.ToArray())
                {
                    observer.Call(value);
                }
            }
        }

        public string GetString(string key) => Get(key).StringValue;

        /// <summary>Calls back with the current value at once (when callInitial), then on each change, until disposed.</summary>
        public IDisposable Observe(string key, Action<Value> callback, bool callInitial = true)
        {
            if (!_observers.TryGetValue(key, out var observers))
            {
                _observers[key] = observers = new List<Observer>();
            }
            var observer = new Observer(observers, callback);
            observers.Add(observer);
            if (callInitial)
            {
                observer.Call(Get(key));
            }
            return observer;
        }

        private sealed class Observer : IDisposable
        {
            private readonly List<Observer> _list;
            private readonly Action<Value> _callback;
            private bool _disposed;

            public Observer(List<Observer> list, Action<Value> callback)
            {
                _list = list;
                _callback = callback;
            }

            public void Call(Value value)
            {
                if (!_disposed)
                {
                    _callback(value);
                }
            }

            public void Dispose()
            {
                _disposed = true;
                _list.Remove(this);
            }
        }
    }
}
