/*
 * Renders the scene with OpenGL. Init builds three shader programs (objects, background, post),
 * loads gzip-compressed meshes and their textures from embedded resources, and picks a multisample
 * count. Each Draw call renders every viewport into a multisampled half-float target at a scaled
 * size. In that pass DrawView paints a procedural background, then draws instanced objects posed
 * by a Choreo cached per viewport shape. The result is resolved into a mipmapped HDR texture, and
 * a post pass writes it to the target framebuffer with bloom, either tone-mapped for SDR or
 * PQ-encoded for HDR10. ReadBack copies a framebuffer into a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SpookySaver {
// ------------------------------------------------------------ GL renderer

internal class Renderer {
    /// <summary>
    /// Resource base names indexed by kind: mesh i loads from NAMES[i] + ".mesh", and kinds 4 and
    /// up also load "_base.jpg" and "_rm.jpg", so there must be a name for every kind index below
    /// Choreo.KINDS.
    /// </summary>
    private static readonly string[] NAMES = { "skull","demon","eye","urchin","guitar","bat","pumpkin","hand" };

    /// <summary>
    /// One GPU mesh per kind, filled by Init; DrawView draws each kind with a single instanced
    /// call.
    /// </summary>
    private Mesh[] meshes = new Mesh[Choreo.KINDS];
    private uint objProg, bgProg, bgVao, dummyTex;
    /// <summary>
    /// Render targets owned by EnsureTargets: a multisampled color+depth framebuffer that the views
    /// draw into, and a single-sample HDR texture with its own framebuffer that the post pass
    /// samples.
    /// </summary>
    private uint msFbo, msColor, msDepth, hdrFbo, hdrTex, postProg;
    /// <summary>
    /// Size of the current targets, compared by EnsureTargets to skip reallocation; samples is the
    /// MSAA count chosen in Init and stays 0 until then.
    /// </summary>
    private int fbW, fbH, samples;

    /// <summary>
    /// Peak display brightness in nits for the HDR path: the post pass rolls highlights off toward
    /// four times this value and then clamps to it.
    /// </summary>
    public float PeakNits = 2000f;
    /// <summary>
    /// Uniform location cache keyed by "program:name", filled lazily by U.
    /// </summary>
    private Dictionary<string, int> uni = new Dictionary<string, int>();

    private readonly Settings st;
    /// <summary>
    /// Choreo instances keyed by the value DrawView derives from viewport aspect and height, so
    /// viewports of the same shape share one choreography.
    /// </summary>
    private readonly Dictionary<int, Choreo> choreos = new Dictionary<int, Choreo>();

    /// <summary>
    /// Each per-kind instance buffer starts with room for 64 instances of 20 floats (80 bytes, the
    /// stride of the instance attributes), and DrawView doubles a buffer when it fills. The inst
    /// field initializer runs before this body, so the outer array already exists.
    /// </summary>
    public Renderer(Settings s) { st = s; for (int k = 0; k < Choreo.KINDS; k++) inst[k] = new float[20 * 64]; }

    /// <summary>
    /// Opens an embedded resource by its manifest name and throws if it is absent, so a missing
    /// mesh or texture fails Init instead of yielding a null stream.
    /// </summary>
    private static Stream Res(string name) {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (s == null) throw new Exception("missing resource " + name);
        return s;
    }

    /// <summary>
    /// Compiles one shader stage. On failure it reads up to 8192 characters of the info log into
    /// the exception message.
    /// </summary>
    private uint Shader(uint type, string src) {
        uint sh = GL.CreateShader(type);
        GL.ShaderSource(sh, 1, new[] { src }, null);
        GL.CompileShader(sh);
        int ok; GL.GetShaderiv(sh, 0x8B81, out ok);
        if (ok == 0) { var sb = new StringBuilder(8192); int len; GL.GetShaderInfoLog(sh, 8192, out len, sb);
            throw new Exception("shader compile failed:\n" + sb); }
        return sh;
    }
    /// <summary>
    /// Links a program from a vertex source and a fragment source, throwing with the link log if
    /// linking fails.
    /// </summary>
    private uint Program(string vs, string fs) {
        uint p = GL.CreateProgram();
        GL.AttachShader(p, Shader(0x8B31, vs));
        GL.AttachShader(p, Shader(0x8B30, fs));
        GL.LinkProgram(p);
        int ok; GL.GetProgramiv(p, 0x8B82, out ok);
        if (ok == 0) { var sb = new StringBuilder(8192); int len; GL.GetProgramInfoLog(p, 8192, out len, sb);
            throw new Exception("shader link failed:\n" + sb); }
        return p;
    }
    /// <summary>
    /// Looks up a uniform location once per program and name; for example, program 3 and "view"
    /// share the key "3:view". A name GL reports as -1 is cached as -1 too.
    /// </summary>
    private int U(uint prog, string name) {
        string key = prog + ":" + name;
        int loc;
        if (!uni.TryGetValue(key, out loc)) { loc = GL.GetUniformLocation(prog, name); uni[key] = loc; }
        return loc;
    }

    /// <summary>
    /// Uploads a Bitmap as a mipmapped, repeating RGBA8 texture and leaves it bound to TEXTURE_2D.
    /// The lock asks for 32bpp ARGB, which GDI+ stores in memory as B,G,R,A per pixel, hence the
    /// BGRA source format.
    /// </summary>
    private uint Texture(Bitmap bmp) {
        uint t; GL.GenTextures(1, out t);
        GL.BindTexture(GL.TEXTURE_2D, t);
        var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var bd = bmp.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                              System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // BGRA source -> RGBA8 storage: textures are authored in sRGB and the shader decodes
        GL.TexImage2D(GL.TEXTURE_2D, 0, 0x8058 /*GL_RGBA8*/, bmp.Width, bmp.Height, 0, GL.BGRA, GL.UNSIGNED_BYTE, bd.Scan0);
        bmp.UnlockBits(bd);
        // Mipmaps are built after the upload because the trilinear min filter set next samples the
        // whole chain.
        GL.GenerateMipmap(GL.TEXTURE_2D);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, GL.LINEAR_MIPMAP_LINEAR);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, GL.LINEAR);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, GL.REPEAT);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, GL.REPEAT);
        GL.TexParameterf(GL.TEXTURE_2D, GL.TEXTURE_MAX_ANISOTROPY, 8f);
        return t;
    }

    /// <summary>
    /// Must run once, with a current GL context, before Draw: it loads GL entry points and creates
    /// the programs, meshes and sample count that Draw and DrawView rely on.
    /// </summary>
    public void Init() {
        // Object program: a model matrix comes in as four vec4 columns plus a fifth vec4 carrying
        // hue and glow, and mesh positions are scaled by the per-mesh norm. Kinds 0 to 3 use
        // procedural materials chosen by the per-vertex material id; higher kinds read albedo and
        // roughness/metalness textures. Objects darken to 35% between view depth camD+0.8 and
        // camD+3. Background program: gradient, two layers of drifting fbm fog, an ember glow, and
        // stars in 3×3 pixel cells with about 0.25% lit.
        GL.LoadAll();

        // object pass: per-instance attributes
        objProg = Program(@"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec2 in_uv; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec2 v_uv; flat out float v_mat; out float v_hue; out float v_w;
void main(){
    mat4 M = view * mat4(i0, i1, i2, i3);
    vec4 p = M * vec4(in_pos * norm, 1.0);
    v_pos = p.xyz; v_nrm = mat3(M) * in_nrm; v_obj = in_pos; v_uv = in_uv; v_mat = in_mat; v_hue = i4.x; v_w = i4.y;
    gl_Position = proj * p;
}",
@"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD;
uniform int kind;
uniform vec3 c0, c1, c2, hot;
uniform sampler2D baseTex, rmTex;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec2 v_uv; flat in float v_mat; in float v_hue; in float v_w;
out vec4 frag;
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.08, c0*0.9, smoothstep(0.25, 1.0, y)) + c1*0.5*pow(max(R.z, 0.0), 3.0);
    e += vec3(9.0)*pow(max(dot(R, normalize(vec3(0.35, 0.8, 0.5))), 0.0), 350.0);
    e += c0*5.0*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.6)))*smoothstep(0.0, 0.3, R.z);
    e += c1*3.0*pow(max(dot(R, normalize(vec3(-0.7, -0.2, 0.4))), 0.0), 120.0);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0-k)+k)) * (NdV/(NdV*(1.0-k)+k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, normalize(vec3(0.45, 0.75, 0.55)), vec3(1.35, 1.25, 1.15), alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*1.8*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.5, -0.6, 0.5)), c1*0.5, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.10;
    return col;
}
vec3 aces(vec3 x){ return clamp((x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14), 0.0, 1.0); }
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat;
    float pulse = 1.0 + 1.3*kick + 0.8*v_w;
    vec3 col;
    if (kind == 0) {
        if (m < 0.5) col = shade(N, V, vec3(0.42, 0.38, 0.31), 0.32, 0.0);
        else col = shade(N, V, vec3(0.05), 0.5, 0.0) + hot*0.25*pulse;
    } else if (kind == 1) {
        if (m < 0.5) col = shade(N, V, vec3(0.045, 0.006, 0.009), 0.12, 0.25);
        else if (m < 1.5) col = vec3(9.0, 0.5, 0.15)*0.3*pulse;
        else col = vec3(10.0, 1.2, 0.2)*(0.8 + 0.3*sin(T*9.0 + v_hue*30.0) + 1.2*v_w);
    } else if (kind == 2) {
        if (m < 2.5) {
            vec3 o = normalize(v_obj);
            float cz = o.z, ang = atan(o.y, o.x);
            float veins = smoothstep(0.80, 1.0, 0.5 + 0.5*sin(ang*13.0 + sin(o.z*17.0 + ang*3.0)*1.8))*smoothstep(0.75, -0.3, cz);
            vec3 sclera = mix(vec3(0.85, 0.78, 0.70), vec3(0.6, 0.03, 0.02), clamp(veins*1.3 + 0.35*smoothstep(0.3, -0.9, cz), 0.0, 1.0));
            float iris = smoothstep(0.80, 0.83, cz);
            float slit = smoothstep(0.035, 0.02, abs(o.x)/(1.0 + 3.0*(1.0 - cz)))*smoothstep(0.86, 0.88, cz);
            vec3 alb = mix(sclera, vec3(0.3, 0.25, 0.02), iris);
            col = shade(N, V, alb, 0.07, 0.0);
            col += mix(vec3(4.5, 3.6, 0.2), vec3(0.6, 4.5, 0.3), 0.5 + 0.5*sin(ang*24.0))*iris*(1.0 - slit)*(0.6 + 1.6*v_w);
            col *= 1.0 - slit*0.97;
        } else col = shade(N, V, vec3(0.35, 0.03, 0.05), 0.25, 0.0);
    } else if (kind == 3) {
        float rr = length(v_obj);
        float tip = smoothstep(0.65, 1.2, rr);
        vec3 neon = mix(c0, c1, 0.5 + 0.5*sin(rr*6.0 + v_hue*20.0 + T));
        col = shade(N, V, vec3(0.03), 0.16, 0.85) + neon*neon*tip*tip*8.0*pulse;
    } else {
        vec3 alb = pow(texture(baseTex, v_uv).rgb, vec3(2.2));
        vec2 rm = texture(rmTex, v_uv).rg;
        float rough = clamp(rm.r, 0.06, 1.0), metal = rm.g;
        if (kind == 4) rough *= 0.6;
        col = shade(N, V, alb, rough, metal);
        float lum = dot(alb, vec3(0.3, 0.6, 0.1));
        if (kind == 6) col += alb*smoothstep(0.35, 0.75, lum)*smoothstep(0.1, 0.4, alb.r - alb.b)*7.0*pulse;
        if (kind == 5) col += vec3(9.0, 0.3, 0.1)*smoothstep(0.25, 0.5, alb.r - max(alb.g, alb.b))*pulse;
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}");
        // procedural background: gradient + animated fog + stars, in linear light
        bgProg = Program(@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }",
