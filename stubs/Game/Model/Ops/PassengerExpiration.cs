// Stand-in for the game's passenger expiration: every quarter game hour, passengers waiting or riding for
// over four hours give up (the waiting ones at their stop, the riders from their car).
using System.Collections.Generic;
using System.Linq;
using Game;
using Serilog;
using UnityEngine;

namespace Model.Ops
{
    public class PassengerExpiration : MonoBehaviour
    {
        private const double TickSeconds = 900;

        private double _lastTick;

        private void Start()
        {
            _lastTick = TimeWeather.Now.TotalSeconds;
        }

        private void Update()
        {
            if (TimeWeather.Now.TotalSeconds - _lastTick >= TickSeconds)
            {
                _lastTick = TimeWeather.Now.TotalSeconds;
                Tick();
            }
        }

        private void Tick()
        {
            GameDateTime cutoff = TimeWeather.Now.AddingHours(-4f);
            int count = PassengerStop.FindAll().Sum(stop => stop.ExpirePassengers(cutoff));
            foreach (var car in AllPassengerCars())
            {
                if (car.GetPassengerMarker() is { } marker)
                {
                    count += marker.Groups.Where(g => g.Boarded < cutoff).Sum(g => g.Count);
                    marker.Groups.RemoveAll(g => g.Boarded < cutoff);
                    car.SetPassengerMarker(marker);
                }
            }
            if (count > 0)
            {
                Log.Information("Expired {count} passengers since {exp}.", count, cutoff);
            }
        }

        private List<Car> AllPassengerCars() => TrainController.Shared.Cars.Where(car => car.Definition.Seats > 0).ToList();
    }
}
