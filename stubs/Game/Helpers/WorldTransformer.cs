// Stand-in for the game's world/game coordinate transform. The map's origin is not moved here, so the two coincide.
using UnityEngine;

namespace Helpers
{
    public static class WorldTransformer
    {
        public static Vector3 WorldToGame(Vector3 point) => point;

        public static Vector3 GameToWorld(Vector3 point) => point;
    }
}
