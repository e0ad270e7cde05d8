/*
 * Stores terrain edits as small values and turns each one into a single line of text and back.
 * Each edit has a one-letter kind, a centre, a radius and three spare floats whose meaning depends
 * on the kind. ToLine writes the floats in invariant round-trip form so TryParse restores the same
 * values.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VoxelTerrain
{
    internal struct VoxelEdit
    {
        public char Kind;
        public Vector3 P;
        public float R;
        /// <summary>
        /// Level stores a 1/0 square flag in A, Smooth and SmoothTo store power in A, Plane stores
        /// its normal in A to C, and Raise stores delta, power and a 1/0 square flag.
        /// </summary>
        public float A, B, C;

        public static VoxelEdit Sphere(Vector3 p, float r) => new VoxelEdit { Kind = 'S', P = p, R = r };
        public static VoxelEdit Level(Vector3 p, float r, bool square) => new VoxelEdit { Kind = 'L', P = p, R = r, A = square ? 1 : 0 };
        public static VoxelEdit Smooth(Vector3 p, float r, float power) => new VoxelEdit { Kind = 'M', P = p, R = r, A = power };
        public static VoxelEdit SmoothTo(Vector3 p, float r, float power) => new VoxelEdit { Kind = 'N', P = p, R = r, A = power };
        public static VoxelEdit Plane(Vector3 p, float r, Vector3 n) => new VoxelEdit { Kind = 'P', P = p, R = r, A = n.x, B = n.y, C = n.z };
        public Vector3 Normal => new Vector3(A, B, C);
        public static VoxelEdit Raise(Vector3 p, float r, float delta, float power, bool square) => new VoxelEdit { Kind = 'R', P = p, R = r, A = delta, B = power, C = square ? 1 : 0 };

        /// <summary>
        /// The "R" format with the invariant culture keeps a '.' decimal separator in any locale,
        /// so F can parse the text back.
        /// </summary>
        private static string S(float f) => f.ToString("R", CultureInfo.InvariantCulture);
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public string ToLine()
        {
            if (Kind == 'L') return $"L {S(P.x)} {S(P.y)} {S(P.z)} {S(R)} {S(A)}";
            if (Kind == 'M') return $"M {S(P.x)} {S(P.y)} {S(P.z)} {S(R)} {S(A)}";
            if (Kind == 'N') return $"N {S(P.x)} {S(P.y)} {S(P.z)} {S(R)} {S(A)}";
            if (Kind == 'R') return $"R {S(P.x)} {S(P.y)} {S(P.z)} {S(R)} {S(A)} {S(B)} {S(C)}";
            if (Kind == 'P') return $"P {S(P.x)} {S(P.y)} {S(P.z)} {S(R)} {S(A)} {S(B)} {S(C)}";
            // Any other Kind, including 'S' and the '\0' of a default struct, is written as an
            // unprefixed four-number sphere line.
            return $"{S(P.x)} {S(P.y)} {S(P.z)} {S(R)}";
        }

        public static bool TryParse(string line, out VoxelEdit e)
        {
            e = default;
            if (string.IsNullOrEmpty(line) || line[0] == '#') return false;
            var t = line.Split(' ');
            try
            {
                // Flags are read back as true when greater than zero; if the token count does not
                // match the prefix, the line falls through to later checks.
                if (t[0] == "L" && t.Length == 6) { e = Level(new Vector3(F(t[1]), F(t[2]), F(t[3])), F(t[4]), F(t[5]) > 0f); return true; }
                if (t[0] == "M" && t.Length == 6) { e = Smooth(new Vector3(F(t[1]), F(t[2]), F(t[3])), F(t[4]), F(t[5])); return true; }
                if (t[0] == "N" && t.Length == 6) { e = SmoothTo(new Vector3(F(t[1]), F(t[2]), F(t[3])), F(t[4]), F(t[5])); return true; }
                if (t[0] == "R" && t.Length == 8) { e = Raise(new Vector3(F(t[1]), F(t[2]), F(t[3])), F(t[4]), F(t[5]), F(t[6]), F(t[7]) > 0f); return true; }
                if (t[0] == "P" && t.Length == 8) { e = Plane(new Vector3(F(t[1]), F(t[2]), F(t[3])), F(t[4]), new Vector3(F(t[5]), F(t[6]), F(t[7]))); return true; }
                // A prefixed line with four tokens also reaches this check, but F throws on the
                // letter, so it returns false.
                if (t.Length == 4) { e = Sphere(new Vector3(F(t[0]), F(t[1]), F(t[2])), F(t[3])); return true; }
            }
            catch { }
            // If a number fails to parse, the exception is caught above and e stays default.
            return false;
        }
    }
}
