/*
 * Renders one frame of a GLSL transition shader offscreen and returns it as RGB bytes. A hidden
 * OpenGL 3.3 core window supplies the context, and the two input frames become textures. The
 * shader file is wrapped into a full fragment program and drawn over a full-screen quad into a
 * framebuffer, then read back. TryRender drives every step under one lock: it creates the context,
 * quad, framebuffer and textures on first use, and reallocates the target only when the size
 * changes. Compiled programs are cached per shader path and modification time, and uniforms the
 * wrapper does not set are filled from "// = value" comments in the shader source.
 */
using System.IO;
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using BufferTarget = OpenTK.Graphics.OpenGL4.BufferTarget;
using BufferUsageHint = OpenTK.Graphics.OpenGL4.BufferUsageHint;
using ShaderType = OpenTK.Graphics.OpenGL4.ShaderType;

namespace Rentator.Rendering.Preview;

internal sealed class GlslTransitionShaderFrameRenderer : IDisposable
{
    /// <summary>
    /// Maps the quad's clip-space corners to texture coordinates, e.g. aPosition (-1,-1) gives vUv
    /// (0,0) and (1,1) gives (1,1), so vUv spans the whole output with its origin at the
    /// bottom-left.
    /// </summary>
    private const string VertexShader = """
                                        #version 330 core
                                        layout(location = 0) in vec2 aPosition;
                                        out vec2 vUv;

                                        void main()
                                        {
                                            vUv = aPosition * 0.5 + 0.5;
                                            gl_Position = vec4(aPosition, 0.0, 1.0);
                                        }
                                        """;

    /// <summary>
    /// Captures a uniform declaration and an optional default written as a trailing comment; for
    /// example "uniform vec2 direction; // = vec2(1.0, -1.0)" yields type vec2, name direction and
    /// default "vec2(1.0, -1.0)". The default stops at a line break or semicolon, and types outside
    /// the seven listed are not matched.
    /// </summary>
    private static readonly Regex UniformPattern = new(
        @"uniform\s+(?<type>float|vec2|vec3|vec4|bool|int|sampler2D)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*;\s*(?://\s*=\s*(?<default>[^\r\n;]+))?",
        RegexOptions.Compiled);

    /// <summary>
    /// Serializes rendering and disposal, since every call shares one GL context and one set of GL
    /// objects.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps "&lt;full path&gt;|&lt;write-time ticks&gt;" keys to linked program ids; keys compare
    /// case-insensitively and programs stay here until Dispose.
    /// </summary>
    private readonly Dictionary<string, int> _programs = new(StringComparer.OrdinalIgnoreCase);

    private NativeWindow? _window;
    private int _vertexArray;
    private int _vertexBuffer;
    private int _framebuffer;
    private int _targetTexture;
    private int _fromTexture;
    private int _toTexture;
    private int _neutralTexture;
    private int _targetWidth;
    private int _targetHeight;
    private bool _bindingsLoaded;
    /// <summary>
    /// Once set, every later TryRender returns false immediately; nothing shown clears it.
    /// </summary>
    private bool _isUnavailable;

    public string LastError { get; private set; } = "";

