// Stand-in for the Unity engine's math types (vectors, quaternion, matrix, colour, rect, bounds, ray, Mathf),
// written for this project's tests. Pure value code: no shared mutable state, safe to use from any thread.
using System;
using System.Globalization;

namespace UnityEngine
{
    internal static class MathFormat
    {
        internal static string F(float v, string f) => v.ToString(f, CultureInfo.InvariantCulture);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public override string ToString() => "(" + MathFormat.F(x, "F2") + ", " + MathFormat.F(y, "F2") + ")";
    }

    public struct Vector3
    {
        internal const float kEpsilon = 1e-5f; // Unity's normalisation threshold
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized
        {
            get { float m = magnitude; return m > kEpsilon ? this / m : zero; }
        }
        public void Normalize() { this = normalized; }

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        // Direction rotated by angle, magnitude interpolated linearly.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            double ma = a.magnitude, mb = b.magnitude;
            if (ma < kEpsilon || mb < kEpsilon) return a + (b - a) * t;
            double ax = a.x / ma, ay = a.y / ma, az = a.z / ma;
            double bx = b.x / mb, by = b.y / mb, bz = b.z / mb;
            double dot = Math.Max(-1.0, Math.Min(1.0, ax * bx + ay * by + az * bz));
            double angle = Math.Acos(dot);
            // rotation axis a x b; for (anti)parallel inputs pick any perpendicular
            double kx = ay * bz - az * by, ky = az * bx - ax * bz, kz = ax * by - ay * bx;
            double kl = Math.Sqrt(kx * kx + ky * ky + kz * kz);
            if (kl < 1e-9)
            {
                if (dot > 0) return a + (b - a) * t;
                if (Math.Abs(ax) < 0.9) { kx = 0; ky = az; kz = -ay; } else { kx = -az; ky = 0; kz = ax; }
                kl = Math.Sqrt(kx * kx + ky * ky + kz * kz);
            }
            kx /= kl; ky /= kl; kz /= kl;
            double th = angle * t, c = Math.Cos(th), s = Math.Sin(th);
            double kd = kx * ax + ky * ay + kz * az;
            double cx = ky * az - kz * ay, cy = kz * ax - kx * az, cz = kx * ay - ky * ax;
            double m = ma + (mb - ma) * t;
            return new Vector3(
                (float)((ax * c + cx * s + kx * kd * (1 - c)) * m),
                (float)((ay * c + cy * s + ky * kd * (1 - c)) * m),
                (float)((az * c + cz * s + kz * kd * (1 - c)) * m));
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() =>
            "(" + MathFormat.F(x, "F2") + ", " + MathFormat.F(y, "F2") + ", " + MathFormat.F(z, "F2") + ")";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
        public override string ToString() =>
            "(" + MathFormat.F(x, "F2") + ", " + MathFormat.F(y, "F2") + ", " + MathFormat.F(z, "F2") + ", " + MathFormat.F(w, "F2") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees; applied z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double l = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (l < 1e-6) return identity;
            double h = angle * Mathf.Deg2Rad * 0.5, s = Math.Sin(h) / l;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(h));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // This stub returns identity silently, whereas Unity also returns identity here but
            // logs a message about it.
            if (f.sqrMagnitude == 0f) return identity; // zero viewing vector
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.magnitude <= Vector3.kEpsilon) return FromTo(Vector3.forward, f); // up parallel to forward
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n == 0f) return q;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(q x v) + 2 q x (q x v)
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        // Rotation whose matrix columns are the given orthonormal axes.
        private static Quaternion FromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            double m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            double tr = m00 + m11 + m22, qx, qy, qz, qw;
            if (tr > 0)
            {
                double s = Math.Sqrt(tr + 1.0) * 2;
                qw = 0.25 * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
                qw = (m21 - m12) / s; qx = 0.25 * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
                qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25 * s; qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
                qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25 * s;
            }
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            return new Quaternion((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
        }

        // Shortest-arc rotation between two unit vectors.
        private static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.magnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    // Column-major; mRC = row R, column C. Column 3 holds the translation.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>
        /// This indexer is private in this stub, unlike Unity, where callers can read and write
        /// m[row, column]. It maps to the column-major index row + 4 * column, so [1, 2] is index
        /// 9, m12.
        /// </summary>
        float this[int row, int column]
        {
            get => Get(row + column * 4);
            set => Set(row + column * 4, value);
        }

        private float Get(int i)
        {
            switch (i)
            {
                case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }

        private void Set(int i, float v)
        {
            switch (i)
            {
                case 0: m00 = v; break; case 1: m10 = v; break; case 2: m20 = v; break; case 3: m30 = v; break;
                case 4: m01 = v; break; case 5: m11 = v; break; case 6: m21 = v; break; case 7: m31 = v; break;
                case 8: m02 = v; break; case 9: m12 = v; break; case 10: m22 = v; break; case 11: m32 = v; break;
                case 12: m03 = v; break; case 13: m13 = v; break; case 14: m23 = v; break; case 15: m33 = v; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }

        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x; this[1, index] = column.y; this[2, index] = column.z; this[3, index] = column.w;
        }

        public static Matrix4x4 Translate(Vector3 v)
        {
            var m = identity;
            m.m03 = v.x; m.m13 = v.y; m.m23 = v.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Matrix4x4
            {
                m00 = 1f - (yy + zz), m10 = xy + wz, m20 = xz - wy,
                m01 = xy - wz, m11 = 1f - (xx + zz), m21 = yz + wx,
                m02 = xz + wy, m12 = yz - wx, m22 = 1f - (xx + yy),
                m33 = 1f
            };
        }

        // Translation * Rotation * Scale.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        // OpenGL-style projection (clip z in -w..w), as Camera.projectionMatrix.
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            double cot = 1.0 / Math.Tan(fov * Mathf.Deg2Rad * 0.5);
            double nf = 1.0 / (zNear - zFar);
            return new Matrix4x4
            {
                m00 = (float)(cot / aspect),
                m11 = (float)cot,
                m22 = (float)((zFar + zNear) * nf),
                m23 = (float)(2.0 * zFar * zNear * nf),
                m32 = -1f
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        // General inverse via cofactors (in double); zero matrix when singular.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[16]; // a[r + 4c]
                for (int i = 0; i < 16; i++) a[i] = Get(i);
                var inv = new double[16];
                double det = 0;
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                    {
                        // cofactor of (r,c) goes to inverse (c,r)
                        double cof = Minor(a, r, c) * (((r + c) & 1) == 0 ? 1 : -1);
                        inv[c + 4 * r] = cof;
                        if (r == 0) det += a[4 * c] * cof;
                    }
                if (det == 0 || double.IsNaN(det) || double.IsInfinity(det)) return new Matrix4x4();
                var m = new Matrix4x4();
                for (int i = 0; i < 16; i++) m.Set(i, (float)(inv[i] / det));
                return m;
            }
        }

        // 3x3 determinant of a (column-major) without row skipR and column skipC.
        private static double Minor(double[] a, int skipR, int skipC)
        {
            int r0 = skipR == 0 ? 1 : 0, r1 = skipR <= 1 ? 2 : 1, r2 = skipR <= 2 ? 3 : 2;
            int c0 = (skipC == 0 ? 1 : 0) * 4, c1 = (skipC <= 1 ? 2 : 1) * 4, c2 = (skipC <= 2 ? 3 : 2) * 4;
            return a[r0 + c0] * (a[r1 + c1] * a[r2 + c2] - a[r1 + c2] * a[r2 + c1])
                 - a[r0 + c1] * (a[r1 + c0] * a[r2 + c2] - a[r1 + c2] * a[r2 + c0])
                 + a[r0 + c2] * (a[r1 + c0] * a[r2 + c1] - a[r1 + c1] * a[r2 + c0]);
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
                sb.Append(MathFormat.F(this[r, 0], "F5")).Append('\t').Append(MathFormat.F(this[r, 1], "F5")).Append('\t')
                  .Append(MathFormat.F(this[r, 2], "F5")).Append('\t').Append(MathFormat.F(this[r, 3], "F5")).Append('\n');
            return sb.ToString();
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() =>
            "RGBA(" + MathFormat.F(r, "F3") + ", " + MathFormat.F(g, "F3") + ", " + MathFormat.F(b, "F3") + ", " + MathFormat.F(a, "F3") + ")";
    }

    public struct Rect
    {
        private float _x, _y, _w, _h;
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }
        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _w; set => _w = value; }
        public float height { get => _h; set => _h = value; }
        public float xMin => _x;
        public float yMin => _y;
        public float xMax => _x + _w;
        public float yMax => _y + _h;
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public struct Bounds
    {
        private Vector3 _extents;
        /// <summary>
        /// This stub drops the center argument, unlike Unity's Bounds, which keeps it as center and
        /// also offers min, max and size. Only extents, half of size, is stored.
        /// </summary>
        public Bounds(Vector3 center, Vector3 size) { _extents = size * 0.5f; }
        public Vector3 extents => _extents;
    }

    public struct Ray
    {
        private Vector3 _direction;
        /// <summary>
        /// This stub drops the origin argument, unlike Unity's Ray, which keeps it as origin. Only
        /// the normalized direction is stored, so a direction shorter than 1e-5 becomes zero.
        /// </summary>
        public Ray(Vector3 origin, Vector3 direction) { _direction = direction.normalized; }
        public Vector3 direction => _direction;
    }

    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI * 2f / 360f;
        public const float Rad2Deg = 1f / Deg2Rad;

        public static float Abs(float f) => Math.Abs(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);

        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f); // banker's rounding
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
        public static float Min(float a, float b) => a < b ? a : b;

        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }
}
