/*
 * Computes a position, rotation, size and glow for a changing number of objects on every frame,
 * cycling through three procedural scenes: diagonal streams, drifting concentric rings, and a grid
 * that swoops into six knotted strands. Evaluate drives it. Timeline splits absolute time into a
 * scene index, the time within that scene and a crossfade factor. The current scene fills buffer
 * a, and during a crossfade the next scene fills b and each object is merged back into a.
 * ApplySpin then adds a tumble to each object. All randomness comes from Hash of index and salt,
 * so an index behaves the same every frame. The caller receives the internal array a, which the
 * next Evaluate overwrites.
 */
using System;



namespace SpookySaver

{
    internal class Choreo

    {

        public const float CAM_D = 3.0f;

        public const int KINDS = 8;

        /// <summary>
        /// Relative size per kind, read by KindSize; its eight entries line up with KINDS, and
        /// Ensure reduces every Kind value modulo KINDS.
        /// </summary>
        static readonly float[] KSIZE = { 1.00f, 1.05f, 2.10f, 0.85f, 1.15f, 1.05f, 0.85f, 0.95f };

        /// <summary>
        /// Axes that Spin picks by hash for its continuous tumbles and its periodic flips.
        /// </summary>
        static readonly V3[] FLIP_AXES = {

            new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1),

            new V3(1, 1, 0), new V3(1, 0, 1), new V3(0, 1, 1), new V3(1, -1, 0.5f) };



        /// <summary>
        /// Working buffer: the current scene writes here, the crossfade overwrites it in place, and
        /// Evaluate returns this same array.
        /// </summary>
        private Pose[] a = new Pose[0];

        private Pose[] b = new Pose[0];

        /// <summary>
        /// Per-index kind in 0..KINDS-1, taken from Hash(i, 1), so an object keeps its kind when
        /// the buffers grow.
        /// </summary>
        public int[] Kind = new int[0];

        public float Aspect;

        /// <summary>
        /// dens multiplies every spacing and divides every object size, so a larger value gives
        /// fewer and smaller objects.
        /// </summary>
        private readonly float dens, sceneLen;

        private const float TRANS = 4.5f, CYC = 17.0f;



        public Choreo(float aspect, Settings st)

        {

            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;

        }



        /// <summary>
        /// Deterministic value in [0, 1): the fractional part of a scaled sine of index and salt;
        /// different salts give unrelated values for the same index.
        /// </summary>
        static float Hash(int i, int salt)

        {

            double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;

            return (float)(s - Math.Floor(s));

        }

        static float Smooth(float x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }

        static float Sin(double x) { return (float)Math.Sin(x); }

        static float Cos(double x) { return (float)Math.Cos(x); }

        /// <summary>
        /// Stays in [0, m) for positive m, e.g. Mod(-1, 17) = 16, where C#'s % would keep the sign
        /// of x.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }



        /// <summary>
        /// Grows at least by doubling; existing poses and kinds are kept, and only new slots
        /// receive a kind.
        /// </summary>
        private void Ensure(int n)

        {

            if (a.Length >= n) return;

            int c = Math.Max(n, a.Length * 2);

            Array.Resize(ref a, c); Array.Resize(ref b, c);

            int o = Kind.Length;

            Array.Resize(ref Kind, c);

            for (int i = o; i < c; i++)

                Kind[i] = (int)(Hash(i, 1) * KINDS) % KINDS;

        }



        /// <summary>
        /// With sceneLen 30, t = 88 gives scene 2 and local 28, which is past 25.5, so blend =
        /// Smooth(2.5/4.5) ≈ 0.58, reaching 1 as local nears 30.
        /// </summary>
        public void Timeline(double t, out int scene, out float local, out float blend)

        {

            scene = (int)Math.Floor(t / sceneLen) % 3;

            local = (float)(t - Math.Floor(t / sceneLen) * sceneLen);

            blend = (local > sceneLen - TRANS)

                ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0.0f;

        }



        public float[] Palette(double t)

