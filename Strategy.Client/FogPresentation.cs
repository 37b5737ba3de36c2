/*
 * Turns per-player visibility and exploration bitmasks from MapState into a soft greyscale fog
 * texture with one texel per cell. Update computes a light value per cell: full while visible,
 * held and then faded to 0.38 after the cell leaves view, and nearly black if never explored. It
 * then blurs these values and uploads them. Perspective, previousTime and each cell's last-seen
 * time let Update skip, throttle or reseed depending on how the clock and player change between
 * calls.
 */
using Strategy.Core;
using System;
using UnityEngine;

namespace Strategy.Client
{
    // Hysteresis prevents flicker; explored diffusion hides the unit-based fog boundary.
    public sealed class FogPresentation : IDisposable
    {
        /// <summary>
        /// A cell stays fully lit for 0.6 s after leaving view, then fades to explored brightness
        /// over the next 1 s.
        /// </summary>
        public const float HoldSeconds = 0.6f, FadeSeconds = 1;
        public readonly Texture2D Texture;
        private readonly MapState map;
        /// <summary>
        /// seen holds each cell's last visible time, light the unblurred brightness, and horizontal
        /// the first blur pass.
        /// </summary>
        private readonly float[] seen, light, horizontal;
        private readonly Color32[] pixels;
        /// <summary>
        /// These sentinels guarantee that the first Update reseeds.
        /// </summary>
        private int perspective = int.MinValue;
        private float previousTime = float.NegativeInfinity;

        public FogPresentation(MapState map)
        {
            this.map = map;
            int count = map.Width * map.Height;
            seen = new float[count]; light = new float[count]; horizontal = new float[count]; pixels = new Color32[count];
            // One texel per cell, linear colour space and no mipmaps. Bilinear filtering softens
            // it further between cells, and clamping stops the edges wrapping.
            Texture = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, false, true);
            Texture.filterMode = FilterMode.Bilinear;
            Texture.wrapMode = TextureWrapMode.Clamp;
        }

        /// <summary>
        /// Returns the unblurred value from the last Update.
        /// </summary>
        public float Light(int cell) { return light[cell]; }
        public bool Update(int player, float seconds, bool force = false)
        {
            // Cinematics may reuse absolute authored clocks at arbitrary future times; perspective and time jumps
            // must reseed instead of interpreting the absolute value as elapsed presentation time.
            bool reseed = player != perspective || seconds < previousTime || seconds - previousTime > 2;
            // Without a reseed, a spectator (negative player) needs no refresh, because its
            // texture is already uniformly lit.
            if (!reseed && player < 0) return false;
            // Otherwise updates are throttled to at most one per 0.05 s unless forced. A skipped
            // call returns false and leaves previousTime alone.
            if (!reseed && !force && seconds - previousTime < 0.05f) return false;
            if (reseed)
            {
                // −∞ makes every explored but unseen cell start fully faded instead of replaying a
                // fade.
                for (int i = 0; i < seen.Length; i++) seen[i] = float.NegativeInfinity;
                perspective = player;
            }
            previousTime = seconds;
            for (int i = 0; i < light.Length; i++)
            {
                // Spectator views are deliberately omniscient.
                if (player < 0 || (map.Visible[i] & (1 << player)) != 0) { seen[i] = seconds; light[i] = 1; }
                else if ((map.Explored[i] & (1 << player)) == 0) light[i] = 0.025f;
                else
                {
                    // 1.1 s after last sight, t = (1.1 − 0.6)/1 = 0.5 and SmoothStep gives 0.5, so
                    // light is 0.69.
                    float t = Mathf.Clamp01((seconds - seen[i] - HoldSeconds) / FadeSeconds);
                    light[i] = Mathf.Lerp(1, 0.38f, Mathf.SmoothStep(0, 1, t));
                }
            }
            // Separable 3x3 Gaussian keeps the world unit a hard rules cell while optical fog is soft.
            for (int y = 0; y < map.Height; y++) for (int x = 0; x < map.Width; x++)
                horizontal[map.Index(x, y)] = (light[map.Index(Mathf.Max(0, x - 1), y)] * 1 + light[map.Index(x, y)] * 2 + light[map.Index(Mathf.Min(map.Width - 1, x + 1), y)]) * 0.25f;
            // The vertical [1,2,1]/4 pass runs over the horizontal result with edge rows repeated.
            // The result is converted to a byte by truncation.
            for (int y = 0; y < map.Height; y++) for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                byte value = (byte)(Mathf.Clamp01((horizontal[map.Index(x, Mathf.Max(0, y - 1))] * 1 + horizontal[i] * 2 + horizontal[map.Index(x, Mathf.Min(map.Height - 1, y + 1))]) * 0.25f) * 255);
                pixels[i] = new Color32(value, value, value, 255);
            }
            // Returns true only when the texture was rewritten.
            Texture.SetPixels32(pixels); Texture.Apply(false); return true;
        }

        public void Dispose() { UnityLifetime.Release(Texture); }
    }
}
