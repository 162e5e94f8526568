// Stand-in for a loader beside the track (fuel stand, coal dock, water tower): each frame it fills the
// slots that take its load on the cars standing with that slot's load target over its point of track.
using System;
using Helpers;
using Model;
using Model.Ops.Definition;
using Track;
using UnityEngine;

namespace RollingStock
{
    public class CarLoadTargetLoader : MonoBehaviour
    {
        /// <summary>How near (metres along the track) a load target must stand to the loader.</summary>
        private const float Reach = 2f;

        public Load load = null!;

        /// <summary>Quantity of the load it gives per second.</summary>
        public float rate;

        private void Update()
        {
            if (!Graph.Shared.TryGetLocationFromGamePoint(WorldTransformer.WorldToGame(transform.position), 10, out var here))
            {
                return;
            }
            foreach (var car in TrainController.Shared.Cars)
            {
                if (!car.LocationA.IsValid || car.VelocityMphAbs > 0.1f)
                {
                    continue;
                }
                var middle = Graph.Shared.LocationByMoving(car.LocationF, -car.Definition.Length / 2);
                foreach (var target in car.GetComponentsInChildren<CarLoadTarget>())
                {
                    var slot = car.Definition.LoadSlots[target.slotIndex];
                    var at = Graph.Shared.LocationByMoving(middle, target.transform.localPosition.z);
                    float quantity = car.GetLoadInfo(target.slotIndex)?.Quantity ?? 0;
                    if (slot.RequiredLoadIdentifier == load.id && quantity < slot.MaximumCapacity
                        && Vector3.Distance(at.GetPosition(), here.GetPosition()) <= Reach)
                    {
                        car.SetLoadInfo(target.slotIndex, new CarLoadInfo(load.id, Math.Min(slot.MaximumCapacity, quantity + rate * Time.deltaTime)));
                    }
                }
            }
        }
    }
}
