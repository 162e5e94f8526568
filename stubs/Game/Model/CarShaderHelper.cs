// Stand-in for the game's car shader holder: the live car shader and its wear noise textures (blank placeholders).
using UnityEngine;

namespace Model
{
    public class CarShaderHelper : MonoBehaviour
    {
        public static CarShaderHelper? Instance { get; private set; }

        public Shader shader = new("Car Shader");

        public Texture noiseDirtTexture = new() { name = "Wear Noise" };

        public Texture noiseNormalTexture = new() { name = "Wear Normal Noise" };

        private void Awake()
        {
            Instance = this;
        }
    }
}
