using System;
using Xunit;

namespace SpookySaver.Tests {
public class ChoreoTests {
    static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }

    [Fact]
    public void TimelineCyclesScenesAndBlendsOverTheLastSeconds() {
        var ch = Make(); int scene; float local, blend;
        ch.Timeline(18, out scene, out local, out blend);          // the comment's example
        Assert.Equal(0, scene); Assert.Equal(18f, local, 3); Assert.Equal(0.58f, blend, 2);
        ch.Timeline(25, out scene, out local, out blend);
        Assert.Equal(1, scene); Assert.Equal(5f, local, 3); Assert.Equal(0f, blend);
        ch.Timeline(60 + 45, out scene, out local, out blend);     // wraps after three scenes
        Assert.Equal(2, scene); Assert.Equal(5f, local, 3);
        // The palette is the scene's own without a blend, and reaches the next scene's (scene 2
        // wraps to 0) as the blend ends.
        float[] mid = ch.Palette(30), end = ch.Palette(59.999);
        Assert.Equal(0.10f, mid[0]); Assert.Equal(0.95f, mid[1]);
        Assert.Equal(0.62f, end[0], 3); Assert.Equal(0.18f, end[1], 3);
    }

    [Fact]
    public void SwoopAmountPhasesRepeatEverySeventeenSeconds() {
        var ch = Make();
        float[] at = { 1, 2.5f + 1.75f, 9, 13.5f, 16, 17 + 9, -8 };
        float[] want = { 0, 0.5f, 1, 0.5f, 0, 1, 1 };
        for (int i = 0; i < at.Length; i++) Assert.Equal(want[i], ch.SwoopAmount(at[i]), 4);
    }

    /// <summary>
    /// At each scene change the figures stand where the next scene puts them: the blend has
    /// finished, surplus figures have shrunk to nothing, and the count is the larger scene's.
    /// </summary>
    [Fact]
    public void EvaluateBlendsEachSceneIntoTheNextWithoutAJump() {
        var ch = Make(); Pose[] p; float swoop;
        int[] count = new int[3];
        for (int s = 0; s < 3; s++) count[s] = ch.Evaluate(20 * s + 10, out p, out swoop);
        Assert.True(count[0] > 0 && count[1] > 0 && count[2] > 0);
        for (int s = 0; s < 3; s++) {
            int next = (s + 1) % 3;
            int nBefore = ch.Evaluate(20 * s + 19.999, out p, out swoop);
            Pose[] before = (Pose[])p.Clone();
            int nAfter = ch.Evaluate(20 * s + 20.001, out p, out swoop);
            Assert.Equal(Math.Max(count[s], count[next]), nBefore);
            Assert.Equal(count[next], nAfter);
            Assert.True(ch.Kind.Length >= nBefore);
            for (int i = 0; i < nBefore; i++) {
                if (i >= nAfter) { Assert.True(before[i].S < 1e-4f); continue; }
                Assert.True((before[i].P - p[i].P).Len < 0.02f, "figure " + i + " jumps after scene " + s);
                Assert.Equal(p[i].S, before[i].S, 1e-3f);
            }
        }
    }
}
}