    /// <summary>
    /// Returns true with width*height*3 RGB bytes in the same row order as the inputs, or false
    /// with pixels empty; invalid input returns false without touching GL and leaves LastError
    /// empty.
    /// </summary>
    public bool TryRender(GlslTransitionShaderRenderRequest request, out byte[] pixels)
    {
        pixels = Array.Empty<byte>();
        LastError = "";
        // Each input frame must hold exactly three bytes per pixel, e.g. a 4x2 request needs 24
        // bytes per frame.
        if (_isUnavailable ||
            request.Width <= 0 ||
            request.Height <= 0 ||
            request.FromFrame.Length != request.Width * request.Height * 3 ||
            request.ToFrame.Length != request.Width * request.Height * 3 ||
            !File.Exists(request.ShaderPath))
        {
            return false;
        }

        lock (_sync)
        {
            try
            {
                // Builds the context on the first call and reallocates the render target when
                // width or height differs from the last call; a framebuffer that cannot be
                // completed throws InvalidOperationException, which ends up in LastError.
                EnsureContext(request.Width, request.Height);
                if (_window == null)
                    return false;

                _window.MakeCurrent();
                var shaderSource = File.ReadAllText(request.ShaderPath);
                // The source is read on every call even when a cached program exists, because
                // ApplyDefaultUniforms parses it again after the program is bound.
                var program = GetOrCompileProgram(request.ShaderPath, shaderSource);
                if (program <= 0)
                    return false;

                // Both frames are re-uploaded on every call, replacing the previous texture
                // contents.
                UploadRgbFrame(_fromTexture, request.FromFrame, request.Width, request.Height);
                UploadRgbFrame(_toTexture, request.ToFrame, request.Width, request.Height);
                EnsureNeutralTexture();

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
                GL.Viewport(0, 0, request.Width, request.Height);
                // With blending off, the shader's output replaces the cleared black outright
                // instead of mixing with it.
                GL.Disable(EnableCap.Blend);
                GL.ClearColor(0f, 0f, 0f, 1f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                GL.UseProgram(program);
                // Units 0 and 1 hold the two frames; ApplyDefaultUniforms starts extra samplers at
                // unit 2 so they do not collide.
                BindTexture(program, "fromTexture", _fromTexture, 0);
                BindTexture(program, "toTexture", _toTexture, 1);
                // Progress is clamped, so 1.2 becomes 1 and -0.1 becomes 0; ratio for 1920x1080 is
                // about 1.778, and Math.Max keeps the divisor at least 1.
                SetUniform(program, "progress", (float)Math.Clamp(request.Progress, 0d, 1d));
                SetUniform(program, "ratio", request.Width / (float)Math.Max(1, request.Height));
                SetUniform(program, "resolution", request.Width, request.Height);
                SetUniform(program, "uWidth", (float)request.Width);
                SetUniform(program, "uHeight", (float)request.Height);
                // Runs after the built-in uniforms and skips progress, ratio and resolution, so
                // parsed defaults cannot overwrite those three.
                ApplyDefaultUniforms(program, shaderSource);

                GL.BindVertexArray(_vertexArray);
                // Four vertices as a triangle strip form two triangles covering the whole
                // viewport, so the fragment shader runs once per output pixel.
                GL.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
                GL.BindVertexArray(0);
                GL.UseProgram(0);

                // Reads from the framebuffer bound above, so it must stay bound until here.
                pixels = ReadRgbFramebuffer(request.Width, request.Height);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
            {
                // Reached for file access errors, compile, link or framebuffer failures and
                // argument errors; the renderer stays usable and the message is kept for the
                // caller.
                LastError = ex.Message;
                return false;
            }
            catch
            {
                // Any other exception marks the renderer unavailable for all later calls.
                _isUnavailable = true;
                LastError = "The OpenGL GLSL export renderer became unavailable.";
                return false;
            }
            finally
            {
                // Releases the context from this thread on every exit path, including the early
                // returns inside the try, so the next call can make it current on whichever thread
                // takes the lock.
                _window?.Context.MakeNoneCurrent();
            }
        }
    }

    /// <summary>
    /// The window exists only to own a GL context; its ClientSize is at least 16 in each dimension
    /// and does not limit output size, because drawing goes to the framebuffer target sized by
    /// EnsureTarget.
    /// </summary>
    private void EnsureContext(int width, int height)
    {
        if (_window == null)
        {
            var settings = new NativeWindowSettings
            {
                API = ContextAPI.OpenGL,
                Profile = ContextProfile.Core,
                APIVersion = new Version(3, 3),
                Flags = ContextFlags.ForwardCompatible,
                StartVisible = false,
                StartFocused = false,
                ClientSize = new Vector2i(Math.Max(16, width), Math.Max(16, height)),
                Title = "Rentator GLSL export renderer"
            };
            _window = new NativeWindow(settings);
            _window.MakeCurrent();
            // GL entry points are loaded once per instance, after the first context is current,
            // since loading needs a current context.
            if (!_bindingsLoaded)
            {
                GL.LoadBindings(new GLFWBindingsContext());
                _bindingsLoaded = true;
            }

            // RGB rows are packed three bytes wide (width*3 need not be a multiple of 4).
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);

            // The vertex array records the buffer and attribute 0 layout, matching layout(location
            // = 0) in the vertex shader, so drawing later needs only BindVertexArray.
            _vertexArray = GL.GenVertexArray();
            _vertexBuffer = GL.GenBuffer();
            GL.BindVertexArray(_vertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            // Corners in strip order: bottom-left, bottom-right, top-left, top-right.
            var vertices = new[]
            {
                -1f, -1f,
                 1f, -1f,
                -1f,  1f,
                 1f,  1f
            };
            GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, sizeof(float) * 2, 0);
            GL.BindVertexArray(0);

            // These ids get storage later: the framebuffer's attachment in EnsureTarget and the
            // textures' images on upload.
            _framebuffer = GL.GenFramebuffer();
            _fromTexture = GL.GenTexture();
            _toTexture = GL.GenTexture();
            _neutralTexture = GL.GenTexture();
        }

        _window.MakeCurrent();
        EnsureTarget(width, height);
    }

    private void EnsureTarget(int width, int height)
    {
        // A repeated size keeps the existing target, and any change deletes it and allocates a new
        // one; e.g. 640x360 then 1280x720 reallocates once, and going back to 640x360 reallocates
        // again.
        if (_targetTexture != 0 && _targetWidth == width && _targetHeight == height)
            return;

        if (_targetTexture != 0)
            GL.DeleteTexture(_targetTexture);

        _targetWidth = width;
        _targetHeight = height;
        _targetTexture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _targetTexture);
        ConfigureTexture();
        // Allocates storage with no data (IntPtr.Zero); the draw fills it.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, width, height, 0, PixelFormat.Rgb, PixelType.UnsignedByte, IntPtr.Zero);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _targetTexture, 0);
        if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            throw new InvalidOperationException("Unable to create GLSL export framebuffer.");
    }

