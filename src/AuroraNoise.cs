using UnityEngine;

// Host-side noise used to bake the _MeanderTex LUT: 3D value noise and FBM, the meander shift,
// the border flare, the width noise and the folded ribbon field.
public static class AuroraNoise
{
    // Continuous 3D value noise meander, unwrapped on (cos lon, sin lon), sampled along a fixed
    // latitude. Output centred on 0, amplitude scaled by noiseScale.
    public static float BandShift(float longitudeRad, float t, float seedOffset, float noiseScale)
    {
        // Longitude lies on a circle of radius 1.4, so -pi and pi give the same point and the
        // meander wraps without a seam. Time slides the circle through the noise.
        Vector3 p = new Vector3(Mathf.Cos(longitudeRad), 0f, Mathf.Sin(longitudeRad)) * 1.4f
                  + new Vector3(t * 0.025f + seedOffset, 0f, t * 0.018f + seedOffset);
        float n = Fbm(p * noiseScale);
        float dxp = Fbm((p + new Vector3(0.35f, 0f, 0f)) * noiseScale);
        float dxn = Fbm((p + new Vector3(-0.35f, 0f, 0f)) * noiseScale);
        float dzp = Fbm((p + new Vector3(0f, 0f, 0.35f)) * noiseScale);
        float dzn = Fbm((p + new Vector3(0f, 0f, -0.35f)) * noiseScale);
        // Average of four neighbours 0.35 away, blended 60/40 with the centre sample to soften the
        // meander.
        float smooth = (dxp + dxn + dzp + dzn) * 0.25f;
        // FBM is roughly 0..1, so subtracting 0.5 centres it. The result stays within about
        // +-0.225.
        return (n * 0.4f + smooth * 0.6f - 0.5f) * 0.45f;
    }

    // Flare intensity 0..1 by longitude. Threshold-lifted FBM gives isolated bright sites with
    // dark gaps between them.
    public static float Flare01(float longitudeRad, float t, float seedOffset, float noiseScale)
    {
        float f = Fbm((new Vector3(Mathf.Cos(longitudeRad), 0f, Mathf.Sin(longitudeRad)) * 1.8f
                     + new Vector3(t * 0.18f + seedOffset, 0f, t * 0.22f + seedOffset)) * noiseScale);
        // Values below 0.35 give 0 and values above 0.75 give 1, which leaves dark gaps between
        // flare sites.
        return SmoothStep(0.35f, 0.75f, f);
    }

    // Latitude fold offset at a point on the sphere. hemi 1 adds the southern noise offset,
    // foldStrength = 0 disables it.
    public static float Fold(float longitudeRad, float signedLatNorm, float t,
                             int hemi, float foldStrength, float foldScale, float seedOffset,
                             float independence)
    {
        // Below this strength the fold counts as off and no noise is evaluated.
        if (foldStrength <= 0.0005f) return 0f;
        // Normalised latitude +-1 maps to +-pi/2, placing the sample on a unit sphere scaled by
        // 10.
        float lat = signedLatNorm * Mathf.PI * 0.5f;
        float cl = Mathf.Cos(lat);
        Vector3 s = new Vector3(cl * Mathf.Cos(longitudeRad), Mathf.Sin(lat), cl * Mathf.Sin(longitudeRad)) * 10f;
        // With independence 0 the rotation and seed offset vanish, and all arcs share one fold
        // field.
        float rot = seedOffset * 0.0173f * independence;       // fold direction for this arc's wave
        float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);