        {

            int scene; float _l, blend;

            Timeline(t, out scene, out _l, out blend);

            float[][] pal = {

                new float[]{0.62f,0.18f,1.0f,1.0f,0.42f,0.05f,0.1f,0.55f,0.30f},

                new float[]{0.10f,0.95f,0.45f,0.7f,0.20f,1.0f,0.45f,0.1f,0.60f},

                new float[]{1.00f,0.35f,0.06f,0.1f,0.75f,1.0f,0.3f,0.05f,0.40f}

            };

            // Both sets mix with the scene blend factor, so the nine values reach the next scene's
            // set exactly when the scene changes.
            float[] x = pal[scene], y = pal[(scene + 1) % 3]; float[] r = new float[9];

            for (int k = 0; k < 9; k++) r[k] = x[k] + (y[k] - x[k]) * blend;

            return r;

        }



        // ----- scene: race -----

        private int SceneRace(bool toB, float t)

        {

            float asp = Aspect, halfH = 1.0f;

            V3 heading = new V3(1.0f, -0.55f, 0).Norm;

            V3 lateralU = new V3(-heading.Y, heading.X, 0);

            float dAlongSp = 0.30f * dens, dLatSp = 0.27f * dens;

            // half and halfLat are the screen's half-extent projected onto the heading and its
            // perpendicular, plus a margin, so the lanes cover the screen at any aspect.
            float half = asp * Math.Abs(heading.X) + halfH * Math.Abs(heading.Y) + 0.45f;

            float halfLat = asp * Math.Abs(lateralU.X) + halfH * Math.Abs(lateralU.Y) + 0.35f;

            // With aspect 16/9 and dens 1, heading ≈ (0.876, -0.482) and half ≈ 2.49, so nStream =
            // ceil(4.98 / 0.30) = 17.
            int nLat = (int)Math.Ceiling(2 * halfLat / dLatSp), nStream = (int)Math.Ceiling(2 * half / dAlongSp);

            int n = nLat * nStream; Ensure(n); Pose[] o = toB ? b : a;

            float wrap = nStream * dAlongSp; float hr = (float)Math.Atan2(heading.Y, heading.X);

            for (int i = 0; i < n; i++)

            {

                int j = i / nStream, k = i % nStream;

                // Each lane j has its own speed and start offset; Mod wraps along into [-wrap/2,
                // wrap/2), so objects leaving one end reappear at the other.
                float speed = 0.28f + 0.42f * Hash(j, 3), along = Mod(k * dAlongSp + t * speed + Hash(j, 5) * wrap, wrap) - wrap / 2;

                float ph = (float)(2 * Math.PI * along / 1.7 - 2.6 * t + j * 0.5);

                float lat = (j - (nLat - 1) * 0.5f) * dLatSp + 0.11f * Sin(ph);

                float ph2 = (float)(2 * Math.PI * (along * 0.42 - t * 0.33) + lat * 1.4);

                // The sixth power turns the sine into a narrow pulse that lifts, enlarges, tilts
                // and lights the objects it passes.
                float band = (float)Math.Pow(0.5 + 0.5 * Math.Sin(ph2), 6);

                V3 p = heading * along + lateralU * lat + new V3(0, 0, 0.6f * band - 0.05f + 0.06f * Sin(ph));

                Q r = Q.Axis(new V3(0, 0, 1), hr * 0.35f + 0.25f * Sin(ph))

                    * Q.Axis(new V3(0, 1, 0), 0.55f * Sin(t * 1.1 + i * 0.7) + 1.2f * band)

                    * Q.Axis(new V3(1, 0, 0), 0.3f * Cos(ph) - 0.5f * band);

                o[i].P = p; o[i].R = r;

                o[i].S = (0.105f / dens) * (1 + 0.6f * band) * (0.92f + 0.16f * Hash(i, 9));

                o[i].Glow = band;

            }

            return n;

        }



        // ----- scene: rings -----

        private int SceneRings(bool toB, float t)