    /// <summary>
    /// Editing the shader file changes its write time and so the key, forcing a recompile, while
    /// the earlier program stays cached under its old key. A failed compile throws before anything
    /// is stored, so the next call tries again.
    /// </summary>
    private int GetOrCompileProgram(string shaderPath, string shaderSource)
    {
        var key = $"{Path.GetFullPath(shaderPath)}|{File.GetLastWriteTimeUtc(shaderPath).Ticks}";
        if (_programs.TryGetValue(key, out var existing))
            return existing;

        var program = CompileProgram(shaderSource);
        _programs[key] = program;
        return program;
    }

    /// <summary>
    /// The shader objects are deleted right after linking, since the linked program keeps what it
    /// needs; on link failure the program is deleted and the info log goes into the exception
    /// message.
    /// </summary>
    private static int CompileProgram(string shaderSource)
    {
        var vertex = CompileShader(ShaderType.VertexShader, VertexShader);
        var fragment = CompileShader(ShaderType.FragmentShader, BuildFragmentShader(shaderSource));
        var program = GL.CreateProgram();
        GL.AttachShader(program, vertex);
        GL.AttachShader(program, fragment);
        GL.LinkProgram(program);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linked);
        GL.DeleteShader(vertex);
        GL.DeleteShader(fragment);
        if (linked != 1)
        {
            var log = GL.GetProgramInfoLog(program);
            GL.DeleteProgram(program);
            throw new InvalidOperationException($"GLSL export transition program failed to link: {log}");
        }

