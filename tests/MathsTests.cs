using System;
using Xunit;

namespace SpookySaver.Tests {
public class MathsTests {
    static void Near(V3 want, V3 got) { Assert.True((want - got).Len < 1e-4f, got.X + ", " + got.Y + ", " + got.Z); }

    // Row r of a column-major matrix applied to (p, 1), read the way Renderer's cull reads vp.
    static float Row(float[] m, int r, V3 p) { return m[r] * p.X + m[4 + r] * p.Y + m[8 + r] * p.Z + m[12 + r]; }

    /// <summary>
    /// Renderer's camera: eye at (0, 0, camD) with fov 2*atan(1/camD) shows exactly 2 units of
    /// height at the origin plane, so (aspect, 1, 0) lands on the top right corner.
    /// </summary>
    [Fact]
    public void CameraMatricesMapTheOriginPlaneOntoTheScreen() {
        float camD = Choreo.CAM_D, aspect = 16f / 9f;
        float[] view = M4.LookAt(new V3(0, 0, camD), new V3(0, 0, 0), new V3(0, 1, 0));
        float[] vp = M4.Mul(M4.Perspective(2f * (float)Math.Atan(1.0 / camD), aspect, 0.1f, 30f), view);
        Assert.Equal(-camD, Row(view, 2, new V3(0, 0, 0)), 4);        // in front of the eye, at depth camD
        var corner = new V3(aspect, 1, 0);
        float w = Row(vp, 3, corner);
        Assert.Equal(camD, w, 4);
        Assert.Equal(1f, Row(vp, 0, corner) / w, 4);
        Assert.Equal(1f, Row(vp, 1, corner) / w, 4);
        float z = Row(vp, 2, corner) / w;
        Assert.True(z > -1 && z < 1);
    }

    [Fact]
    public void QuaternionsRotateAsChoreoUsesThem() {
        Near(new V3(0, 1, 0), Choreo.Rot(Q.Axis(new V3(0, 0, 1), (float)Math.PI / 2), new V3(1, 0, 0)));
        // Axes that are not unit length, as in Choreo's FLIP_AXES, still give a pure rotation.
        Near(new V3(0, 1, 0), Choreo.Rot(Q.Axis(new V3(1, 1, 0), (float)Math.PI), new V3(1, 0, 0)));
        // a * b applies b first.
        Q a = Q.Axis(new V3(0, 1, 0), 0.7f), b = Q.Axis(new V3(1, -1, 0.5f), 1.9f);
        var v = new V3(0.3f, -0.2f, 0.9f);
        Near(Choreo.Rot(a, Choreo.Rot(b, v)), Choreo.Rot(a * b, v));
        // Look turns the figure's +Z onto the direction, also straight away from it.
        Near(new V3(1, 2, -0.5f).Norm, Choreo.Rot(Q.Look(new V3(1, 2, -0.5f)), new V3(0, 0, 1)));
        Near(new V3(0, 0, -1), Choreo.Rot(Q.Look(new V3(0, 0, -3)), new V3(0, 0, 1)));
    }

    [Fact]
    public void SlerpTakesTheShorterArc() {
        Q id = Q.Axis(new V3(0, 0, 1), 0), b = Q.Axis(new V3(0, 0, 1), 1.2f);
        Q negB = new Q(-b.X, -b.Y, -b.Z, -b.W);                      // the same rotation
        var v = new V3(1, 0, 0);
        Near(Choreo.Rot(Q.Axis(new V3(0, 0, 1), 0.6f), v), Choreo.Rot(Q.Slerp(id, b, 0.5f), v));
        Near(Choreo.Rot(Q.Axis(new V3(0, 0, 1), 0.6f), v), Choreo.Rot(Q.Slerp(id, negB, 0.5f), v));
        Near(Choreo.Rot(b, v), Choreo.Rot(Q.Slerp(id, b, 1), v));
    }
}
}