        {

            float asp = Aspect;

            V3 c = new V3(0.42f * asp * Sin(0.11 * t), 0.40f * Sin(0.153 * t + 1.0), 0);

            float dR = 0.29f * dens, r0 = 0.5f;

            // Reaches past the screen corners even while the centre drifts.
            float rMax = (float)Math.Sqrt(1.42 * asp * (1.42 * asp) + 1.4 * 1.4) + 0.25f;

            int nRing = (int)Math.Ceiling((rMax - r0) / dR) + 1, n = 1;

            // Counts the centre object plus every ring with the same formula the fill loop uses,
            // so idx ends exactly at n.
            for (int k = 0; k < nRing; k++) n += Math.Max(6, (int)Math.Round(2 * Math.PI * (r0 + k * dR) / dR));

            Ensure(n); Pose[] o = toB ? b : a;

            o[0].P = c + new V3(0, 0, 0.15f);

            o[0].R = Q.Axis(new V3(0, 1, 0), t * 0.7f) * Q.Axis(new V3(1, 0, 0), 0.3f * Sin(t * 0.5));

            o[0].S = 0.36f; o[0].Glow = 0.5f + 0.5f * Sin(t * 2.0);

            int idx = 1;

            for (int k = 0; k < nRing; k++)

            {

                float R = r0 + k * dR;

                // Spacing along a ring is about dR, with at least six objects; e.g. R = 0.5 and dR
                // = 0.29 give round(10.83) = 11.
                int m = Math.Max(6, (int)Math.Round(2 * Math.PI * R / dR));

                float speed = (0.10f + 0.26f * Hash(k, 7)) * (k % 2 == 0 ? 1 : -1);

                float start = Hash(k, 11) * 6.283f;

                float wave = (float)Math.Pow(0.5 + 0.5 * Math.Sin(2 * Math.PI * (R * 0.55 - t * 0.3)), 8);

                for (int j = 0; j < m; j++)

                {

                    // Odd rings get a negative speed, so neighbouring rings turn in opposite
                    // directions.
                    float th = start + speed * t + j * 6.2831855f / m;

                    float zj = 0.07f * Sin(3.0f * th + t) + 0.25f * wave;

                    o[idx].P = c + new V3(R * Cos(th), R * Sin(th), zj);

                    o[idx].R = Q.Axis(new V3(0, 0, 1), th - 1.5708f + (speed > 0 ? 0.25f : -0.25f))

                             * Q.Axis(new V3(0, 1, 0), 0.45f * Sin(t * 0.9 + j * 1.3 + k))

                             * Q.Axis(new V3(1, 0, 0), -0.35f * wave);

                    o[idx].S = (0.10f / dens) * (1 + 0.35f * wave) * (0.92f + 0.16f * Hash(idx, 9));

                    o[idx].Glow = wave; idx++;

                }

            }

            return n;

        }



        // ----- scene: trefoil knot -----

        private static V3 Knot(float th, int s, float t)

        {

            // Trefoil curve scaled by 1/3, plus a five-lobed wobble shifted by strand s, then
            // turned about a per-strand axis as t grows, so the six strands differ.
            V3 p = new V3(Sin(th) + 2 * Sin(2 * th), Cos(th) - 2 * Cos(2 * th), -Sin(3 * th) * 1.4f) * (1.0f / 3);

            p = p + new V3(0.22f * Cos(5 * th + s), 0.22f * Sin(5 * th + s), 0.15f * Sin(4 * th - s));

            float a = 0.21f * t + s * 1.047f;

            Q rq = Q.Axis(new V3(Cos(s * 0.9), Sin(s * 1.7), 0.6f), a);

            return Rot(rq, p);

        }



        /// <summary>
        /// Uses v + 2w(u×v) + u×(2u×v), which equals a rotation of v only when q has unit length.
        /// </summary>
        public static V3 Rot(Q q, V3 v)

        {

            V3 u = new V3(q.X, q.Y, q.Z);

            V3 tt = V3.Cross(u, v) * 2;

            return v + tt * q.W + V3.Cross(u, tt);

        }



        public float SwoopAmount(float lt)

