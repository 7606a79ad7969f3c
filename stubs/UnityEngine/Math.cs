// Stand-in for Unity's math and Transform (UnityEngine): vectors, quaternions in Unity's Z-X-Y Euler order,
// colours, rectangles, rays and the Transform hierarchy with local and world position, rotation and scale.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? new(x / magnitude, y / magnitude) : default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            var half = degrees * Mathf.Deg2Rad / 2; var s = MathF.Sin(half);
            return new(ax * s, ay * s, az * s, MathF.Cos(half));
        }
        // Unity rotates about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion Euler(Vector3 angles) => Euler(angles.x, angles.y, angles.z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public Vector3 eulerAngles
        {
            get
            {
                var pitch = MathF.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1));
                var yaw = MathF.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
                var roll = MathF.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
                return new(Wrap(pitch), Wrap(yaw), Wrap(roll));
            }
        }
        // Angles come back in 0..360, as Unity reports them: -30 degrees reads 330.
        private static float Wrap(float radians) => (radians * Mathf.Rad2Deg % 360 + 360) % 360;
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => default;
        public static Color white => new(1, 1, 1);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
        public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
        public static float Sin(float radians) => MathF.Sin(radians);
        public static float Cos(float radians) => MathF.Cos(radians);
    }

    public enum Space { World, Self }

    public sealed class Transform : Component
    {
        internal Transform parentNode;
        internal readonly List<Transform> children = [];
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentNode;

        /// <summary>
        /// Only position and rotation are kept when worldPositionStays is true. Unity also adjusts
        /// localScale to keep the world scale, so under a scaled parent an object's size changes
        /// here.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            var (position, rotation) = (this.position, this.rotation);
            parentNode?.children.Remove(this);
            parentNode = value;
            value?.children.Add(this);
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }

        public Vector3 position
        {
            get => parentNode is null ? localPosition : parentNode.TransformPoint(localPosition);
            set => localPosition = parentNode is null ? value : parentNode.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentNode is null ? localRotation : parentNode.rotation * localRotation;
            set => localRotation = parentNode is null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentNode is null ? local : parentNode.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parentNode is null ? point : parentNode.InverseTransformPoint(point)) - localPosition);
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        internal Vector3 InverseTransformVector(Vector3 vector)
        {
            var local = Quaternion.Inverse(localRotation) * (parentNode is null ? vector : parentNode.InverseTransformVector(vector));
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Rotate(float x, float y, float z, Space space = Space.Self) =>
            rotation = space == Space.World ? Quaternion.Euler(x, y, z) * rotation : rotation * Quaternion.Euler(x, y, z);

        public bool IsChildOf(Transform other)
        {
            for (var node = this; node is not null; node = node.parentNode) if (node == other) return true;
            return false;
        }
    }
}
