// Stand-in for OpenTK 4's OpenTK.Windowing.{Common,Desktop,GraphicsLibraryFramework} (only the
// members Rentator calls): a GLFW window with an OpenGL context, through the system's libglfw.
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace OpenTK
{
    /// <summary>Resolves OpenGL entry points by name, as OpenTK's IBindingsContext.</summary>
    public interface IBindingsContext
    {
        IntPtr GetProcAddress(string procName);
    }
}

namespace OpenTK.Windowing.Common
{
    public enum ContextAPI
    {
        NoAPI = 0,
        OpenGLES = 1,
        OpenGL = 2
    }

    public enum ContextProfile
    {
        Any = 0,
        Compatability = 1,
        Core = 2
    }

    [Flags]
    public enum ContextFlags
    {
        Default = 0,
        Debug = 1,
        ForwardCompatible = 2
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Windowing.Common;
    using OpenTK.Windowing.GraphicsLibraryFramework;

    /// <summary>How a <see cref="NativeWindow"/> and its context are created (OpenTK's defaults).</summary>
    public sealed class NativeWindowSettings
    {
        public ContextAPI API { get; set; } = ContextAPI.OpenGL;
        public ContextProfile Profile { get; set; } = ContextProfile.Core;
        public Version APIVersion { get; set; } = new(3, 3);
        public ContextFlags Flags { get; set; } = ContextFlags.Default;
        public bool StartVisible { get; set; } = true;
        public bool StartFocused { get; set; } = true;
        public Vector2i ClientSize { get; set; } = new(640, 360);
        public string Title { get; set; } = "OpenTK Window";
    }

    /// <summary>The calling thread's hold on a window's OpenGL context.</summary>
    public sealed class GLFWGraphicsContext
    {
        /// <summary>Releases the context from the calling thread, so another thread can make it current.</summary>
        public void MakeNoneCurrent() => GLFW.MakeContextCurrent(IntPtr.Zero);
    }

    /// <summary>A GLFW window owning an OpenGL context; made current on the creating thread.</summary>
    public class NativeWindow : IDisposable
    {
        private IntPtr _handle;

        public GLFWGraphicsContext Context { get; } = new();

        public NativeWindow(NativeWindowSettings settings)
        {
            GLFW.EnsureInitialized();
            GLFW.DefaultWindowHints();
            GLFW.WindowHint(GLFW.ClientApi, settings.API switch
            {
                ContextAPI.OpenGL => GLFW.OpenGLApi,
                ContextAPI.OpenGLES => GLFW.OpenGLESApi,
                _ => GLFW.NoApi
            });
            GLFW.WindowHint(GLFW.ContextVersionMajor, settings.APIVersion.Major);
            GLFW.WindowHint(GLFW.ContextVersionMinor, settings.APIVersion.Minor);
            if (settings.API == ContextAPI.OpenGL)
            {
                GLFW.WindowHint(GLFW.OpenGLProfile, settings.Profile switch
                {
                    ContextProfile.Core => GLFW.OpenGLCoreProfile,
                    ContextProfile.Compatability => GLFW.OpenGLCompatProfile,
                    _ => GLFW.OpenGLAnyProfile
                });
                GLFW.WindowHint(GLFW.OpenGLForwardCompat, settings.Flags.HasFlag(ContextFlags.ForwardCompatible) ? 1 : 0);
                GLFW.WindowHint(GLFW.OpenGLDebugContext, settings.Flags.HasFlag(ContextFlags.Debug) ? 1 : 0);
            }

            GLFW.WindowHint(GLFW.Visible, settings.StartVisible ? 1 : 0);
            GLFW.WindowHint(GLFW.Focused, settings.StartFocused ? 1 : 0);
            _handle = GLFW.CreateWindow(settings.ClientSize.X, settings.ClientSize.Y, settings.Title);
            // Only makes the context current. OpenTK's NativeWindow by default also loads the
            // OpenGL bindings at this point, so users of this stub must call GL.LoadBindings
            // themselves, for example with a GLFWBindingsContext.
            MakeCurrent();
        }

        public void MakeCurrent()
        {
            ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
            GLFW.MakeContextCurrent(_handle);
        }

