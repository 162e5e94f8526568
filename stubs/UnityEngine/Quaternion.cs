// Stand-in for UnityEngine.Quaternion: a rotation; LookRotation turns to face a direction (up stays up), Angle measures between two.
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Yaw about the vertical, then pitch, as the engine's with the world's up: no roll.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = MathF.Atan2(forward.x, forward.z);
            float pitch = -MathF.Asin(Math.Clamp(forward.y / forward.magnitude, -1f, 1f));
            float sy = MathF.Sin(yaw / 2), cy = MathF.Cos(yaw / 2), sp = MathF.Sin(pitch / 2), cp = MathF.Cos(pitch / 2);
            return new Quaternion(cy * sp, sy * cp, -sy * sp, cy * cp);
        }

        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
            return dot >= 1f ? 0f : 2f * MathF.Acos(dot) * 180f / MathF.PI;
        }
    }
}
