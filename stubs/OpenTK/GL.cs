// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL4 (only the members Rentator calls): GL entry
// points resolved by name through the IBindingsContext given to GL.LoadBindings (GLFW's
// glfwGetProcAddress), called through unmanaged function pointers. Enum values are OpenGL's.
using System.Runtime.InteropServices;
using System.Text;

namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// OpenGL 3.3 core calls in OpenTK's shapes: names are ints, enums are typed, strings are UTF-8.
/// Each entry point is looked up on first use and cached.
/// </summary>
public static unsafe class GL
{
    private const int InfoLogLength = 0x8B84;
    private static IBindingsContext? _context;
    private static readonly Dictionary<string, IntPtr> EntryPoints = new(StringComparer.Ordinal);

    /// <summary>
    /// Only stores the context and empties the address cache; each function's address is fetched
    /// later, at its first call. OpenTK's LoadBindings instead fetches every entry point during
    /// this call.
    /// </summary>
    public static void LoadBindings(IBindingsContext context)
    {
        lock (EntryPoints)
        {
            _context = context;
            EntryPoints.Clear();
        }
    }

    /// <summary>
    /// glfwGetProcAddress needs a current context. A function first called on a thread with no
    /// current context therefore gets a zero address and throws EntryPointNotFoundException. The
    /// lock lets several threads share the one cache.
    /// </summary>
    private static IntPtr P(string name)
    {
        lock (EntryPoints)
        {
            if (EntryPoints.TryGetValue(name, out var address))
                return address;
            if (_context == null)
                throw new InvalidOperationException("GL.LoadBindings must be called before OpenGL functions.");
            address = _context.GetProcAddress(name);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException($"OpenGL function {name} is not available.");
            EntryPoints[name] = address;
            return address;
        }
    }

