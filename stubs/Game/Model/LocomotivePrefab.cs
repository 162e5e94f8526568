// Stand-in for what a locomotive's prefab brings: the air system, and the prime mover with its engine-sound player
// (on a child object) or the steam engine.
using Audio;
using Model.Physics;
using UnityEngine;

namespace Model
{
    public static class LocomotivePrefab
    {
        public static void AddParts(Car car)
        {
            if (car is not BaseLocomotive)
            {
                return;
            }
            car.gameObject.AddComponent<LocomotiveAirSystem>();
            if (car is DieselLocomotive)
            {
                car.gameObject.AddComponent<PrimeMover>();
                var sound = new GameObject("Engine Sound");
                sound.transform.SetParent(car.transform);
                sound.AddComponent<PrimeMoverAudioPlayer>();
            }
            else if (car is SteamLocomotive)
            {
                car.gameObject.AddComponent<SteamEngine>();
            }
        }
    }
}
