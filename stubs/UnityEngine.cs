// Stand-in for the Unity engine that PEAK runs on: only the few members that FogPetrify, the example and the
// tests use. There is no renderer; a Renderer keeps the shader values handed to it so the host can read them.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }

    public static class Random
    {
        /// <summary>An int from <paramref name="minInclusive"/> up to but not including <paramref name="maxExclusive"/>.</summary>
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame; the host sets it each frame.</summary>
        public static float deltaTime { get; set; }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object? value) ? (float)value : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out object? value) ? (Vector4)value : default;
    }

    public class Renderer
    {
        private Dictionary<string, object> block = new();

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.values = new(block);
    }
}
