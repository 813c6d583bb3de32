// Stand-in for UnityEngine: objects with a name, the search for every live object of a type,
// vectors and Mathf, with the members the plug-in calls.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SCG = System.Collections.Generic;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly SCG.List<Object> live = new();

        public Object() => live.Add(this);

        public string name { get; set; }

        public override string ToString() => $"{name} ({GetType().Name})";

        internal static SCG.IEnumerable<Object> Live => live;

        /// <summary>The game's data is unloaded when another city file is loaded.</summary>
        internal static void UnloadAll() => live.Clear();
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new(Object.Live.OfType<T>().ToArray());
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;

        public override string ToString() => $"({x}, {y})";
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => System.Math.Max(a, b);
    }
}
