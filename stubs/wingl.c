/* Stand-in, not part of the saver: the few Windows functions SpookySaver calls to make and use its
 * OpenGL context and to reach the preview's window (user32 GetDC, IsWindow, GetClientRect; gdi32
 * ChoosePixelFormat, SetPixelFormat, SwapBuffers; opengl32 wglCreateContext, wglMakeCurrent,
 * wglGetProcAddress), written over GLX and Xlib so that the saver runs under Mono on X11. There a
 * Form's Handle is its X11 window id, so the window id serves as the device context, and the
 * context takes that window's visual. Built and mapped off Windows only (stubs.targets,
 * SpookySaver.exe.config).
 * Debian 12's Mesa llvmpipe can stall for seconds on anisotropic texture sampling, so the context is
 * made without that extension (unless MESA_EXTENSION_OVERRIDE is set already): Renderer's request
 * for 8x anisotropy is then refused, and its textures filter trilinearly. */
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

static Display *dpy;

static Display *display(void) {
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int quiet(Display *d, XErrorEvent *e) { return 0; }

/* A window id that is gone raises BadWindow, on which Xlib's default handler would end the process. */
static int attributes(void *hwnd, XWindowAttributes *wa) {
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(quiet);
    int ok = display() && XGetWindowAttributes(dpy, (Window)hwnd, wa);
    XSetErrorHandler(old);
    return ok;
}

void *GetDC(void *hwnd) { return hwnd; }

int IsWindow(void *hwnd) { XWindowAttributes wa; return attributes(hwnd, &wa); }

typedef struct { int left, top, right, bottom; } RECT;

int GetClientRect(void *hwnd, RECT *r) {
    XWindowAttributes wa;
    if (!attributes(hwnd, &wa)) return 0;
    r->left = r->top = 0; r->right = wa.width; r->bottom = wa.height;
    return 1;
}

int ChoosePixelFormat(void *hdc, const void *pfd) { return 1; }

int SetPixelFormat(void *hdc, int format, const void *pfd) { return 1; }

void *wglCreateContext(void *hdc) {
    XWindowAttributes wa; XVisualInfo tmpl, *vi; int n; GLXContext ctx;
    if (!attributes(hdc, &wa)) return NULL;
    tmpl.visualid = XVisualIDFromVisual(wa.visual);
    if (!(vi = XGetVisualInfo(dpy, VisualIDMask, &tmpl, &n))) return NULL;
    setenv("MESA_EXTENSION_OVERRIDE", "-GL_EXT_texture_filter_anisotropic -GL_ARB_texture_filter_anisotropic", 0);
    ctx = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return ctx;
}

int wglMakeCurrent(void *hdc, void *hglrc) { return glXMakeCurrent(display(), (Window)hdc, (GLXContext)hglrc); }

int SwapBuffers(void *hdc) { glXSwapBuffers(display(), (Window)hdc); return 1; }

void *wglGetProcAddress(const char *name) { return (void *)glXGetProcAddressARB((const GLubyte *)name); }
