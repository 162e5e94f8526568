// Stand-in for the engine's animation: curves kept as their keys; clips are named placeholders and an Animation
// component keeps its clips.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A curve from its keys (times and values); nothing here evaluates it.</summary>
    public class AnimationCurve
    {
        private readonly (float Time, float Value)[] _keys;

        public AnimationCurve()
        {
            _keys = System.Array.Empty<(float, float)>();
        }

        private AnimationCurve(params (float Time, float Value)[] keys)
        {
            _keys = keys;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new((timeStart, valueStart), (timeEnd, valueEnd));
    }

    public class AnimationClip : Object
    {
        public AnimationClip()
        {
        }

        public AnimationClip(string name)
        {
            this.name = name;
        }
    }

    public class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> _clips = new();

        public AnimationClip? clip { get; set; }

        public void AddClip(AnimationClip clip, string newName) => _clips[newName] = clip;

        public AnimationClip? GetClip(string name) => _clips.GetValueOrDefault(name);

        public bool Play(string animation)
        {
            if (!_clips.ContainsKey(animation))
            {
                return false;
            }
            isPlaying = true;
            return true;
        }

        /// <summary>Set once a clip is played; a placeholder clip has no end.</summary>
        public bool isPlaying { get; private set; }
    }
}
