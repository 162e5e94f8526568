// Stand-in for the game's clock-driven schedule: calls back with true when the game clock passes the on hour and false
// when it passes the off hour (and once at once with the state for the current hour).
using System;
using Game;
using UnityEngine;

namespace Effects
{
    public class ClockDriver
    {
        public static ClockDriver Instance { get; } = new();

        public IDisposable Schedule(int onHour, int offHour, Action<bool> callback) => new Scheduled(onHour, offHour, callback);

        private sealed class Scheduled : IDisposable
        {
            private readonly int _onHour;
            private readonly int _offHour;
            private readonly Action<bool> _callback;
            private bool _on;

            public Scheduled(int onHour, int offHour, Action<bool> callback)
            {
                _onHour = onHour;
                _offHour = offHour;
                _callback = callback;
                _on = IsOn();
                _callback(_on);
                Engine.FrameUpdate += Check;
            }

            private bool IsOn()
            {
                float hour = TimeWeather.Now.Hours;
                return _onHour < _offHour ? hour >= _onHour && hour < _offHour : hour >= _onHour || hour < _offHour;
            }

            private void Check()
            {
                if (IsOn() != _on)
                {
                    _on = !_on;
                    _callback(_on);
                }
            }

            public void Dispose() => Engine.FrameUpdate -= Check;
        }
    }
}