@"#version 330 core
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 aces(vec3 x){ return clamp((x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14), 0.0, 1.0); }
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    vec3 col = mix(c2*0.05, c0*0.10, smoothstep(-0.9, 1.0, q.y));
    float f1 = fbm(q*1.8 + vec2(T*0.035, -T*0.02));
    float f2 = fbm(q*3.1 - vec2(T*0.05, T*0.013) + f1);
    col += c0*0.16*f2*f2 + c1*0.05*pow(f1, 3.0);
    col += c1*0.10*exp(-6.0*length(q - vec2(0.0, -0.75)));            // low ember glow
    vec2 g = floor(fc/3.0);
    float st = step(0.9975, h21(g))*(0.5 + 0.5*sin(T*2.0 + h21(g + 7.0)*40.0));
    col += vec3(0.7, 0.75, 1.0)*st*0.6*smoothstep(-0.2, 0.6, q.y);
    col *= 1.0 - 0.55*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}");
        // Post program: bloom from mips 3, 4.5 and 6 is added to lod 0. SDR applies a filmic curve
        // after 1.1× exposure, then 1/2.2 gamma. HDR maps scene 1.0 to 203 nits and rolls
        // highlights off as n/(1+n/(4·peak)); with peak 2000, 8000 nits becomes 4000 and is later
        // clamped to 2000. A 3×3 matrix converts the color, sat scales it around luminance, and
        // the HDR10 PQ curve encodes it with 10000 nits at 1.0.
        postProg = Program(@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }",
