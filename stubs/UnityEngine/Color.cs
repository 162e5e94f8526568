// Stand-in for UnityEngine.Color and Color32: colour channels as given (float 0..1 and byte 0..255).
namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new(1f, 0f, 0f);

        public static Color green => new(0f, 1f, 0f);

        public static Color blue => new(0f, 0f, 1f);

        public static Color yellow => new(1f, 0.92156863f, 0.015686275f);

        public static Color white => new(1f, 1f, 1f);

        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
}