        {

            // Per 17 s cycle: 0 until 2.5 s, eased rise to 1 by 6 s, hold until 12 s, eased fall
            // to 0 by 15 s.
            float ct = Mod(lt, CYC);

            if (ct < 2.5f) return 0;

            else if (ct < 6f) return Smooth((ct - 2.5f) / 3.5f);

            else if (ct < 12f) return 1;

            else if (ct < 15f) return 1 - Smooth((ct - 12f) / 3f);

            else return 0;

        }



        private int SceneSwoop(bool toB, float t, float lt)

        {

            float asp = Aspect, halfH = 1.0f;

            float ds = 0.255f * dens;

            int cols = (int)Math.Ceiling(2 * asp / ds), rows = (int)Math.Ceiling(2 * halfH / ds);

            int m = cols * rows; Ensure(m); Pose[] o = toB ? b : a;

            // Indices are dealt round-robin to six strands; perStrand is the ceiling of m / 6, so
            // param stays in [0, 1).
            int perStrand = (m + 6 - 1) / 6;

            float ct = Mod(lt, CYC);

            float rGrid = (float)Math.Sqrt(asp * asp + halfH * halfH);

            for (int i = 0; i < m; i++)

            {

                int col = i % cols, row = i / cols;

                V3 g = new V3((col - (cols - 1) * 0.5f) * ds, (row - (rows - 1) * 0.5f) * ds, 0);

                // Below 1 for every cell; it delays departure with distance, so the swoop starts
                // at the centre.
                float rr = g.Len / rGrid;

                float wave = Sin(9 * rr - 3 * t) * 0.5f + 0.5f;

                Pose gp; gp.P = g + new V3(0, 0, 0.06f * wave);

                gp.R = Q.Axis(new V3(1, 0, 0), 0.25f * Sin(9 * rr - 3 * t)) * Q.Axis(new V3(0, 1, 0), 0.2f * Sin(t * 0.8 + i));

                gp.S = 0.105f / dens; gp.Glow = (float)Math.Pow(wave, 6);

                int si = i % 6;

                float param = (float)(i / 6) / perStrand;

                float th = (float)(param * 2 * Math.PI + t * (0.32f + 0.05f * (si % 3)) + si * 0.9f);

                V3 kPos = Knot(th, si, t), kPos2 = Knot(th + 0.01f, si, t);

                Pose kp;

                kp.P = new V3(kPos.X * 1.35f, kPos.Y * 1.05f, kPos.Z * 1.1f - 0.2f);

                kp.R = Q.Look(kPos2 - kPos) * Q.Axis(new V3(0, 0, 1), t * 1.5f + i);

                kp.S = 0.13f / dens;

                kp.Glow = 0.4f + 0.6f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 3 - t * 2.0), 4);

                float w;

                // At 12 s even rr near 1 gives (9.5 - 1.4)/2.1 > 1, so every w is already 1 and
                // the return starts without a jump; staggered by up to 1.3 s, it ends by 15 s.
                if (ct < 2.5f) w = 0;

                else if (ct < 12f) w = Smooth((ct - 2.5f - rr * 1.4f) / 2.1f);

                else w = 1 - Smooth((ct - 12f - 1.3f * Hash(i, 13)) / 1.7f);

                o[i].P = V3.Lerp(gp.P, kp.P, w) + new V3(0, 0, 0.9f * (float)Math.Sin(Math.PI * w));

                o[i].R = Q.Slerp(gp.R, kp.R, w);

                o[i].S = gp.S + (kp.S - gp.S) * w;