    public static void ActiveTexture(TextureUnit texture) => ((delegate* unmanaged<int, void>)P("glActiveTexture"))((int)texture);
    public static void AttachShader(int program, int shader) => ((delegate* unmanaged<int, int, void>)P("glAttachShader"))(program, shader);
    public static void BindBuffer(BufferTarget target, int buffer) => ((delegate* unmanaged<int, int, void>)P("glBindBuffer"))((int)target, buffer);
    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) => ((delegate* unmanaged<int, int, void>)P("glBindFramebuffer"))((int)target, framebuffer);
    public static void BindTexture(TextureTarget target, int texture) => ((delegate* unmanaged<int, int, void>)P("glBindTexture"))((int)target, texture);
    public static void BindVertexArray(int array) => ((delegate* unmanaged<int, void>)P("glBindVertexArray"))(array);

    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : unmanaged
    {
        fixed (T* pointer = data)
            ((delegate* unmanaged<int, IntPtr, void*, int, void>)P("glBufferData"))((int)target, size, pointer, (int)usage);
    }

    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => (FramebufferErrorCode)((delegate* unmanaged<int, int>)P("glCheckFramebufferStatus"))((int)target);
    public static void Clear(ClearBufferMask mask) => ((delegate* unmanaged<int, void>)P("glClear"))((int)mask);
    public static void ClearColor(float red, float green, float blue, float alpha) => ((delegate* unmanaged<float, float, float, float, void>)P("glClearColor"))(red, green, blue, alpha);
    public static void CompileShader(int shader) => ((delegate* unmanaged<int, void>)P("glCompileShader"))(shader);
    public static int CreateProgram() => ((delegate* unmanaged<int>)P("glCreateProgram"))();
    public static int CreateShader(ShaderType type) => ((delegate* unmanaged<int, int>)P("glCreateShader"))((int)type);
    public static void DeleteBuffer(int buffer) => DeleteNames("glDeleteBuffers", buffer);
    public static void DeleteFramebuffer(int framebuffer) => DeleteNames("glDeleteFramebuffers", framebuffer);
    public static void DeleteProgram(int program) => ((delegate* unmanaged<int, void>)P("glDeleteProgram"))(program);
    public static void DeleteShader(int shader) => ((delegate* unmanaged<int, void>)P("glDeleteShader"))(shader);
    public static void DeleteTexture(int texture) => DeleteNames("glDeleteTextures", texture);
    public static void DeleteVertexArray(int array) => DeleteNames("glDeleteVertexArrays", array);
    public static void Disable(EnableCap cap) => ((delegate* unmanaged<int, void>)P("glDisable"))((int)cap);
    public static void DrawArrays(PrimitiveType mode, int first, int count) => ((delegate* unmanaged<int, int, int, void>)P("glDrawArrays"))((int)mode, first, count);
    public static void EnableVertexAttribArray(int index) => ((delegate* unmanaged<int, void>)P("glEnableVertexAttribArray"))(index);

    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) =>
        ((delegate* unmanaged<int, int, int, int, int, void>)P("glFramebufferTexture2D"))((int)target, (int)attachment, (int)textarget, texture, level);

    public static int GenBuffer() => GenName("glGenBuffers");
    public static int GenFramebuffer() => GenName("glGenFramebuffers");
    public static int GenTexture() => GenName("glGenTextures");
    public static int GenVertexArray() => GenName("glGenVertexArrays");

    public static void GetProgram(int program, GetProgramParameterName name, out int value) => value = GetInteger("glGetProgramiv", program, (int)name);
    public static string GetProgramInfoLog(int program) => ReadInfoLog("glGetProgramInfoLog", program, GetInteger("glGetProgramiv", program, InfoLogLength));
    public static void GetShader(int shader, ShaderParameter name, out int value) => value = GetInteger("glGetShaderiv", shader, (int)name);
    public static string GetShaderInfoLog(int shader) => ReadInfoLog("glGetShaderInfoLog", shader, GetInteger("glGetShaderiv", shader, InfoLogLength));

    public static int GetUniformLocation(int program, string name)
    {
        var bytes = Utf8Z(name);
        fixed (byte* pointer = bytes)
            return ((delegate* unmanaged<int, byte*, int>)P("glGetUniformLocation"))(program, pointer);
    }

    public static void LinkProgram(int program) => ((delegate* unmanaged<int, void>)P("glLinkProgram"))(program);
    public static void PixelStore(PixelStoreParameter name, int value) => ((delegate* unmanaged<int, int, void>)P("glPixelStorei"))((int)name, value);

    public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : unmanaged
    {
        fixed (T* pointer = pixels)
            ((delegate* unmanaged<int, int, int, int, int, int, void*, void>)P("glReadPixels"))(x, y, width, height, (int)format, (int)type, pointer);
    }

    public static void ShaderSource(int shader, string source)
    {
        var bytes = Encoding.UTF8.GetBytes(source);
        var length = bytes.Length;
        fixed (byte* pointer = bytes)
        {
            var strings = pointer;
            ((delegate* unmanaged<int, int, byte**, int*, void>)P("glShaderSource"))(shader, 1, &strings, &length);
        }
    }

    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) =>
        ((delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void>)P("glTexImage2D"))((int)target, level, (int)internalformat, width, height, border, (int)format, (int)type, (void*)pixels);

    public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, T[] pixels) where T : unmanaged
    {
        fixed (T* pointer = pixels)
            TexImage2D(target, level, internalformat, width, height, border, format, type, (IntPtr)pointer);
    }

    /// <summary>
    /// Takes only an int value. OpenTK also has float and array overloads, so filter and wrap enum
    /// values must be cast to int to be passed here.
    /// </summary>
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) => ((delegate* unmanaged<int, int, int, void>)P("glTexParameteri"))((int)target, (int)name, value);
    public static void Uniform1(int location, float v0) => ((delegate* unmanaged<int, float, void>)P("glUniform1f"))(location, v0);
    public static void Uniform1(int location, int v0) => ((delegate* unmanaged<int, int, void>)P("glUniform1i"))(location, v0);
    public static void Uniform2(int location, float v0, float v1) => ((delegate* unmanaged<int, float, float, void>)P("glUniform2f"))(location, v0, v1);
    public static void Uniform3(int location, float v0, float v1, float v2) => ((delegate* unmanaged<int, float, float, float, void>)P("glUniform3f"))(location, v0, v1, v2);
    public static void Uniform4(int location, float v0, float v1, float v2, float v3) => ((delegate* unmanaged<int, float, float, float, float, void>)P("glUniform4f"))(location, v0, v1, v2, v3);
    public static void UseProgram(int program) => ((delegate* unmanaged<int, void>)P("glUseProgram"))(program);

    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) =>
        ((delegate* unmanaged<int, int, int, byte, int, void*, void>)P("glVertexAttribPointer"))(index, size, (int)type, normalized ? (byte)1 : (byte)0, stride, (void*)offset);

    public static void Viewport(int x, int y, int width, int height) => ((delegate* unmanaged<int, int, int, int, void>)P("glViewport"))(x, y, width, height);

    private static int GenName(string function)
    {
        int name;
        ((delegate* unmanaged<int, int*, void>)P(function))(1, &name);
        return name;
    }

    private static int GetInteger(string function, int name, int parameter)
    {
        int value;
        ((delegate* unmanaged<int, int, int*, void>)P(function))(name, parameter, &value);
        return value;
    }

    private static void DeleteNames(string function, int name) => ((delegate* unmanaged<int, int*, void>)P(function))(1, &name);

    private static string ReadInfoLog(string function, int name, int length)
    {
        if (length <= 0)
            return "";
        var buffer = new byte[length];
        int written;
        fixed (byte* pointer = buffer)
            ((delegate* unmanaged<int, int, int*, byte*, void>)P(function))(name, length, &written, pointer);
        return Encoding.UTF8.GetString(buffer, 0, Math.Clamp(written, 0, length));
    }

    private static byte[] Utf8Z(string text)
    {
        var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text, bytes);
        return bytes;
    }
}
