// Stand-in for the Unity engine: vectors, quaternions, Mathf, colours, bounds, rays, rects.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }

        public override string ToString() { return ToString("F2"); }
        public string ToString(string format) { return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ")"; }
    }

    public struct Vector3 : IEquatable<Vector3>, IFormattable
    {
        // Exactly three floats: vertex structs are uploaded as raw memory.
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n)
        {
            float nn = Dot(n, n);
            return nn < 1e-15f ? v : v - n * (Dot(v, n) / nn);
        }
        public static Vector3 ClampMagnitude(Vector3 v, float m)
        {
            float sq = v.sqrMagnitude;
            return sq > m * m ? v * (m / MathF.Sqrt(sq)) : v;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        // The engine's equality is approximate (closer than 1e-5).
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

        public bool Equals(Vector3 o) { return x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z); }
        public override bool Equals(object obj) { return obj is Vector3 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return ToString("F2"); }
        public string ToString(string format) { return "(" + F(x, format) + ", " + F(y, format) + ", " + F(z, format) + ")"; }
        /// <summary>
        /// The provider argument is ignored, so numbers always format with the invariant culture,
        /// and a null format falls back to F2. Unity instead formats with the provider it is given.
        /// </summary>
        public string ToString(string format, IFormatProvider provider) { return ToString(format ?? "F2"); }

        internal static string F(float v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public override string ToString() { return ToString("F2"); }
        public string ToString(string format)
        {
            return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ", " + Vector3.F(z, format) + ", " + Vector3.F(w, format) + ")";
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return d > 0.999999f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized * MathF.Sin(angle * Mathf.Deg2Rad * 0.5f);
            return new Quaternion(n.x, n.y, n.z, MathF.Cos(angle * Mathf.Deg2Rad * 0.5f));
        }

        // Degrees, applied about z, then x, then y, the engine's order.
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-20f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) { return MathF.Abs(f); }
        public static int Abs(int v) { return Math.Abs(v); }
        public static bool Approximately(float a, float b)
        {
            return MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
        }
        public static int FloorToInt(float f) { return (int)MathF.Floor(f); }
        public static int CeilToInt(float f) { return (int)MathF.Ceiling(f); }
        // Halves round to even, as in the engine.
        public static int RoundToInt(float f) { return (int)MathF.Round(f); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Min(params float[] values)
        {
            float m = values.Length > 0 ? values[0] : 0f;
            foreach (float v in values) m = v < m ? v : m;
            return m;
        }
        public static float Pow(float f, float p) { return MathF.Pow(f, p); }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
        public static float Sin(float f) { return MathF.Sin(f); }
        public static float Cos(float f) { return MathF.Cos(f); }
        public static float Repeat(float t, float length) { return Clamp(t - MathF.Floor(t / length) * length, 0f, length); }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

        public override string ToString()
        {
            return "RGBA(" + Vector3.F(r, "F3") + ", " + Vector3.F(g, "F3") + ", " + Vector3.F(b, "F3") + ", " + Vector3.F(a, "F3") + ")";
        }
    }

    public struct Color32
    {
        // Exactly four bytes: vertex structs are uploaded as raw memory.
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        private static byte B(float f) { return (byte)MathF.Round(Mathf.Clamp01(f) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(B(c.r), B(c.g), B(c.b), B(c.a)); }

        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }
        public void Encapsulate(Bounds b) { SetMinMax(Vector3.Min(min, b.min), Vector3.Max(max, b.max)); }

        // Grows the whole size by amount, half on each side.
        public void Expand(float amount) { extents += new Vector3(amount, amount, amount) * 0.5f; }

        public bool Contains(Vector3 p) { return ClosestPoint(p) == p; }
        public Vector3 ClosestPoint(Vector3 p) { return Vector3.Max(min, Vector3.Min(max, p)); }
        public float SqrDistance(Vector3 point) { return (ClosestPoint(point) - point).sqrMagnitude; }

        public override string ToString() { return "Center: " + center + ", Extents: " + extents; }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; }
        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance) { return origin + direction * distance; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    internal static class Geometry
    {
        // Slab test; the distance is where the ray enters (0 when it starts inside).
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float maxT, out float t)
        {
            float tmax = maxT;
            t = 0f;
            for (int k = 0; k < 3; k++)
            {
                float ok = k == 0 ? o.x : k == 1 ? o.y : o.z, dk = k == 0 ? d.x : k == 1 ? d.y : d.z;
                float l = k == 0 ? lo.x : k == 1 ? lo.y : lo.z, h = k == 0 ? hi.x : k == 1 ? hi.y : hi.z;
                if (MathF.Abs(dk) < 1e-12f)
                {
                    if (ok < l || ok > h) return false;
                    continue;
                }
                float t0 = (l - ok) / dk, t1 = (h - ok) / dk;
                t = MathF.Max(t, MathF.Min(t0, t1));
                tmax = MathF.Min(tmax, MathF.Max(t0, t1));
            }
            return t <= tmax;
        }

        // Moeller-Trumbore. A front face's Cross(b - a, c - a) faces the ray's start.
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool backfaces, float maxT, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (backfaces ? MathF.Abs(det) < 1e-12f : det < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f && t <= maxT;
        }

        // The point of triangle abc nearest p, by regions: corners, edges, face.
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    // An affine transform: 3x3 columns C0..C2 and translation T.
    internal struct Affine
    {
        public Vector3 C0, C1, C2, T;

        public static Affine TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            return new Affine { C0 = r * Vector3.right * s.x, C1 = r * Vector3.up * s.y, C2 = r * Vector3.forward * s.z, T = t };
        }

        public Vector3 Point(Vector3 p) { return C0 * p.x + C1 * p.y + C2 * p.z + T; }
        public Vector3 Vector(Vector3 v) { return C0 * v.x + C1 * v.y + C2 * v.z; }

        public static Affine operator *(Affine a, Affine b)
        {
            return new Affine { C0 = a.Vector(b.C0), C1 = a.Vector(b.C1), C2 = a.Vector(b.C2), T = a.Point(b.T) };
        }

        public Affine Inverse()
        {
            // Rows of the inverse: cross products of the columns over the determinant.
            Vector3 r0 = Vector3.Cross(C1, C2), r1 = Vector3.Cross(C2, C0), r2 = Vector3.Cross(C0, C1);
            float det = Vector3.Dot(C0, r0);
            if (MathF.Abs(det) < 1e-30f) return TRS(Vector3.zero, Quaternion.identity, Vector3.one);
            r0 /= det; r1 /= det; r2 /= det;
            var m = new Affine { C0 = new Vector3(r0.x, r1.x, r2.x), C1 = new Vector3(r0.y, r1.y, r2.y), C2 = new Vector3(r0.z, r1.z, r2.z) };
            m.T = -m.Vector(T);
            return m;
        }

        // Normals go through the inverse transpose.
        public Vector3 Normal(Affine inverse, Vector3 n)
        {
            return new Vector3(Vector3.Dot(inverse.C0, n), Vector3.Dot(inverse.C1, n), Vector3.Dot(inverse.C2, n)).normalized;
        }

        // The world box around a local box.
        public Bounds Box(Bounds local)
        {
            Vector3 e = local.extents;
            Vector3 w = new Vector3(
                MathF.Abs(C0.x) * e.x + MathF.Abs(C1.x) * e.y + MathF.Abs(C2.x) * e.z,
                MathF.Abs(C0.y) * e.x + MathF.Abs(C1.y) * e.y + MathF.Abs(C2.y) * e.z,
                MathF.Abs(C0.z) * e.x + MathF.Abs(C1.z) * e.y + MathF.Abs(C2.z) * e.z);
            return new Bounds(Point(local.center), w * 2f);
        }
    }
}