@"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
void main(){
    vec2 uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = textureLod(hdr, uv, 3.0).rgb*0.25 + textureLod(hdr, uv, 4.5).rgb*0.35 + textureLod(hdr, uv, 6.0).rgb*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}");
        // Empty VAO for the full-screen triangle: the background and post vertex shaders derive
        // the corners (-1,-1), (3,-1), (-1,3) from gl_VertexID, but a core profile still needs a
        // VAO bound to draw.
        GL.GenVertexArrays(1, out bgVao);

        // 1×1 gray texture bound in place of the base and rm maps for untextured kinds, so both
        // sampler units always hold a valid texture.
        using (var dummy = new Bitmap(1, 1)) { dummy.SetPixel(0, 0, Color.Gray); dummyTex = Texture(dummy); }

        for (int i = 0; i < Choreo.KINDS; i++) {
            var m = new Mesh();
            // Mesh layout after gunzip: 4 skipped header bytes, an int32 vertex count, a float
            // scale (norm), then count × 36 bytes of interleaved position (3 floats), normal (3),
            // uv (2) and material id (1). For example, 1000 vertices read 36000 bytes.
            using (Stream s = new GZipStream(Res(NAMES[i] + ".mesh"), CompressionMode.Decompress))
            using (var br = new BinaryReader(s)) {
                br.ReadBytes(4);
                m.Verts = br.ReadInt32();
                m.Norm = br.ReadSingle();
                byte[] data = br.ReadBytes(m.Verts * 36);
                GL.GenVertexArrays(1, out m.Vao); GL.BindVertexArray(m.Vao);
                GL.GenBuffers(1, out m.Vbo); GL.BindBuffer(GL.ARRAY_BUFFER, m.Vbo);
                // The byte array is pinned only for the BufferData copy, then released.
                var h = GCHandle.Alloc(data, GCHandleType.Pinned);
                GL.BufferData(GL.ARRAY_BUFFER, new IntPtr(data.Length), h.AddrOfPinnedObject(), GL.STATIC_DRAW);
                h.Free();
            }
            // These pointers are set after the using block but still capture Vbo, because the VAO
            // and the ARRAY_BUFFER binding persist. They must come before Ibo is bound below, or
            // attributes 0 to 3 would read from the instance buffer.
            GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, GL.FLOAT, false, 36, new IntPtr(0));
            GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 3, GL.FLOAT, false, 36, new IntPtr(12));
            GL.EnableVertexAttribArray(2); GL.VertexAttribPointer(2, 2, GL.FLOAT, false, 36, new IntPtr(24));
            GL.EnableVertexAttribArray(3); GL.VertexAttribPointer(3, 1, GL.FLOAT, false, 36, new IntPtr(32));
            // per-instance buffer: five vec4 attributes with divisor 1
            GL.GenBuffers(1, out m.Ibo); GL.BindBuffer(GL.ARRAY_BUFFER, m.Ibo);
            // Attributes 4 to 8 read the five vec4 columns of each 80-byte instance record at
            // offsets 0, 16, 32, 48 and 64. Divisor 1 advances them once per instance instead of
            // once per vertex. Ibo has no storage yet; DrawView fills it each frame.
            for (uint c = 0; c < 5; c++) {
                GL.EnableVertexAttribArray(4 + c); GL.VertexAttribPointer(4 + c, 4, GL.FLOAT, false, 80, new IntPtr(c * 16));
                GL.VertexAttribDivisor(4 + c, 1);
            }
            // Only kinds 4 and up sample textures in the fragment shader; the others get the dummy
            // on both units.
            m.Textured = (i >= 4);
            if (m.Textured) {
                using (var bm = new Bitmap(Res(NAMES[i] + "_base.jpg"))) m.Base = Texture(bm);
                using (var rm = new Bitmap(Res(NAMES[i] + "_rm.jpg"))) m.Rm = Texture(rm);
            } else { m.Base = dummyTex; m.Rm = dummyTex; }
            meshes[i] = m;
        }
        GL.BindVertexArray(0);

        int maxS; GL.GetIntegerv(0x8D57 /*GL_MAX_SAMPLES*/, out maxS);
        // At most 4 MSAA samples, or the driver maximum if lower: a maximum of 8 gives 4, a
        // maximum of 2 gives 2.
        samples = Math.Max(0, Math.Min(4, maxS));
    }

    /// <summary>
    /// Reallocates the multisampled and HDR targets only when the size changes or no targets exist
    /// yet; otherwise it returns at once. Old objects are deleted first so repeated resizes do not
    /// leak.
    /// </summary>
    private void EnsureTargets(int w, int h) {
        if (w == fbW && h == fbH && msFbo != 0) return;
        if (msFbo != 0) { GL.DeleteFramebuffers(1, ref msFbo); GL.DeleteFramebuffers(1, ref hdrFbo);
            GL.DeleteRenderbuffers(1, ref msColor); GL.DeleteRenderbuffers(1, ref msDepth); GL.DeleteTextures(1, ref hdrTex); }
        fbW = w; fbH = h;
        int s = samples;
        // Very large targets drop to at most 2 samples: 3840×2400 = 9,216,000 pixels passes the
        // limit, while 3840×2160 = 8,294,400 does not.
        if ((long)w * h > 9000000L) s = Math.Min(s, 2);
        GL.GenRenderbuffers(1, out msColor);
        GL.BindRenderbuffer(GL.RENDERBUFFER, msColor);
        // Half-float color keeps scene values above 1.0, which bloom and the HDR grading need.
        GL.RenderbufferStorageMultisample(GL.RENDERBUFFER, s, GL.RGBA16F, w, h);
        GL.GenRenderbuffers(1, out msDepth);
        GL.BindRenderbuffer(GL.RENDERBUFFER, msDepth);
        GL.RenderbufferStorageMultisample(GL.RENDERBUFFER, s, 0x81A6 /*DEPTH_COMPONENT24*/, w, h);
        GL.GenFramebuffers(1, out msFbo);
        GL.BindFramebuffer(GL.FRAMEBUFFER, msFbo);
        GL.FramebufferRenderbuffer(GL.FRAMEBUFFER, GL.COLOR_ATTACHMENT0, GL.RENDERBUFFER, msColor);
        GL.FramebufferRenderbuffer(GL.FRAMEBUFFER, GL.DEPTH_ATTACHMENT, GL.RENDERBUFFER, msDepth);
        if (GL.CheckFramebufferStatus(GL.FRAMEBUFFER) != GL.FRAMEBUFFER_COMPLETE) throw new Exception("MSAA framebuffer incomplete");

        GL.GenTextures(1, out hdrTex);
        GL.BindTexture(GL.TEXTURE_2D, hdrTex);
        GL.TexImage2D(GL.TEXTURE_2D, 0, GL.RGBA16F, w, h, 0, GL.RGBA, GL.FLOAT, IntPtr.Zero);
        // Allocates the mip chain now so the texture is complete under the mipmap filter; Draw
        // rebuilds the mips each frame after the resolve.
        GL.GenerateMipmap(GL.TEXTURE_2D);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, GL.LINEAR_MIPMAP_LINEAR);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, GL.LINEAR);
        // Clamping keeps bloom lookups at a screen edge from wrapping to the opposite side.
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, GL.CLAMP_TO_EDGE);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, GL.CLAMP_TO_EDGE);
        hdrFbo = FboForTexture(hdrTex);
    }

    /// <summary>
    /// Attaches level 0 of a texture as the color target of a new framebuffer, throws if it is
    /// incomplete, and leaves the default framebuffer bound.
    /// </summary>
    public uint FboForTexture(uint tex) {
        uint f;
        GL.GenFramebuffers(1, out f);
        GL.BindFramebuffer(GL.FRAMEBUFFER, f);
        GL.FramebufferTexture2D(GL.FRAMEBUFFER, GL.COLOR_ATTACHMENT0, GL.TEXTURE_2D, tex, 0);
        if (GL.CheckFramebufferStatus(GL.FRAMEBUFFER) != GL.FRAMEBUFFER_COMPLETE) throw new Exception("output framebuffer incomplete");
        GL.BindFramebuffer(GL.FRAMEBUFFER, 0);
        return f;
    }

    /// <summary>
    /// Allocates an uninitialized texture with linear filtering and no mipmaps. The non-mipmap min
    /// filter keeps it complete with only level 0, so it can back an output framebuffer from
    /// FboForTexture. It is left bound.
    /// </summary>
    public static uint MakeTexture(int w, int h, uint ifmt, uint fmt, uint type) {
        uint t; GL.GenTextures(1, out t);
        GL.BindTexture(GL.TEXTURE_2D, t);
        GL.TexImage2D(GL.TEXTURE_2D, 0, (int)ifmt, w, h, 0, fmt, type, IntPtr.Zero);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, GL.LINEAR);
        GL.TexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, GL.LINEAR);
        return t;
    }

    // packed per-instance attributes
    private float[][] inst = new float[Choreo.KINDS][];
    /// <summary>
    /// Count of instances packed into inst[k] for the current view; reset at the start of each
    /// DrawView.
    /// </summary>
    private int[] instN = new int[Choreo.KINDS];

    // one frame: the same 3D layout rendered from each viewport's own camera,
    // then a post pass that lands it in `target` at (w,h) - mapped for its color space
    public void Draw(int w, int h, List<Rectangle> vps, double t, uint target, float scale,
                     bool hdr, bool flipY) {
        // Internal resolution is the output size times scale, at least 2×2: w 1920 at scale 0.5
        // gives rw 960. The post pass stretches it back to w×h through linear sampling.
        int rw = Math.Max(2, (int)(w * scale)), rh = Math.Max(2, (int)(h * scale));
        EnsureTargets(rw, rh);
        GL.BindFramebuffer(GL.FRAMEBUFFER, msFbo);
        GL.Viewport(0, 0, rw, rh);
        // The clear runs before the scissor test is enabled, so it covers the whole target rather
        // than one viewport.
        GL.ClearColor(0, 0, 0, 1); GL.Clear(GL.COLOR_BUFFER_BIT | GL.DEPTH_BUFFER_BIT);
        GL.Enable(GL.SCISSOR_TEST);
        foreach (var vp in vps) {
            // Each edge is scaled on its own, so viewports that share an edge meet on the same
            // pixel. X 1920 with Width 1920 at scale 0.5 spans 960 to 1920, and a left neighbor's
            // right edge at 1920 also lands on 960. The scissor keeps each view inside its
            // rectangle.
            int vx = (int)(vp.X * scale), vy = (int)(vp.Y * scale),
                vx2 = (int)((vp.X + vp.Width) * scale), vy2 = (int)((vp.Y + vp.Height) * scale);
            GL.Viewport(vx, vy, vx2 - vx, vy2 - vy); GL.Scissor(vx, vy, vx2 - vx, vy2 - vy);
            DrawView(vx, vy, vx2 - vx, vy2 - vy, t);
        }
        GL.Disable(GL.SCISSOR_TEST);
        GL.BindFramebuffer(GL.READ_FRAMEBUFFER, msFbo);
        GL.BindFramebuffer(GL.DRAW_FRAMEBUFFER, hdrFbo);
        // Resolves the multisampled image into hdrTex; source and destination rectangles are the
        // same size, as a multisample blit requires.
        GL.BlitFramebuffer(0, 0, rw, rh, 0, 0, rw, rh, GL.COLOR_BUFFER_BIT, 0x2600);
        GL.ActiveTexture(0x84C0);
        GL.BindTexture(GL.TEXTURE_2D, hdrTex);
        // Mips are rebuilt from the fresh frame because the post shader reads bloom from levels 3
        // to 6.
        GL.GenerateMipmap(GL.TEXTURE_2D);
        GL.BindFramebuffer(GL.FRAMEBUFFER, target);
        GL.Viewport(0, 0, w, h);
        GL.Disable(GL.DEPTH_TEST);
        GL.UseProgram(postProg);
        GL.Uniform1i(U(postProg, "hdr"), 0);
        GL.Uniform2f(U(postProg, "outRes"), w, h);
        GL.Uniform1i(U(postProg, "sdr"), hdr ? 0 : 1);
        GL.Uniform1i(U(postProg, "flipY"), flipY ? 1 : 0);
        GL.Uniform1f(U(postProg, "peak"), PeakNits);
        GL.Uniform1f(U(postProg, "sat"), 1.22f);
        // Bloom pulses on the same curve as the objects' kick. The 14th power stays near 0 most of
        // the time and spikes to 1 once every 2/0.9 ≈ 2.22 s, so bloomAmt runs from 0.07 to 0.12.
        GL.Uniform1f(U(postProg, "bloomAmt"), 0.07f + 0.05f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * Math.PI * 0.9), 14));
        GL.BindVertexArray(bgVao);
        // Full-screen triangle through the post program into target.
        GL.DrawArrays(GL.TRIANGLES, 0, 3);
        GL.BindVertexArray(0);
    }

    /// <summary>
    /// Renders one viewport in five steps: it finds or creates a Choreo for the viewport's shape
    /// and draws the background. It then builds the camera, culls and packs posed objects per kind,
    /// and issues one instanced draw per kind that has any.
    /// </summary>
    private void DrawView(int ox, int oy, int w, int h, double t) {
        float aspect = (float)w / Math.Max(1, h);
        // The key packs the aspect to three decimals with the height in 8-pixel steps, capped at
        // 999: 1920×1080 gives 1778 × 1000 + 135 = 1778135.
        int ckey = (int)Math.Round(aspect * 1000f) * 1000 + Math.Min(999, h / 8);
        Choreo ch;
        if (!choreos.TryGetValue(ckey, out ch)) { ch = new Choreo(aspect, st); choreos[ckey] = ch; }
        float[] pal = ch.Palette(t);
        Pose[] pose;
        float swoop;
        int n = ch.Evaluate(t, out pose, out swoop);

        // background for this viewport
        GL.Disable(GL.DEPTH_TEST);
        // The background is drawn with the depth test off, which also writes no depth, so objects
        // drawn afterwards are never hidden by it.
        GL.UseProgram(bgProg);
        GL.Uniform2f(U(bgProg, "res"), w, h);
        GL.Uniform2f(U(bgProg, "off"), ox, oy);
        // Time wraps at 10000 s before the float conversion so shader animation keeps precision
        // over long runs.
        GL.Uniform1f(U(bgProg, "T"), (float)(t % 10000.0));
        GL.Uniform3f(U(bgProg, "c0"), pal[0], pal[1], pal[2]);
        GL.Uniform3f(U(bgProg, "c1"), pal[3], pal[4], pal[5]);
        GL.Uniform3f(U(bgProg, "c2"), pal[6], pal[7], pal[8]);
        GL.BindVertexArray(bgVao);
        GL.DrawArrays(GL.TRIANGLES, 0, 3);

        // camera
        float ct = (float)t;
        const float camD = Choreo.CAM_D;
        // Swoop pushes the eye sideways and back. With swoop 0 the eye sits at (0, 0, camD)
        // looking at the origin.
        V3 eye = new V3(1.1f * swoop * (float)Math.Sin(ct * 0.23), 0.6f * swoop * (float)Math.Sin(ct * 0.17 + 1.0), camD + 0.30f * swoop);
        float[] view = M4.LookAt(eye, new V3(0, 0, 0), new V3(0, 1, 0));
        // tan(fov/2) = 1/camD, so at distance camD the view spans one unit either side of center
        // along the axis fov measures; camD 3 gives about 36.9°.
        float fov = 2f * (float)Math.Atan(1.0 / camD);
        float[] proj = M4.Perspective(fov, aspect, 0.1f, 30f);
        // The combined view-projection is used only on the CPU for culling; the shader receives
        // view and proj separately.
        float[] vp = M4.Mul(proj, view);

        for (int k = 0; k < Choreo.KINDS; k++) instN[k] = 0;
        for (int i = 0; i < n; i++) {
            Pose pp = pose[i];
            // Objects scaled below 0.001 are skipped and take no instance slot.
            if (pp.S < 0.001f) continue;
            int kd = ch.Kind[i];
            // obj is the uniform scale baked into the instance matrix: pose scale times the kind's
            // size.
            float obj = pp.S * ch.KindSize(kd);
            // per-object frustum cull in clip space, margin from the object's own size
            float rx = vp[0]*pp.P.X + vp[4]*pp.P.Y + vp[8]*pp.P.Z + vp[12];
            float ry = vp[1]*pp.P.X + vp[5]*pp.P.Y + vp[9]*pp.P.Z + vp[13];
            float rw = vp[3]*pp.P.X + vp[7]*pp.P.Y + vp[11]*pp.P.Z + vp[15];
            // Centers with clip w below 0.15 are dropped, which also keeps the divisions below
            // away from tiny or negative w.
            if (rw < 0.15f) continue;
            // The margin grows with object size and shrinks with distance: obj 0.5 at rw = camD
            // gives limitY = 1 + 2.6·0.5·1.6 = 3.08. limitX divides that extra 2.08 by aspect,
            // since NDC x covers aspect times more world width.
            float limitX = 1f + 2.6f * obj * 1.6f / rw * camD / aspect;
            float limitY = 1f + 2.6f * obj * 1.6f / rw * camD;
            if (Math.Abs(rx / rw) > limitX || Math.Abs(ry / rw) > limitY) continue;
            // Doubles the buffer when the next 20-float record would not fit: 64 instances fill
            // 1280 floats, and the 65th grows it to 2560.
            if (inst[kd].Length < (instN[kd] + 1) * 20) Array.Resize(ref inst[kd], inst[kd].Length * 2);
            float[] a = inst[kd];
            int o = instN[kd] * 20;
            // scaled rotation, written straight into the per-instance buffer
            Q q = pp.R;
            // Rotation matrix of the quaternion scaled by obj, written column by column (elements
            // 0-3, 4-7, 8-11) to match mat4(i0, i1, i2, i3) in the vertex shader. Elements 12-15
            // hold the translation column.
            float xx2 = q.X*q.X, yy2 = q.Y*q.Y, zz2 = q.Z*q.Z, xy = q.X*q.Y, xz = q.X*q.Z, yz = q.Y*q.Z;
            float wx = q.W*q.X, wy = q.W*q.Y, wz = q.W*q.Z;
            a[o+0] = (1-2*(yy2+zz2))*obj; a[o+1] = 2*(xy+wz)*obj;       a[o+ 2] = 2*(xz-wy)*obj;       a[o+ 3] = 0;
            a[o+4] = 2*(xy-wz)*obj;       a[o+5] = (1-2*(xx2+zz2))*obj; a[o+ 6] = 2*(yz+wx)*obj;       a[o+ 7] = 0;
            a[o+8] = 2*(xz+wy)*obj;       a[o+9] = 2*(yz-wx)*obj;       a[o+10] = (1-2*(xx2+yy2))*obj; a[o+11] = 0;
            a[o+12] = pp.P.X; a[o+13] = pp.P.Y; a[o+14] = pp.P.Z; a[o+15] = 1;
            // The per-object hue offset steps by 0.618 and wraps, so index 1 gives 0.618, 2 gives
            // 0.236 and 3 gives 0.854, spreading neighbors apart.
            a[o+16] = (i * 0.618f) % 1f;
            // Glow lands in i4.y, which the shaders read as v_w to brighten lights and emissive
            // parts.
            a[o+17] = pp.Glow;
            a[o+18] = 0; a[o+19] = 0;
            instN[kd]++;
        }

        GL.Enable(GL.DEPTH_TEST);
        GL.DepthFunc(GL.LEQUAL);
        GL.UseProgram(objProg);
        GL.UniformMatrix4fv(U(objProg, "view"), 1, false, view);
        GL.UniformMatrix4fv(U(objProg, "proj"), 1, false, proj);
        GL.Uniform1f(U(objProg, "T"), (float)(t % 10000.0));
        // kick peaks at 0.35 in step with the bloom pulse in Draw.
        GL.Uniform1f(U(objProg, "kick"), 0.35f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * Math.PI * 0.9), 14));
        GL.Uniform1f(U(objProg, "camD"), camD);
        GL.Uniform3f(U(objProg, "c0"), pal[0], pal[1], pal[2]);
        GL.Uniform3f(U(objProg, "c1"), pal[3], pal[4], pal[5]);
        GL.Uniform3f(U(objProg, "c2"), pal[6], pal[7], pal[8]);
        // hot is the second palette color at 4×, used for kind 0's emissive material.
        GL.Uniform3f(U(objProg, "hot"), pal[3]*4, pal[4]*4, pal[5]*4);
        GL.Uniform1i(U(objProg, "baseTex"), 0);
        // Sampler units 0 and 1 match the units each mesh's Base and Rm textures are bound to
        // below.
        GL.Uniform1i(U(objProg, "rmTex"), 1);
        for (int k = 0; k < Choreo.KINDS; k++) {
            if (instN[k] == 0) continue;
            Mesh m = meshes[k];
            GL.BindVertexArray(m.Vao);
            GL.BindBuffer(GL.ARRAY_BUFFER, m.Ibo);
            // Instance data is copied into the mesh's Ibo as a fresh STREAM_DRAW allocation sized
            // to this view's instances; the array is pinned only for the copy.
            var gh = GCHandle.Alloc(inst[k], GCHandleType.Pinned);
            GL.BufferData(GL.ARRAY_BUFFER, new IntPtr(instN[k] * 80), gh.AddrOfPinnedObject(), GL.STREAM_DRAW);
            gh.Free();
            GL.ActiveTexture(0x84C0);
            GL.BindTexture(GL.TEXTURE_2D, m.Base);
            GL.ActiveTexture(0x84C1);
            GL.BindTexture(GL.TEXTURE_2D, m.Rm);
            GL.ActiveTexture(0x84C0);
            GL.Uniform1i(U(objProg, "kind"), k);
            GL.Uniform1f(U(objProg, "norm"), m.Norm);
            // Draws m.Verts vertices for each of instN[k] instances; the VAO supplies per-vertex
            // data from Vbo and per-instance matrices from Ibo.
            GL.DrawArraysInstanced(GL.TRIANGLES, 0, m.Verts, instN[k]);
        }
        GL.BindVertexArray(0);
    }

    /// <summary>
    /// Reads w×h pixels from fbo as 8-bit BGRA, which matches the in-memory order of a 32bpp ARGB
    /// Bitmap. Pack alignment 1 keeps the rows tightly packed.
    /// </summary>
    public Bitmap ReadBack(uint fbo, int w, int h) {
        GL.BindFramebuffer(GL.READ_FRAMEBUFFER, fbo);
        GL.PixelStorei(GL.PACK_ALIGNMENT, 1);
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                              System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        GL.ReadPixels(0, 0, w, h, GL.BGRA, GL.UNSIGNED_BYTE, bd.Scan0);
        bmp.UnlockBits(bd);
        // Rotating 180° and then mirroring horizontally amounts to a vertical flip.
        bmp.RotateFlip(RotateFlipType.Rotate180FlipX);   // GL is bottom-up
        return bmp;
    }
}
}
