/*
 * Binds the OpenGL functions the renderer calls at run time rather than by static import. Each
 * public static delegate field is named after its GL function without the gl prefix. LoadAll finds
 * every such field by reflection and fills it with a delegate over the driver's function pointer.
 * The constants are plain GL enum values passed straight to those delegates. Until LoadAll has
 * run, every entry point field is null, so the order is: create the context, make it current, call
 * LoadAll, then draw.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SpookySaver {
// ------------------------------------------------------------ OpenGL 3.3 binding

/// <summary>
/// The OpenGL constants and entry points Renderer uses, named without the GL_ and gl prefixes.
/// Every entry point is a delegate field that LoadAll fills once a context is current.
/// </summary>
internal static class GL {
    /// <summary>
    /// These are int constants whose values fit in a uint, so they convert implicitly to the uint
    /// parameters most delegates take and callers need no cast.
    /// </summary>
    public const int TRIANGLES = 0x0004, LEQUAL = 0x0203, DEPTH_BUFFER_BIT = 0x0100, COLOR_BUFFER_BIT = 0x4000,
        DEPTH_TEST = 0x0B71, SCISSOR_TEST = 0x0C11, PACK_ALIGNMENT = 0x0D05, TEXTURE_2D = 0x0DE1,
        UNSIGNED_BYTE = 0x1401, FLOAT = 0x1406, RGBA = 0x1908, BGRA = 0x80E1, RGBA16F = 0x881A,
        LINEAR = 0x2601, LINEAR_MIPMAP_LINEAR = 0x2703, TEXTURE_MAG_FILTER = 0x2800, TEXTURE_MIN_FILTER = 0x2801,
        TEXTURE_WRAP_S = 0x2802, TEXTURE_WRAP_T = 0x2803, REPEAT = 0x2901, CLAMP_TO_EDGE = 0x812F,
        TEXTURE_MAX_ANISOTROPY = 0x84FE, ARRAY_BUFFER = 0x8892, STREAM_DRAW = 0x88E0, STATIC_DRAW = 0x88E4,
        READ_FRAMEBUFFER = 0x8CA8, DRAW_FRAMEBUFFER = 0x8CA9, FRAMEBUFFER_COMPLETE = 0x8CD5,
        COLOR_ATTACHMENT0 = 0x8CE0, DEPTH_ATTACHMENT = 0x8D00, FRAMEBUFFER = 0x8D40, RENDERBUFFER = 0x8D41;

    /// <summary>
    /// Each delegate type stands for one C signature and is shared by every entry point with that
    /// shape. With no calling-convention attribute they use the platform default, which on Windows
    /// is the stdcall that GL functions use.
    /// </summary>
    public delegate uint UintFn();
    public delegate uint UintFnU(uint a);
    public delegate void FnU(uint a);
    public delegate void FnUU(uint a, uint b);
    public delegate void FnUUUU(uint a, uint b, uint c, uint d);
    public delegate void FnIIII(int a, int b, int c, int d);
    /// <summary>
    /// A single out uint receives the name, so n has to be 1 and each call makes one object.
    /// </summary>
    public delegate void GenFn(int n, out uint name);
    /// <summary>
    /// As with GenFn, only one uint is passed by reference, so n has to be 1.
    /// </summary>
    public delegate void DeleteFn(int n, ref uint name);
    public delegate void GetivFn(uint obj, uint pname, out int value);
    /// <summary>
    /// GL writes up to max characters into the builder, so max must not exceed the builder's
    /// capacity.
    /// </summary>
    public delegate void InfoLogFn(uint obj, int max, out int len, StringBuilder log);
    public delegate void ShaderSourceFn(uint sh, int count, string[] src, int[] lengths);
    public delegate int UniformLocationFn(uint prog, string name);
    public delegate void TexImage2DFn(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, IntPtr data);
    public delegate void TexParameteriFn(uint target, uint pname, int value);
    public delegate void TexParameterfFn(uint target, uint pname, float value);
    public delegate void BufferDataFn(uint target, IntPtr size, IntPtr data, uint usage);
    /// <summary>
    /// GLboolean is one byte, so the bool is marshalled as I1 rather than as the default four-byte
    /// Win32 BOOL.
    /// </summary>
    public delegate void AttribPointerFn(uint index, int size, uint type, [MarshalAs(UnmanagedType.I1)] bool norm, int stride, IntPtr offset);
    public delegate void GetIntegervFn(uint pname, out int value);
    public delegate void StorageMultisampleFn(uint target, int samples, uint ifmt, int w, int h);
    public delegate void FramebufferTexture2DFn(uint target, uint attach, uint textarget, uint tex, int level);
    public delegate void ClearColorFn(float r, float g, float b, float a);
    public delegate void BlitFn(int sx0, int sy0, int sx1, int sy1, int dx0, int dy0, int dx1, int dy1, uint mask, uint filter);
    public delegate void Uniform1iFn(int loc, int v);
    public delegate void Uniform1fFn(int loc, float v);
    public delegate void Uniform2fFn(int loc, float x, float y);
    public delegate void Uniform3fFn(int loc, float x, float y, float z);
    public delegate void UniformMatrixFn(int loc, int count, [MarshalAs(UnmanagedType.I1)] bool transpose, float[] m);
    public delegate void DrawArraysFn(uint mode, int first, int count);
    public delegate void DrawInstancedFn(uint mode, int first, int count, int instances);
    public delegate void PixelStoreiFn(uint pname, int value);
    public delegate void ReadPixelsFn(int x, int y, int w, int h, uint fmt, uint type, IntPtr data);

    /// <summary>
    /// A field's name is its lookup key. Renaming a field breaks loading, and giving it a delegate
    /// type whose parameters differ from the GL function's breaks the call.
    /// </summary>
    public static UintFn CreateProgram;
    public static UintFnU CreateShader, CheckFramebufferStatus;
    public static FnU CompileShader, LinkProgram, UseProgram, BindVertexArray, EnableVertexAttribArray, GenerateMipmap,
        ActiveTexture, Enable, Disable, DepthFunc, Clear;
    public static FnUU AttachShader, BindBuffer, BindFramebuffer, BindRenderbuffer, BindTexture, VertexAttribDivisor;
    public static FnUUUU FramebufferRenderbuffer;
    public static FnIIII Viewport, Scissor;
    public static GenFn GenTextures, GenVertexArrays, GenBuffers, GenRenderbuffers, GenFramebuffers;
    public static DeleteFn DeleteTextures, DeleteRenderbuffers, DeleteFramebuffers;
    public static GetivFn GetShaderiv, GetProgramiv;
    public static InfoLogFn GetShaderInfoLog, GetProgramInfoLog;
    public static ShaderSourceFn ShaderSource;
    public static UniformLocationFn GetUniformLocation;
    public static TexImage2DFn TexImage2D;
    public static TexParameteriFn TexParameteri;
    public static TexParameterfFn TexParameterf;
    public static BufferDataFn BufferData;
    public static AttribPointerFn VertexAttribPointer;
    public static GetIntegervFn GetIntegerv;
    public static StorageMultisampleFn RenderbufferStorageMultisample;
    public static FramebufferTexture2DFn FramebufferTexture2D;
    public static ClearColorFn ClearColor;
    public static BlitFn BlitFramebuffer;
    public static Uniform1iFn Uniform1i;
    public static Uniform1fFn Uniform1f;
    public static Uniform2fFn Uniform2f;
    public static Uniform3fFn Uniform3f;
    public static UniformMatrixFn UniformMatrix4fv;
    public static DrawArraysFn DrawArrays;
    public static DrawInstancedFn DrawArraysInstanced;
    public static PixelStoreiFn PixelStorei;
    public static ReadPixelsFn ReadPixels;

    [DllImport("opengl32.dll")] static extern IntPtr wglGetProcAddress(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll")] static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Needs a current context. wglGetProcAddress gives the functions after GL 1.1; for the GL 1.1
    /// ones Windows answers null (some drivers 1, 2, 3 or -1), and opengl32.dll exports them itself.
    /// </summary>
    public static void LoadAll() {
        foreach (FieldInfo f in typeof(GL).GetFields(BindingFlags.Public | BindingFlags.Static)) {
            // GetFields also returns the const ints above, since constants are static fields; this
            // check leaves them out.
            if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
            IntPtr p = wglGetProcAddress("gl" + f.Name);
            // The pointer is widened to long so the -1 case compares correctly in both 32-bit and
            // 64-bit processes.
            long v = p.ToInt64();
            // The wglGetProcAddress call has already loaded opengl32.dll, so GetModuleHandle finds
            // it without loading anything.
            if (v >= -1 && v <= 3) p = GetProcAddress(GetModuleHandle("opengl32.dll"), "gl" + f.Name);
            // If both lookups give null, GetDelegateForFunctionPointer throws. The fields before
            // this one stay filled and the rest stay null.
            f.SetValue(null, Marshal.GetDelegateForFunctionPointer(p, f.FieldType));
        }
    }
}
}
