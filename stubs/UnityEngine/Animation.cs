// Stand-in for the engine's animation: curves evaluated linearly between their keys; clips are named placeholders and
// an Animation component keeps its clips and the one it last played.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }

        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>The value at the time, straight between the keys around it, held past the ends.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }
            var sorted = keys.OrderBy(k => k.time).ToArray();
            if (time <= sorted[0].time)
            {
                return sorted[0].value;
            }
            for (int i = 1; i < sorted.Length; i++)
            {
                if (time <= sorted[i].time)
                {
                    float t = (time - sorted[i - 1].time) / (sorted[i].time - sorted[i - 1].time);
                    return Mathf.Lerp(sorted[i - 1].value, sorted[i].value, t);
                }
            }
            return sorted[^1].value;
        }
    }

    public class AnimationClip : Object
    {
        public AnimationClip(string name = "")
        {
            this.name = name;
        }
    }

    public class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> _clips = new();

        public AnimationClip? clip { get; set; }

        /// <summary>The name of the clip last played.</summary>
        public string? Playing { get; private set; }

        public void AddClip(AnimationClip clip, string newName) => _clips[newName] = clip;

        public AnimationClip? GetClip(string name) => _clips.GetValueOrDefault(name);

        public bool Play(string animation)
        {
            if (!_clips.ContainsKey(animation))
            {
                return false;
            }
            Playing = animation;
            return true;
        }
    }
}