        return program;
    }

    /// <summary>
    /// Returns a compiled shader id, or deletes the shader and throws with the compiler log when
    /// compile status is not 1.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var status);
        if (status != 1)
        {
            var log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new InvalidOperationException($"GLSL export {type} failed to compile: {log}");
        }

        return shader;
    }

    /// <summary>
    /// Adapts WebGL-style transition code to GLSL 330 core: the GL_ES block becomes "#if 0" so it
    /// is dropped, precision statements are removed, and comments are stripped. The result is
    /// inserted between the wrapper's declarations and main, so it must define vec4
    /// transition(vec2), which main calls.
    /// </summary>
    private static string BuildFragmentShader(string shaderSource)
    {
        var cleaned = shaderSource
            .Replace("#ifdef GL_ES", "#if 0", StringComparison.Ordinal)
            .Replace("precision mediump float;", "", StringComparison.Ordinal)
            .Replace("precision highp float;", "", StringComparison.Ordinal)
            .Replace("precision lowp float;", "", StringComparison.Ordinal);
        cleaned = StripGlslComments(cleaned);

        // The texture2D macro lets older calls compile against texture(). The color helpers clamp
        // coordinates into [0,1], so out-of-frame samples return edge pixels, and the final color
        // is clamped per channel.
        return $$"""
                 #version 330 core
                 in vec2 vUv;
                 out vec4 fragColor;

                 uniform sampler2D fromTexture;
                 uniform sampler2D toTexture;
                 uniform float progress;
                 uniform float ratio;
                 uniform vec2 resolution;
                 uniform float uWidth;
                 uniform float uHeight;

                 #define texture2D texture

                 vec4 getFromColor(vec2 uv)
                 {
                     return texture(fromTexture, clamp(uv, vec2(0.0), vec2(1.0)));
                 }

                 vec4 getToColor(vec2 uv)
                 {
                     return texture(toTexture, clamp(uv, vec2(0.0), vec2(1.0)));
                 }

                 {{cleaned}}

                 void main()
                 {
                     fragColor = clamp(transition(vUv), vec4(0.0), vec4(1.0));
                 }
                 """;
    }

    /// <summary>
    /// Block comments are removed first and may span lines; line comments then run from // to the
    /// end of each line.
    /// </summary>
    private static string StripGlslComments(string source)
    {
        var withoutBlockComments = Regex.Replace(source, @"/\*.*?\*/", "", RegexOptions.Singleline);
        return Regex.Replace(withoutBlockComments, @"//.*?$", "", RegexOptions.Multiline);
    }

    /// <summary>
    /// Flips a copy so the caller's array is left untouched. GL takes the first row of image data
    /// as the bottom row, so the flip puts the frame's first row at the top of the texture, near
    /// vUv.y = 1.
    /// </summary>
    private void UploadRgbFrame(int texture, byte[] frame, int width, int height)
    {
        var flipped = (byte[])frame.Clone();
        FlipRowsInPlace(flipped, width * 3, height);

        GL.BindTexture(TextureTarget.Texture2D, texture);
        ConfigureTexture();
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, width, height, 0, PixelFormat.Rgb, PixelType.UnsignedByte, flipped);
    }

    /// <summary>
    /// Rebuilds and re-uploads the 128x128 gray pattern on every render; each texel repeats one
    /// value in all three channels, e.g. x=1, y=2 gives (2*31 + 1*17) % 256 = 79.
    /// </summary>
    private void EnsureNeutralTexture()
    {
        GL.BindTexture(TextureTarget.Texture2D, _neutralTexture);
        ConfigureTexture();
        var size = 128;
        var pixels = new byte[size * size * 3];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var offset = (y * size + x) * 3;
                var value = (byte)((y * 31 + x * 17) % 256);
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
            }
        }

        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, size, size, 0, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
    }

    /// <summary>
    /// Acts on the texture bound to the active unit: linear filtering, and clamping so coordinates
    /// outside [0,1] read edge texels.
    /// </summary>
    private static void ConfigureTexture()
    {
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
    }

    /// <summary>
    /// ReadPixels returns the bottom row first, so the flip restores the row order of the uploaded
    /// frames.
    /// </summary>
    private byte[] ReadRgbFramebuffer(int width, int height)
    {
        var stride = width * 3;
        var pixels = new byte[stride * height];
        // Rows are packed three bytes wide; EnsureContext sets the pack alignment to 1.
        GL.ReadPixels(0, 0, width, height, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
        FlipRowsInPlace(pixels, stride, height);
        return pixels;
    }

    /// <summary>
    /// Gives each uniform matched in the shader source a value from its comment default or a
    /// fallback. The original source is parsed here, so the defaults after // are still visible
    /// even though BuildFragmentShader stripped comments.
    /// </summary>
    private void ApplyDefaultUniforms(int program, string shaderSource)
    {
        var nextTextureUnit = 2;
        foreach (Match match in UniformPattern.Matches(shaderSource))
        {
            var type = match.Groups["type"].Value;
            var name = match.Groups["name"].Value;
            // These names are compared ignoring case, unlike the exact-case name table in
            // ParseFloatDefault.
            if (name.Equals("progress", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("ratio", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("resolution", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An empty value makes each parser below fall back to its per-name default.
            var value = match.Groups["default"].Success ? match.Groups["default"].Value.Trim() : "";
            switch (type)
            {
                case "float":
                    SetUniform(program, name, ParseFloatDefault(name, value));
                    break;
                case "int":
                    // Rounds half away from zero, so "2.5" gives 3 and "-2.5" gives -3.
                    SetUniform(program, name, (int)Math.Round(ParseFloatDefault(name, value), MidpointRounding.AwayFromZero));
                    break;
                case "bool":
                    // A GLSL bool uniform is set through an int, 1 or 0.
                    SetUniform(program, name, ParseBoolDefault(name, value) ? 1 : 0);
                    break;
                case "vec2":
                {
                    var values = ParseVectorDefault(name, value, 2);
                    SetUniform(program, name, values[0], values[1]);
                    break;
                }
                case "vec3":
                {
                    var values = ParseVectorDefault(name, value, 3);
                    SetUniform(program, name, values[0], values[1], values[2]);
                    break;
                }
                case "vec4":
                {
                    var values = ParseVectorDefault(name, value, 4);
                    SetUniform(program, name, values[0], values[1], values[2], values[3]);
                    break;
                }
                case "sampler2D":
                    // Each extra sampler gets the neutral texture on its own unit; the counter
                    // advances even when the uniform has no location.
                    BindTexture(program, name, _neutralTexture, nextTextureUnit++);
                    break;
            }
        }
    }

    /// <summary>
    /// Parses with invariant culture, so "0.5" works under any locale. An empty or unparsable value
    /// falls back to a fixed value for a few exact-case names, and to 0 for all others.
    /// </summary>
    private static float ParseFloatDefault(string name, string value)
    {
        if (float.TryParse(CleanDefaultValue(value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return name switch
        {
            "strength" => 0.5f,
            "smoothness" => 0.3f,
            "colorPhase" => 0.4f,
            "shadow_height" => 0.075f,
            "bounces" => 3f,
            "amplitude" => 1f,
            "waves" => 30f,
            "size" => 0.04f,
            "zoom" => 50f,
            "colorSeparation" => 0.3f,
            "threshold" => 3f,
            "fadeEdge" => 0.1f,
            "progressScale" => 0.45f,
            "startingAngle" => 90f,
            _ => 0f
        };
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case; otherwise only a uniform named
    /// perspective, in any case, defaults to true.
    /// </summary>
    private static bool ParseBoolDefault(string name, string value)
    {
        if (bool.TryParse(CleanDefaultValue(value), out var parsed))
            return parsed;

        return name.Equals("perspective", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips vecN wrappers, outer spaces and parentheses, then splits on commas. For example,
    /// "vec3(1.0, 0.5)" gives [1, 0.5, fallback], and "vec3(0.5)" fills only the first component
    /// instead of repeating it. Extra components are ignored, and missing ones use the name's
    /// fallback from ParseFloatDefault.
    /// </summary>
    private static float[] ParseVectorDefault(string name, string value, int components)
    {
        var raw = CleanDefaultValue(value)
            .Replace("vec2", "", StringComparison.Ordinal)
            .Replace("vec3", "", StringComparison.Ordinal)
            .Replace("vec4", "", StringComparison.Ordinal)
            .Trim(' ', '(', ')')
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var values = new float[components];
        for (var i = 0; i < components; i++)
        {
            values[i] = i < raw.Length && float.TryParse(raw[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : ParseFloatDefault(name, "");
        }

        return values;
    }

    /// <summary>
    /// Drops surrounding space and trailing semicolons and keeps only the text after the first '=',
    /// e.g. "= 0.2;" becomes "0.2".
    /// </summary>
    private static string CleanDefaultValue(string value)
    {
        var cleaned = value.Trim().TrimEnd(';');
        var equals = cleaned.IndexOf('=', StringComparison.Ordinal);
        if (equals >= 0)
            cleaned = cleaned[(equals + 1)..].Trim();
        return cleaned;
    }

    /// <summary>
    /// Uniforms the shader does not declare, or that the linker removed as unused, have location -1
    /// and are skipped without touching texture units.
    /// </summary>
    private static void BindTexture(int program, string name, int texture, int unit)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location < 0)
            return;

        GL.ActiveTexture(TextureUnit.Texture0 + unit);
        GL.BindTexture(TextureTarget.Texture2D, texture);
        GL.Uniform1(location, unit);
    }

    /// <summary>
    /// Like the other SetUniform overloads, this one ignores a name with no location, so wrapper
    /// uniforms the transition code never reads are harmless.
    /// </summary>
    private static void SetUniform(int program, string name, float value)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
            GL.Uniform1(location, value);
    }

    private static void SetUniform(int program, string name, int value)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
            GL.Uniform1(location, value);
    }

    private static void SetUniform(int program, string name, float x, float y)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
            GL.Uniform2(location, x, y);
    }

    private static void SetUniform(int program, string name, float x, float y, float z)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
            GL.Uniform3(location, x, y, z);
    }

    private static void SetUniform(int program, string name, float x, float y, float z, float w)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
            GL.Uniform4(location, x, y, z, w);
    }

    /// <summary>
    /// Swaps row y with row height-1-y through a one-row buffer; with height 5, rows 0 and 4 and
    /// rows 1 and 3 swap while row 2 stays. Height 0 or 1 leaves the array unchanged.
    /// </summary>
    private static void FlipRowsInPlace(byte[] pixels, int stride, int height)
    {
        var temp = new byte[stride];
        for (var y = 0; y < height / 2; y++)
        {
            var topOffset = y * stride;
            var bottomOffset = (height - y - 1) * stride;
            Buffer.BlockCopy(pixels, topOffset, temp, 0, stride);
            Buffer.BlockCopy(pixels, bottomOffset, pixels, topOffset, stride);
            Buffer.BlockCopy(temp, 0, pixels, bottomOffset, stride);
        }
    }

    /// <summary>
    /// Makes the context current so the deletes reach the right context, then frees programs,
    /// textures, framebuffer, buffer and vertex array before closing the window; ids of zero are
    /// skipped.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _window?.MakeCurrent();
            foreach (var program in _programs.Values)
                GL.DeleteProgram(program);
            _programs.Clear();

            if (_targetTexture != 0) GL.DeleteTexture(_targetTexture);
            if (_fromTexture != 0) GL.DeleteTexture(_fromTexture);
            if (_toTexture != 0) GL.DeleteTexture(_toTexture);
            if (_neutralTexture != 0) GL.DeleteTexture(_neutralTexture);
            if (_framebuffer != 0) GL.DeleteFramebuffer(_framebuffer);
            if (_vertexBuffer != 0) GL.DeleteBuffer(_vertexBuffer);
            if (_vertexArray != 0) GL.DeleteVertexArray(_vertexArray);
            _window?.Dispose();
            _window = null;
        }
    }
}