                o[i].Glow = gp.Glow + (kp.Glow - gp.Glow) * w;

            }

            return m;

        }



        private int Scene(int id, bool toB, float t, float lt)

        {

            if (id == 0) return SceneRace(toB, t);

            if (id == 1) return SceneRings(toB, t);

            return SceneSwoop(toB, t, lt);

        }



        public int Evaluate(double time, out Pose[] outp, out float swoop)

        {

            int scene; float local, blend;

            Timeline(time, out scene, out local, out blend);

            float t = (float)time;

            int sNow = scene, sNext = (scene + 1) % 3;

            // ltA starts at TRANS where ltB ended during the crossfade into scene 2, so the swoop
            // cycle continues across the scene boundary.
            float ltA = (scene == 2) ? local + TRANS : 0.0f;

            float ltB = (sNext == 2) ? Math.Max(0f, local - (sceneLen - TRANS)) : 0.0f;

            int nA = Scene(sNow, false, t, ltA);

            swoop = (scene == 2) ? SwoopAmount(ltA) * (1 - blend) : 0;

            if (blend <= 0f) { ApplySpin(nA, t); outp = a; return nA; }

            int nB = Scene(sNext, true, t, ltB);

            int m = Math.Max(nA, nB); Ensure(m);

            for (int i = 0; i < m; i++)

            {

                // When counts differ, a slot filled by one scene only uses that pose at both ends
                // with size 0 on the missing side, so extra objects grow from or shrink to
                // nothing.
                Pose pa = i < nA ? a[i] : b[i];

                Pose pb = i < nB ? b[i] : a[i];

                float sa = i < nA ? pa.S : 0.0f, sb = i < nB ? pb.S : 0.0f;

                // Each object starts up to 0.35 of the crossfade late; since Hash < 1, w is 1 for
                // every index when blend is 1.
                float w = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);

                a[i].P = V3.Lerp(pa.P, pb.P, w) + new V3(0, 0, 0.8f * (float)Math.Sin(Math.PI * w));

                a[i].R = Q.Slerp(pa.R, pb.R, w);

                a[i].S = sa + (sb - sa) * w;

                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * w;

            }

            // a is rebuilt each frame before this, so the spin never accumulates.
            ApplySpin(m, t); outp = a; return m;

        }



        private static Q Spin(int i, float t)

        {

            Q q = Q.Axis(new V3(0, 1, 0), 1.1f * Sin(t * (1.0 + 0.8 * Hash(i, 21)) + i))

                * Q.Axis(new V3(1, 0, 0), 0.75f * Sin(t * (0.8 + 0.7 * Hash(i, 22)) + 2 * i))

                * Q.Axis(new V3(0, 0, 1), 0.5f * Sin(t * (0.6 + 0.5 * Hash(i, 31)) + 3 * i));

            // About a quarter of indices also tumble continuously about a hashed axis, with hashed
            // speed and direction.
            if (Hash(i, 23) < 0.25f) { V3 ax = FLIP_AXES[(int)(Hash(i, 32) * FLIP_AXES.Length) % FLIP_AXES.Length]; q = q * Q.Axis(ax, t * (2.2f + 3.0f * Hash(i, 24)) * (Hash(i, 25) < 0.5f ? -1 : 1)); }

            float period = 2.6f + 3.4f * Hash(i, 26);

            float ph = t / period + Hash(i, 27) * 7;

            // k counts this object's cycles and seeds the per-cycle hashes; length is a flip of
            // 0.75 to 1.35 s as a fraction of the cycle.
            int k = (int)Math.Floor(ph); float f = ph - k, length = (0.75f + 0.6f * Hash(k * 7919 + i * 31, 28)) / period;

            // In about 70% of cycles, one or two whole turns with cubic ease, e.g. u = 0.4 gives e
            // = 0.256; whole turns end at the starting orientation.
            if (Hash(k * 7919 + i * 31, 29) < 0.7f && f < length)

            {

                float u = f / length; float e = u < 0.5 ? 4 * u * u * u : 1 - (float)Math.Pow(-2 * u + 2, 3) / 2;

                float target = Hash(k * 7919 + i * 31, 30) < 0.3f ? 2 : 1;

                V3 ax = FLIP_AXES[(int)(Hash(k * 7919 + i * 31, 33) * FLIP_AXES.Length) % FLIP_AXES.Length];

                q = q * Q.Axis(ax, e * target * 6.2831855f * (Hash(k * 7919 + i * 31, 34) < 0.5f ? -1 : 1));

            }

            return q;

        }



        private void ApplySpin(int n, float t)

        {

            for (int i = 0; i < n; i++) a[i].R = a[i].R * Spin(i, t);

        }



            /// <summary>
            /// Expects k in 0..KINDS-1, as stored in Kind.
            /// </summary>
            public float KindSize(int k) { return KSIZE[k]; }

    }

}