        Vector3 p = new Vector3(s.x * cr - s.z * sr, s.y, s.x * sr + s.z * cr)
                  + new Vector3(seedOffset * 0.37f, 0f, seedOffset * 0.11f) * independence;
        Vector3 offs = new Vector3(t * 0.03f + 3.1f + hemi * 500f, 0f, t * 0.02f + 7.7f);
        float n = Fbm(p * (0.6f * foldScale) + offs);
        return (n - 0.5f) * foldStrength;
    }

    // Weighted ribbon latitude and presence weight: samples the folded field across a span around
    // latMean and weights each sample by how close the field is to zero relative to its local slope.
    public static void RibbonPresence(float longitudeRad, float latMean, float t, int hemi,
                                      float foldStrength, float foldScale, float seedOffset, float independence,
                                      int steps, out float latEff, out float weight)
    {
        latEff = latMean;
        weight = 1f;
        if (foldStrength <= 0.0005f) return;
        // At least six steps. For example, foldStrength 0.2 gives halfSpan 0.15, and 12 steps give
        // a step of 0.025.
        int count = steps < 6 ? 6 : steps;
        float halfSpan = 0.65f * foldStrength + 0.02f;
        float step = 2f * halfSpan / count;
        float sign = hemi == 1 ? -1f : 1f;
        float olderField = 0f;
        float prevField = 0f;
        float prevLat = 0f;
        float weightSum = 0f;
        float latSum = 0f;
        // k runs one sample past each end. Every weighted sample (k-1, from 0 to count) then has
        // neighbours on both sides for its central-difference slope.
        for (int k = -1; k <= count + 1; k++)
        {
            float lat = latMean - halfSpan + step * k;
            float field = lat - latMean + Fold(longitudeRad, sign * lat, t, hemi, foldStrength, foldScale, seedOffset, independence);
            if (k >= 1)
            {
                float slope = Mathf.Max(Mathf.Abs(field - olderField) / (2f * step), 0.001f);
                // Gaussian weight of the field value, scaled by the local slope. A sample sitting
                // on a zero crossing weighs 1, and the width follows the step size.
                float width = 0.75f * step * slope;
                float x = prevField / width;
                float w = Mathf.Exp(-x * x);
                weightSum += w;
                latSum += w * prevLat;
            }
            olderField = prevField;
            prevField = field;
            prevLat = lat;
        }
        // No zero crossing lies near any sample, so there is no ribbon here and the latitude stays
        // at latMean.
        if (weightSum < 0.0001f)
        {
            latEff = latMean;
            weight = 0f;
            return;
        }
        latEff = Mathf.Clamp(latSum / weightSum, -1f, 1f);
        // For one crossing with a steady slope, the weights sum to about 0.75 x sqrt(pi) = 1.3293.
        // This division therefore gives about 1 per crossing, and two crossings in the span give
        // about 2.
        weight = weightSum / 1.3293405f;
    }

    // Latitude of the field's zero crossing nearest latMean; falls back to the sample with the
    // smallest field value when there is no crossing.
    public static float RibbonLatitude(float longitudeRad, float latMean, float t, int hemi,
                                       float foldStrength, float foldScale, float seedOffset, float independence,
                                       int steps = 16)
    {
        if (foldStrength <= 0.0005f) return latMean;
        int count = steps < 4 ? 4 : steps;
        float halfSpan = 0.65f * foldStrength + 0.02f;
        float best = latMean;
        float bestDist = float.MaxValue;
        float minAbs = float.MaxValue;
        float minLat = latMean;
        float prevLat = 0f;
        float prevField = 0f;
        float sign = hemi == 1 ? -1f : 1f;
        for (int k = 0; k <= count; k++)
        {
            float lat = latMean - halfSpan + 2f * halfSpan * k / count;
            float field = lat - latMean + Fold(longitudeRad, sign * lat, t, hemi, foldStrength, foldScale, seedOffset, independence);
            float absField = Mathf.Abs(field);
            if (absField < minAbs)
            {
                minAbs = absField;
                minLat = lat;
            }
            if (k > 0 && (field <= 0f) != (prevField <= 0f))
            {
                // Linear interpolation of the zero between the two samples whose signs differ.
                float crossing = prevLat + (lat - prevLat) * (prevField / (prevField - field));
                float dist = Mathf.Abs(crossing - latMean);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = crossing;
                }
            }
            prevLat = lat;
            prevField = field;
        }
        // No sign change in the span: falls back to the sample closest to zero.
        if (bestDist == float.MaxValue) best = minLat;
        return Mathf.Clamp(best, -1f, 1f);
    }

    // Width noise 0..1 by longitude.
    public static float WidthNoise01(float longitudeRad, float t, float seedOffset, float noiseScale)
    {
        Vector3 p = new Vector3(Mathf.Cos(longitudeRad), 0f, Mathf.Sin(longitudeRad)) * 1.1f
                  + new Vector3(t * 0.02f + seedOffset * 1.3f + 77f, 0f, t * 0.015f + seedOffset);
        return Mathf.Clamp01(Fbm(p * noiseScale));
    }

    public static float SmoothStep(float edge0, float edge1, float x)
    {
        float s = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return s * s * (3f - 2f * s);
    }

    // Three octaves of value noise.
    public static float Fbm(Vector3 p)
    {
        float sum = 0f;
        float amp = 0.5f;
        for (int octave = 0; octave < 3; octave++)
        {
            sum += amp * Noise3(p);
            p *= 2f;
            amp *= 0.5f;
        }
        // Octave amplitudes sum to 0.875; 1.143 scales that back to about 1, so the output is
        // roughly 0..1.
        return sum * 1.143f;
    }

    // Trilinear value noise with smoothstep fade, 0..1.
    public static float Noise3(Vector3 p)
    {
        float fx = Mathf.Floor(p.x);
        float fy = Mathf.Floor(p.y);
        float fz = Mathf.Floor(p.z);
        // Floor comes before the cast so negative coordinates round down; a plain cast truncates
        // toward zero.
        int ix = (int)fx;
        int iy = (int)fy;
        int iz = (int)fz;
        Vector3 u = new Vector3(p.x - fx, p.y - fy, p.z - fz);
        u = new Vector3(u.x * u.x * (3f - 2f * u.x), u.y * u.y * (3f - 2f * u.y), u.z * u.z * (3f - 2f * u.z));
        float c000 = Hash(ix, iy, iz);
        float c100 = Hash(ix + 1, iy, iz);
        float c010 = Hash(ix, iy + 1, iz);
        float c110 = Hash(ix + 1, iy + 1, iz);
        float c001 = Hash(ix, iy, iz + 1);
        float c101 = Hash(ix + 1, iy, iz + 1);
        float c011 = Hash(ix, iy + 1, iz + 1);
        float c111 = Hash(ix + 1, iy + 1, iz + 1);
        float x00 = Mathf.Lerp(c000, c100, u.x);
        float x10 = Mathf.Lerp(c010, c110, u.x);
        float x01 = Mathf.Lerp(c001, c101, u.x);
        float x11 = Mathf.Lerp(c011, c111, u.x);
        float y0 = Mathf.Lerp(x00, x10, u.y);
        float y1 = Mathf.Lerp(x01, x11, u.y);
        return Mathf.Lerp(y0, y1, u.z);
    }

    // Integer lattice hash to 0..1.
    public static float Hash(int x, int y, int z)
    {
        // unchecked keeps the multiplications wrapping mod 2^32 even in a checked build.
        uint h = unchecked((uint)x * 2654435761u);
        h = unchecked((h ^ (uint)y) * 2246822519u);
        h = unchecked((h ^ (uint)z) * 3266489917u);
        h = unchecked((h ^ (h >> 15)) * 668265263u);
        h ^= h >> 13;
        // Keeps the top 24 bits and multiplies by 2^-24, so the result lies in 0..1 and never
        // reaches 1.
        return (h >> 8) * 5.9604645e-08f;
    }
}
