using System;
using UnityEngine;

namespace RVA
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Eclipse coverage
    //
    //  How much of the sun's disc a body's parent covers, as seen from that body.
    //
    //  1 = the sun covered, 0 = the sun unobstructed.
    // ══════════════════════════════════════════════════════════════════════════
    public static class AuroraEclipse
    {
        // Fraction of `sun`'s disc covered by `body`'s reference body, as seen from `body`.
        public static float Coverage(CelestialBody body, CelestialBody sun)
        {
            // A body cannot hide the sun from itself, and nothing can be hidden when either is
            // missing. The casts make these pure reference comparisons.
            if (body == null || sun == null || (object)body == (object)sun) return 0f;
            CelestialBody occulter = body.referenceBody;
            if (occulter == null || (object)occulter == (object)sun || (object)occulter == (object)body) return 0f;

            Vector3d toSun  = sun.position - body.position;
            Vector3d toOcc  = occulter.position - body.position;
            double   dSun   = toSun.magnitude;
            double   dOcc   = toOcc.magnitude;
            // The parent hides the sun only when it is nearer than the sun. A zero distance would
            // divide by zero below.
            if (dSun <= 0 || dOcc <= 0 || dOcc >= dSun) return 0f;

            // These are angular radii in radians. The Min keeps Asin defined when the viewpoint is
            // inside a radius.
            double rSun = Math.Asin(Math.Min(sun.Radius / dSun, 1.0));
            double rOcc = Math.Asin(Math.Min(occulter.Radius / dOcc, 1.0));
            double cos  = Vector3d.Dot(toSun, toOcc) / (dSun * dOcc);
            // Rounding can push cos slightly past ±1, which would make Acos return NaN.
            double d    = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));

            if (d >= rSun + rOcc) return 0f;                        // no contact
            if (rSun <= 0)        return 1f;                        // sun has no apparent size

            // Partial overlap: fraction of the sun's disc inside the occulter's disc.
            double cover = (rSun + rOcc - d) / (2.0 * rSun);
            // The fraction is linear in the separation. rSun 0.01, rOcc 0.02 and d 0.025 give
            // (0.03 - 0.025) / 0.02 = 0.25. The clamp caps a deeper overlap at 1.
            return (float)Math.Max(0.0, Math.Min(1.0, cover));
        }
    }
}
