// Stands in for Unity's maths types and its physics raycast, which tests boxes as axis-aligned.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 zero => default;
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
    public float magnitude => MathF.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x, y, z, w;

    public static Quaternion identity => new Quaternion { w = 1f };
}

public struct Color
{
    public float r, g, b;

    public Color(float r, float g, float b) => (this.r, this.g, this.b) = (r, g, b);
}

public static class Mathf
{
    public const float PI = MathF.PI;

    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Exp(float power) => MathF.Exp(power);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
}

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide,
}

public struct RaycastHit
{
    public Vector3 point;
    public Collider collider;
}

public class Collider : Component
{
}

public sealed class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size;
}

public sealed class Rigidbody : Component
{
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);

    // The nearest live box that the ray enters within maxDistance; a ray that starts inside a box passes it.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        // This stub ignores layerMask and queryTriggerInteraction, so every live box can be hit,
        // unlike Unity. Here enter counts lengths of direction, so maxDistance and the hit point
        // match Unity's only for a unit direction.
        hitInfo = default;
        var nearest = maxDistance;
        foreach (var box in Object.FindObjectsOfType<BoxCollider>())
        {
            var center = box.transform.position + box.center;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                var (start, step, low, high) = (origin[axis], direction[axis], center[axis] - box.size[axis] / 2f, center[axis] + box.size[axis] / 2f);
                if (step == 0f)
                {
                    exit = start < low || start > high ? float.NegativeInfinity : exit;
                    continue;
                }
                var (toLow, toHigh) = ((low - start) / step, (high - start) / step);
                enter = Math.Max(enter, Math.Min(toLow, toHigh));
                exit = Math.Min(exit, Math.Max(toLow, toHigh));
            }
            if (enter >= 0f && enter <= exit && enter <= nearest)
            {
                nearest = enter;
                hitInfo = new RaycastHit { point = origin + direction * enter, collider = box };
            }
        }
        return hitInfo.collider != null;
    }
}
