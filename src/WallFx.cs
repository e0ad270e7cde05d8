/*
 * Draws an animated marker on a wall face in place of a ghost object's particle effects. Show
 * builds a persistent set of line renderers the first time a particle material can be copied from
 * the ghost, disables the game's particle renderers, and lays out three growing squares and a
 * short line along the wall normal. Tick runs every frame and, once Show has stopped being called,
 * deactivates the marker and re-enables whatever Show disabled.
 */
using UnityEngine;

namespace VoxelTerrain
{
    // The wall marker. The game's particle effects on the ghost are hidden,
    // and growing squares are drawn in their place with a copy of the
    // particles' material.
    //
    // Show() is called every frame while the wall is on show; Tick() hides
    // the marker again once a frame has passed without a call to Show().
    internal static class WallFx
    {
        /// <summary>
        /// Filled by Ensure; entries stay null until it succeeds, so Show touches them only after
        /// Ensure returns true.
        /// </summary>
        private static readonly LineRenderer[] _sq = new LineRenderer[Squares];
        private static LineRenderer _line;
        private static GameObject _root;
        private static Material _mat;
        private static Color _color = new Color(0.8235294f, 0.76862746f, 0.5686275f, 1f);
        private const int Squares = 3;
        private const float Period = 2f;

        /// <summary>
        /// Starts far in the past so Tick treats the marker as not shown from the very first frame.
        /// </summary>
        private static int _shownFrame = -10;
        private static ParticleSystemRenderer[] _hidden;

        public static void Show(GameObject ghost, GameObject marker, Vector3 center, Vector3 normal, float half)
        {
            // With no copyable particle material nothing is built or hidden, so the game's own
            // effects stay visible.
            if (!Ensure(ghost))
            {
                return;
            }

            _shownFrame = Time.frameCount;
            // Runs on every call, so particle renderers that appear under the ghost after the
            // first frame are hidden too.
            HideGame(ghost, marker);

            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            // Gives an in-plane axis; for a floor or ceiling (normal straight up or down) the
            // projection is zero, falls under 0.0001, and forward is used instead.
            Vector3 across = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (across.sqrMagnitude < 0.0001f)
            {
                across = Vector3.ProjectOnPlane(Vector3.forward, normal);
            }
            across.Normalize();
            // Cross of the normal with a unit vector perpendicular to it, so across and upright
            // form a unit frame in the wall plane.
            Vector3 upright = Vector3.Cross(normal, across);

            // Set clear of the surface so none of it is drawn into it.
            Vector3 origin = center + normal * 0.06f;

            for (int i = 0; i < Squares; i++)
            {
                // From the face out, at a speed that tucks in a little as it
                // goes; faint at each end.
                float p = Mathf.Repeat(Time.time / Period + i / (float)Squares, 1f);
                // Each square is a third of a cycle ahead of the previous one, and a cycle lasts 2
                // seconds. At p = 0.5, eased is about 0.646 and g is about 0.69 × half, and fade
                // is 1 × 0.5^1.4, about 0.38.
                float eased = 1f - Mathf.Pow(1f - p, 1.5f);
                float g = Mathf.Lerp(0.12f, 1f, eased) * half;
                float fade = Mathf.Clamp01(p / 0.12f) * Mathf.Pow(1f - p, 1.4f);

                LineRenderer s = _sq[i];
                // Corners sit at ±g on both axes, so the side is 2g and a fully grown square spans
                // 2 × half.
                s.SetPosition(0, origin + (-upright + across) * g);
                s.SetPosition(1, origin + (upright + across) * g);
                s.SetPosition(2, origin + (upright - across) * g);
                s.SetPosition(3, origin + (-upright - across) * g);
                Color c = new Color(_color.r, _color.g, _color.b, _color.a * fade);
                s.startColor = c;
                s.endColor = c;
            }

            // Points 0.7 units out from the face and fades to clear at its tip, because Ensure set
            // the end colour's alpha to 0.
            _line.SetPosition(0, origin);
            _line.SetPosition(1, origin + normal * 0.7f);
        }

        public static void Tick() {
            // A gap of one frame is allowed so the marker stays up whether Tick runs before or
            // after Show within a frame.
            if (Time.frameCount - _shownFrame <= 1) {
                return;
            }
            if (_root != null && _root.activeSelf) {
                _root.SetActive(false);
            }
            RestoreGame();
        }

        private static void HideGame(GameObject ghost, GameObject marker)
        {
            // Restoring first means last frame's renderers are enabled again and get caught by the
            // enabled check below; without it they would be skipped and never restored.
            RestoreGame();
            var hidden = new System.Collections.Generic.List<ParticleSystemRenderer>();

            // Every enabled particle renderer under the ghost, plus those
            // under the marker.
            foreach (ParticleSystemRenderer r in ghost.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Only renderers that are enabled are recorded, so any that the game itself had
                // switched off stay off after a restore.
                if (r.enabled)
                {
                    hidden.Add(r);
                }
            }

            if (marker != null)
            {
                foreach (ParticleSystemRenderer r in marker.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r.enabled)
                    {
                        hidden.Add(r);
                    }
                }
            }

            foreach (ParticleSystemRenderer r in hidden)
            {
                r.enabled = false;
            }

            _hidden = hidden.ToArray();
        }

        private static void RestoreGame()
        {
            if (_hidden == null)
            {
                return;
            }
            foreach (ParticleSystemRenderer r in _hidden)
            {
                // A renderer destroyed since it was hidden compares equal to null in Unity and is
                // skipped.
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            _hidden = null;
        }

        private static bool Ensure(GameObject ghost)
        {
            if (_root != null)
            {
                return true;
            }

            ParticleSystem ps = ghost.GetComponentInChildren<ParticleSystem>(true);
            ParticleSystemRenderer psr = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
            if (psr == null || psr.sharedMaterial == null)
            {
                return false;
            }

            // A copy, so swapping its texture leaves the game's shared material unchanged.
            _mat = new Material(psr.sharedMaterial);
            _mat.name = "VoxelTerrain wall marker";
            // Plain white makes it the colours that are set on the lines.
            _mat.mainTexture = Texture2D.whiteTexture;
            _color = new Color(0.8235294f, 0.76862746f, 0.5686275f, 1f);

            _root = new GameObject("VoxelTerrain wall marker");
            // Kept across scene loads, so _root stays set and the marker is built only once.
            Object.DontDestroyOnLoad(_root);

            for (int i = 0; i < Squares; i++)
            {
                _sq[i] = MakeLine(4, true, 0.045f);
            }
            _line = MakeLine(2, false, 0.035f);
            _line.startColor = _color;
            _line.endColor = new Color(_color.r, _color.g, _color.b, 0f);

            Plugin.Log.LogInfo("Wall marker: material " + _mat.shader.name + ", colour " + _color);
            return true;
        }

        private static LineRenderer MakeLine(int points, bool loop, float width)
        {

            GameObject line = new GameObject("line");
            line.transform.SetParent(_root.transform, false);

            LineRenderer lr = line.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.numCornerVertices = 2;
            // View-facing strips.
            lr.alignment = LineAlignment.View;
            lr.sharedMaterial = _mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }
    }
}
