using System;

namespace SpookySaver {
// ------------------------------------------------------------ vectors, quaternions, matrices

internal struct V3 {
    public float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    public V3 Norm { get { float l = Len; return l > 0 ? this * (1f / l) : this; } }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
    public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
}

/// <summary>
/// Unit quaternion. Axis normalises its axis, so (1,1,0) and the like may be passed as they are.
/// </summary>
internal struct Q {
    public float X, Y, Z, W;
    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static Q Axis(V3 axis, float angle) {
        V3 a = axis.Norm * (float)Math.Sin(angle * 0.5);
        return new Q(a.X, a.Y, a.Z, (float)Math.Cos(angle * 0.5));
    }
    // Hamilton product: (a * b) rotates by b first, then by a.
    public static Q operator *(Q a, Q b) {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }
    /// <summary>
    /// Along the shorter arc; nearly equal inputs are lerped and renormalised.
    /// </summary>
    public static Q Slerp(Q a, Q b, float t) {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
        float wa = 1 - t, wb = t;
        if (d < 0.9995f) {
            double th = Math.Acos(d), s = Math.Sin(th);
            wa = (float)(Math.Sin((1 - t) * th) / s); wb = (float)(Math.Sin(t * th) / s);
        }
        Q r = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
        float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
        return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
    }
    /// <summary>
    /// The shortest rotation that turns +Z, the side of a figure that faces the camera, onto dir.
    /// </summary>
    public static Q Look(V3 dir) {
        V3 d = dir.Norm;
        if (d.Z < -0.9999f) return new Q(0, 1, 0, 0);
        V3 c = V3.Cross(new V3(0, 0, 1), d);
        float w = 1 + d.Z, l = (float)Math.Sqrt(c.X * c.X + c.Y * c.Y + c.Z * c.Z + w * w);
        return new Q(c.X / l, c.Y / l, c.Z / l, w / l);
    }
}

/// <summary>
/// 4x4 matrices as float[16] in column-major order, the layout GL takes untransposed.
/// </summary>
internal static class M4 {
    static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    public static float[] LookAt(V3 eye, V3 target, V3 up) {
        V3 f = (target - eye).Norm, s = V3.Cross(f, up).Norm, u = V3.Cross(s, f);
        return new float[] { s.X, u.X, -f.X, 0,  s.Y, u.Y, -f.Y, 0,  s.Z, u.Z, -f.Z, 0,
                             -Dot(s, eye), -Dot(u, eye), Dot(f, eye), 1 };
    }
    public static float[] Perspective(float fovY, float aspect, float near, float far) {
        float f = 1f / (float)Math.Tan(fovY / 2);
        return new float[] { f / aspect, 0, 0, 0,  0, f, 0, 0,  0, 0, (far + near) / (near - far), -1,
                             0, 0, 2 * far * near / (near - far), 0 };
    }
    public static float[] Mul(float[] a, float[] b) {
        var r = new float[16];
        for (int c = 0; c < 4; c++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++) r[c * 4 + row] += a[k * 4 + row] * b[c * 4 + k];
        return r;
    }
}

/// <summary>
/// One figure's placement: position, rotation, scale and emissive glow.
/// </summary>
internal struct Pose {
    public V3 P;
    public Q R;
    public float S, Glow;
}
}