        public void Dispose()
        {
            if (_handle == IntPtr.Zero)
                return;
            GLFW.DestroyWindow(_handle);
            _handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    /// <summary>A GLFW call failed; the message is GLFW's own description.</summary>
    public sealed class GLFWException(string message) : Exception(message);

    /// <summary>Loads OpenGL entry points through glfwGetProcAddress (needs a current context).</summary>
    public sealed class GLFWBindingsContext : IBindingsContext
    {
        public IntPtr GetProcAddress(string procName) => GLFW.GetProcAddress(procName);
    }

    /// <summary>The few libglfw functions the window needs (GLFW 3.3 C API, constants from glfw3.h).</summary>
    internal static unsafe partial class GLFW
    {
        private const string Library = "glfw";
        public const int Focused = 0x00020001;
        public const int Visible = 0x00020004;
        public const int ClientApi = 0x00022001;
        public const int ContextVersionMajor = 0x00022002;
        public const int ContextVersionMinor = 0x00022003;
        public const int OpenGLForwardCompat = 0x00022006;
        public const int OpenGLDebugContext = 0x00022007;
        public const int OpenGLProfile = 0x00022008;
        public const int NoApi = 0;
        public const int OpenGLApi = 0x00030001;
        public const int OpenGLESApi = 0x00030002;
        public const int OpenGLAnyProfile = 0;
        public const int OpenGLCoreProfile = 0x00032001;
        public const int OpenGLCompatProfile = 0x00032002;

        private static readonly object Sync = new();
        private static bool _initialized;

        static GLFW()
        {
            // The library file is named differently per system; Debian's libglfw3 gives libglfw.so.3.
            NativeLibrary.SetDllImportResolver(typeof(GLFW).Assembly, (name, assembly, path) =>
            {
                if (name != Library)
                    return IntPtr.Zero;
                foreach (var candidate in new[] { "libglfw.so.3", "libglfw.so", "glfw3.dll", "libglfw.3.dylib" })
                {
                    if (NativeLibrary.TryLoad(candidate, assembly, path, out var handle))
                        return handle;
                }

                return IntPtr.Zero;
            });
        }

        /// <summary>
        /// OpenTK's GLFWProvider by default throws when GLFW is first initialized off the main
        /// thread. This stub makes no thread check and only guards glfwInit so that it runs once.
        /// </summary>
        public static void EnsureInitialized()
        {
            lock (Sync)
            {
                if (_initialized)
                    return;
                if (glfwInit() == 0)
                    throw new GLFWException($"glfwInit failed: {LastError()}");
                _initialized = true;
            }
        }

        public static void DefaultWindowHints() => glfwDefaultWindowHints();

        public static void WindowHint(int hint, int value) => glfwWindowHint(hint, value);

        public static IntPtr CreateWindow(int width, int height, string title)
        {
            var window = glfwCreateWindow(width, height, title, IntPtr.Zero, IntPtr.Zero);
            if (window == IntPtr.Zero)
                throw new GLFWException($"glfwCreateWindow failed: {LastError()}");
            return window;
        }

        public static void MakeContextCurrent(IntPtr window) => glfwMakeContextCurrent(window);

        public static void DestroyWindow(IntPtr window) => glfwDestroyWindow(window);

        public static IntPtr GetProcAddress(string procName) => glfwGetProcAddress(procName);

        /// <summary>
        /// Read only after glfwInit or glfwCreateWindow fails, so errors from the other GLFW calls
        /// here go unreported. OpenTK's default error callback throws a GLFWException for any GLFW
        /// error.
        /// </summary>
        private static string LastError()
        {
            byte* description;
            var code = glfwGetError(&description);
            return description == null ? $"GLFW error {code}" : Marshal.PtrToStringUTF8((IntPtr)description) ?? $"GLFW error {code}";
        }

        [LibraryImport(Library)] private static partial int glfwInit();
        [LibraryImport(Library)] private static partial void glfwDefaultWindowHints();
        [LibraryImport(Library)] private static partial void glfwWindowHint(int hint, int value);
        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] private static partial IntPtr glfwCreateWindow(int width, int height, string title, IntPtr monitor, IntPtr share);
        [LibraryImport(Library)] private static partial void glfwMakeContextCurrent(IntPtr window);
        [LibraryImport(Library)] private static partial void glfwDestroyWindow(IntPtr window);
        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] private static partial IntPtr glfwGetProcAddress(string procName);
        [LibraryImport(Library)] private static partial int glfwGetError(byte** description);
    }
}
