/*
 * Renders one frame of a GLSL image transition off-screen and returns it as a frozen WPF bitmap.
 * TryRender lazily creates a hidden OpenGL 3.3 core window whose context draws into a framebuffer
 * texture sized to the request. It then compiles, or takes from its cache, a fragment program
 * built by wrapping the transition source in fixed declarations. Next it uploads the two frames as
 * textures, sets the standard and declared uniforms, and draws a full-screen quad. Finally it
 * reads the pixels back. All GL work happens under one lock, and the context is released from the
 * calling thread after each attempt.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace Rentator.App.Services;

public sealed class GlslTransitionPreviewRenderer : IDisposable
{
    /// <summary>
    /// Serializes every use of the single GL context and its shared handles between TryRender and
    /// Dispose.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Compiled programs keyed by full path plus last-write ticks; entries are never removed before
    /// Dispose.
    /// </summary>
    private readonly Dictionary<string, ShaderProgram> _programs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches a uniform declaration and an optional default written as a trailing comment, e.g.
    /// "uniform float strength; // = 0.3" gives type float, name strength, default "0.3"; the
    /// default stops at a semicolon or line end.
    /// </summary>
    private static readonly Regex UniformPattern = new(
        @"uniform\s+(?<type>float|vec2|vec3|vec4|bool|int|sampler2D)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*;\s*(?://\s*=\s*(?<default>[^\r\n;]+))?",
        RegexOptions.Compiled);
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
    /// <summary>
    /// GL.LoadBindings is static, so the entry points are loaded only once per renderer.
    /// </summary>
    private bool _bindingsLoaded;
    /// <summary>
    /// Set once an unexpected exception escapes rendering; after that TryRender returns null at
    /// once for the renderer's lifetime.
    /// </summary>
    private bool _isUnavailable;

    public string LastError { get; private set; } = "";

    public BitmapSource? TryRender(GlslTransitionRenderRequest request)
    {
        LastError = "";
        // These early exits leave LastError empty, so a null result with no message means bad
        // input or an unavailable renderer.
        if (_isUnavailable || request.Width <= 0 || request.Height <= 0 || !File.Exists(request.ShaderPath))
        {
            return null;
        }

        lock (_sync)
        {
            try
            {
                EnsureContext(request.Width, request.Height);

                if (_window == null)
                {
                    return null;
                }

                // The context may have been released by an earlier call on another thread, so it
                // is made current again here.
                _window.MakeCurrent();

                var shaderSource = File.ReadAllText(request.ShaderPath);
                // A compile or link failure throws InvalidOperationException, which the first
                // catch turns into LastError; failed programs are not cached, so the next call
                // retries.
                var program = GetOrCompileProgram(request.ShaderPath, shaderSource);
                if (program.Handle <= 0)
                {
                    return null;
                }

                // Both frames are resized to the request size, so sources of any resolution are
                // accepted.
                UploadBitmap(_fromTexture, request.FromFrame, request.Width, request.Height);
                UploadBitmap(_toTexture, request.ToFrame, request.Width, request.Height);
                EnsureNeutralTexture();

                // The draw goes to the off-screen target, never to the hidden window's own
                // surface.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
                GL.Viewport(0, 0, request.Width, request.Height);
                GL.Disable(EnableCap.Blend);
                GL.ClearColor(0f, 0f, 0f, 0f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                GL.UseProgram(program.Handle);
                BindTexture(program.Handle, "fromTexture", _fromTexture, 0);
                BindTexture(program.Handle, "toTexture", _toTexture, 1);
                // Progress outside 0..1 is clamped, e.g. 1.4 becomes 1.0; ratio guards against a
                // zero height, e.g. 1920x1080 gives about 1.778.
                SetUniform(program.Handle, "progress", (float)Math.Clamp(request.Progress, 0d, 1d));
                SetUniform(program.Handle, "ratio", request.Width / (float)Math.Max(1, request.Height));
                SetUniform(program.Handle, "resolution", request.Width, request.Height);
                SetUniform(program.Handle, "uWidth", (float)request.Width);
                SetUniform(program.Handle, "uHeight", (float)request.Height);
                // Runs after the standard uniforms; sampler defaults take texture units from 2 up,
                // since units 0 and 1 hold the two frames.
                ApplyDefaultUniforms(program.Handle, shaderSource);

                GL.BindVertexArray(_vertexArray);
                // Four vertices as a triangle strip cover the whole viewport, so transition runs
                // once per output pixel.
                GL.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
                GL.BindVertexArray(0);
                GL.UseProgram(0);

                return ReadFramebuffer(request.Width, request.Height);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
            {
                LastError = ex.Message;
                return null;
            }
            catch
            {
                _isUnavailable = true;
                LastError = "The OpenGL transition renderer became unavailable.";
                return null;
            }
            finally
            {
                // Runs on every path, so the context is never left current on this thread after
                // the call.
                _window?.Context.MakeNoneCurrent();
            }
        }
    }

    /// <summary>
    /// Creates the window, buffers and texture names only on first use; later calls only re-make
    /// the context current and resize the target.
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
                Title = "Rentator GLSL transition renderer"
            };

            _window = new NativeWindow(settings);
            _window.MakeCurrent();

            if (!_bindingsLoaded)
            {
                GL.LoadBindings(new GLFWBindingsContext());
                _bindingsLoaded = true;
            }

            _vertexArray = GL.GenVertexArray();
            _vertexBuffer = GL.GenBuffer();
            GL.BindVertexArray(_vertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            // Corners of clip space in triangle-strip order; the vertex shader maps them to UVs
            // 0..1.
            float[] vertices =
            {
                -1f, -1f,
                1f, -1f,
                -1f, 1f,
                1f, 1f
            };
            GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
            GL.EnableVertexAttribArray(0);
            // Attribute 0 is two tightly packed floats, matching aPosition in the vertex shader.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.BindVertexArray(0);

            _framebuffer = GL.GenFramebuffer();
            _fromTexture = GL.GenTexture();
            _toTexture = GL.GenTexture();
            // These textures get no storage here; UploadBitmap and EnsureNeutralTexture allocate
            // it on each render.
            _neutralTexture = GL.GenTexture();
        }

        _window.MakeCurrent();
        EnsureTarget(width, height);
    }

    /// <summary>
    /// Reallocates the colour target only when the size changes, e.g. 1280x720 after 1920x1080, and
    /// reattaches it to the framebuffer.
    /// </summary>
    private void EnsureTarget(int width, int height)
    {
        if (_targetTexture != 0 && _targetWidth == width && _targetHeight == height)
        {
            return;
        }

        if (_targetTexture != 0)
        {
            GL.DeleteTexture(_targetTexture);
        }

        _targetWidth = width;
        _targetHeight = height;
        _targetTexture = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _targetTexture);
        ConfigureTexture();
        // A null data pointer allocates storage only; TryRender clears it before drawing.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, PixelFormat.Bgra, PixelType.UnsignedByte, IntPtr.Zero);

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, _targetTexture, 0);
        // An incomplete framebuffer throws InvalidOperationException, which TryRender reports
        // through LastError.
        if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
        {
            throw new InvalidOperationException("Unable to create GLSL transition framebuffer.");
        }
    }

    private ShaderProgram GetOrCompileProgram(string shaderPath, string shaderSource)
    {
        // Including the write time makes an edited shader file compile anew instead of reusing the
        // old program.
        var key = $"{Path.GetFullPath(shaderPath)}|{File.GetLastWriteTimeUtc(shaderPath).Ticks}";
        if (_programs.TryGetValue(key, out var program))
        {
            return program;
        }

        program = CompileProgram(shaderSource);
        _programs[key] = program;
        return program;
    }

    /// <summary>
    /// Pairs a fixed pass-through vertex shader with the wrapped transition fragment shader and
    /// links them.
    /// </summary>
    private static ShaderProgram CompileProgram(string shaderSource)
    {
        var vertexShader = CompileShader(ShaderType.VertexShader, """
            #version 330 core
            layout(location = 0) in vec2 aPosition;
            out vec2 vUv;

            void main()
            {
                vUv = aPosition * 0.5 + 0.5;
                gl_Position = vec4(aPosition, 0.0, 1.0);
            }
            """);
        var fragmentShader = CompileShader(ShaderType.FragmentShader, BuildFragmentShader(shaderSource));

        var program = GL.CreateProgram();
        GL.AttachShader(program, vertexShader);
        GL.AttachShader(program, fragmentShader);
        GL.LinkProgram(program);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linked);
        // The shader objects are no longer needed once linking has run, whether it succeeded or
        // not.
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);
        if (linked != (int)All.True)
        {
            var log = GL.GetProgramInfoLog(program);
            GL.DeleteProgram(program);
            throw new InvalidOperationException($"GLSL transition program failed to link: {log}");
        }

        return new ShaderProgram(program);
    }

    /// <summary>
    /// Returns a compiled shader handle or throws with the driver's info log, deleting the failed
    /// shader first.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var compiled);
        if (compiled == (int)All.True)
        {
            return shader;
        }

        var log = GL.GetShaderInfoLog(shader);
        GL.DeleteShader(shader);
        throw new InvalidOperationException($"GLSL {type} failed to compile: {log}");
    }

    /// <summary>
    /// Adapts ES-style transition code to desktop GLSL 3.3. It disables GL_ES blocks by turning
    /// #ifdef into #if 0, keeping the matching #endif, and removes precision statements. The code
    /// is then embedded after the shared uniforms and helpers. It must define vec4 transition(vec2
    /// uv), which main calls.
    /// </summary>
    private static string BuildFragmentShader(string shaderSource)
    {
        var source = shaderSource
            .Replace("#ifdef GL_ES", "#if 0", StringComparison.Ordinal)
            .Replace("precision mediump float;", "", StringComparison.Ordinal)
            .Replace("precision highp float;", "", StringComparison.Ordinal)
            .Replace("precision lowp float;", "", StringComparison.Ordinal);

        // Comments are stripped only from the embedded copy; ApplyDefaultUniforms still reads the
        // "// = value" defaults from the unmodified source.
        source = StripGlslComments(source);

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

            {{source}}

            void main()
            {
                fragColor = clamp(transition(vUv), vec4(0.0), vec4(1.0));
            }
            """;
    }

    /// <summary>
    /// Removes block comments first, including multi-line ones, then everything from // to the end
    /// of each line.
    /// </summary>
    private static string StripGlslComments(string source)
    {
        var withoutBlockComments = Regex.Replace(source, @"/\*.*?\*/", "", RegexOptions.Singleline);
        return Regex.Replace(withoutBlockComments, @"//.*?$", "", RegexOptions.Multiline);
    }

    /// <summary>
    /// Converts to BGRA unless the source is already Bgra32 or Pbgra32; premultiplied data is
    /// uploaded unchanged.
    /// </summary>
    private void UploadBitmap(int texture, BitmapSource source, int width, int height)
    {
        var bgra = source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        if (bgra.PixelWidth != width || bgra.PixelHeight != height)
        {
            // Stretches to the exact target size, e.g. a 1920x1080 frame into 960x540 gives scale
            // 0.5 by 0.5; aspect ratio is not preserved.
            var scaleX = width / (double)Math.Max(1, bgra.PixelWidth);
            var scaleY = height / (double)Math.Max(1, bgra.PixelHeight);
            bgra = new TransformedBitmap(bgra, new ScaleTransform(scaleX, scaleY));
        }

        bgra.Freeze();
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        // WPF rows run top-down while GL texture row 0 is the bottom, so the flip makes UV (0,0)
        // sample the image's bottom-left corner.
        FlipRowsInPlace(pixels, stride, height);

        GL.BindTexture(TextureTarget.Texture2D, texture);
        ConfigureTexture();
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0, PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
    }

    /// <summary>
    /// Refilled on every render; this grey pattern is bound to any extra sampler2D uniform the
    /// transition declares.
    /// </summary>
    private void EnsureNeutralTexture()
    {
        GL.BindTexture(TextureTarget.Texture2D, _neutralTexture);
        ConfigureTexture();

        var pixels = new byte[128 * 128 * 4];
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var offset = (y * 128 + x) * 4;
                // A repeating grey ramp, e.g. (x=1,y=1) gives 48, (15,0) gives 255 and (16,0)
                // wraps to 16; equal channels make the BGRA order irrelevant.
                var value = (byte)((x * 17 + y * 31) & 0xFF);
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }

        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 128, 128, 0, PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
    }

    /// <summary>
    /// Applies to whichever texture is currently bound, so callers bind first; edge clamping keeps
    /// sampling near the borders from wrapping to the opposite side.
    /// </summary>
    private static void ConfigureTexture()
    {
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
    }

    /// <summary>
    /// Swaps row y with row height-1-y using one spare row, e.g. height 5 swaps 0 with 4 and 1 with
    /// 3, and row 2 stays.
    /// </summary>
    private static void FlipRowsInPlace(byte[] pixels, int stride, int height)
    {
        var row = new byte[stride];
        for (var y = 0; y < height / 2; y++)
        {
            var topOffset = y * stride;
            var bottomOffset = (height - y - 1) * stride;
            Buffer.BlockCopy(pixels, topOffset, row, 0, stride);
            Buffer.BlockCopy(pixels, bottomOffset, pixels, topOffset, stride);
            Buffer.BlockCopy(row, 0, pixels, bottomOffset, stride);
        }
    }

    /// <summary>
    /// Reads from the framebuffer TryRender bound, then flips back to top-down order for WPF.
    /// </summary>
    private BitmapSource ReadFramebuffer(int width, int height)
    {
        var stride = width * 4;
        var pixels = new byte[stride * height];
        GL.ReadPixels(0, 0, width, height, PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
        FlipRowsInPlace(pixels, stride, height);

        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        // Freezing lets the returned bitmap be used from threads other than the one that rendered
        // it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Gives every declared uniform a value: the comment default if it parses, else a fallback by
    /// name; names the linker dropped are ignored by the setters.
    /// </summary>
    private void ApplyDefaultUniforms(int program, string shaderSource)
    {
        var nextTextureUnit = 2;
        foreach (Match match in UniformPattern.Matches(shaderSource))
        {
            var type = match.Groups["type"].Value;
            var name = match.Groups["name"].Value;
            // These three were already set from the request and must not be overwritten by comment
            // defaults.
            if (name.Equals("progress", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ratio", StringComparison.OrdinalIgnoreCase)
                || name.Equals("resolution", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = match.Groups["default"].Success ? match.Groups["default"].Value.Trim() : "";
            switch (type)
            {
                case "float":
                    SetUniform(program, name, ParseFloatDefault(name, value));
                    break;
                case "int":
                    // Int defaults are parsed as floats and rounded away from zero, e.g. "2.5"
                    // becomes 3.
                    SetUniform(program, name, (int)Math.Round(ParseFloatDefault(name, value), MidpointRounding.AwayFromZero));
                    break;
                case "bool":
                    SetUniform(program, name, ParseBoolDefault(name, value) ? 1 : 0);
                    break;
                case "vec2":
                    var vec2 = ParseVectorDefault(name, value, 2);
                    SetUniform(program, name, vec2[0], vec2[1]);
                    break;
                case "vec3":
                    var vec3 = ParseVectorDefault(name, value, 3);
                    SetUniform(program, name, vec3[0], vec3[1], vec3[2]);
                    break;
                case "vec4":
                    var vec4 = ParseVectorDefault(name, value, 4);
                    SetUniform(program, name, vec4[0], vec4[1], vec4[2], vec4[3]);
                    break;
                case "sampler2D":
                    BindTexture(program, name, _neutralTexture, nextTextureUnit++);
                    break;
            }
        }
    }

    /// <summary>
    /// Parses with the invariant culture so "0.5" works under any locale; an empty or unparseable
    /// default falls back to a value matched by exact name, else 0.
    /// </summary>
    private static float ParseFloatDefault(string name, string value)
    {
        if (float.TryParse(CleanDefaultValue(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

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
    /// Accepts "true" or "false" in any case; otherwise only a uniform named opening defaults to
    /// true.
    /// </summary>
    private static bool ParseBoolDefault(string name, string value)
    {
        if (bool.TryParse(CleanDefaultValue(value), out var parsed))
        {
            return parsed;
        }

        return name.Equals("opening", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "vec3(1.0, 0.5, 0.0)" or a bare list, drops unparseable items, and broadcasts a
    /// single value, e.g. "vec2(0.5)" gives [0.5, 0.5]. Short lists are padded from
    /// DefaultVectorComponent and long ones truncated, e.g. bgcolor "vec4(0,0,0)" gives [0,0,0,1].
    /// </summary>
    private static float[] ParseVectorDefault(string name, string value, int components)
    {
        var clean = CleanDefaultValue(value);
        var constructorMatch = Regex.Match(clean, @"vec[234]\((?<values>[^)]+)\)");
        var rawValues = constructorMatch.Success ? constructorMatch.Groups["values"].Value : clean;
        var values = rawValues
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => float.TryParse(CleanDefaultValue(item), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : float.NaN)
            .Where(item => !float.IsNaN(item))
            .ToList();

        if (values.Count == 1)
        {
            values = Enumerable.Repeat(values[0], components).ToList();
        }

        while (values.Count < components)
        {
            values.Add(DefaultVectorComponent(name, values.Count, components));
        }

        return values.Take(components).ToArray();
    }

    /// <summary>
    /// Arms are tried in order, so a named case beats the alpha rule, e.g. backColor vec4 gets
    /// alpha 0, while an unknown vec4 gets alpha 1. An empty direction vec2 gives [0,1] and an
    /// empty center gives [0.5,0.5].
    /// </summary>
    private static float DefaultVectorComponent(string name, int componentIndex, int components)
    {
        return name switch
        {
            "center" => 0.5f,
            "direction" when componentIndex == 1 => 1f,
            "shadow_colour" when componentIndex == 3 => 0.6f,
            "bgcolor" when componentIndex == 3 => 1f,
            "backColor" => 0f,
            "color" => 0f,
            _ when components == 4 && componentIndex == 3 => 1f,
            _ => 0f
        };
    }

    /// <summary>
    /// Removes a trailing // comment and semicolons, e.g. " 0.5; // soft" becomes "0.5".
    /// </summary>
    private static string CleanDefaultValue(string value)
    {
        var text = value.Trim();
        var comment = text.IndexOf("//", StringComparison.Ordinal);
        if (comment >= 0)
        {
            text = text[..comment].Trim();
        }

        return text.TrimEnd(';').Trim();
    }

    /// <summary>
    /// Does nothing when the sampler is absent or optimised out; otherwise it leaves the given unit
    /// active with the texture bound.
    /// </summary>
    private static void BindTexture(int program, string name, int texture, int unit)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location < 0)
        {
            return;
        }

        GL.ActiveTexture(TextureUnit.Texture0 + unit);
        GL.BindTexture(TextureTarget.Texture2D, texture);
        GL.Uniform1(location, unit);
    }

    /// <summary>
    /// The handle is used only to look up the location; GL.Uniform writes to the program in use, so
    /// UseProgram must already have been called.
    /// </summary>
    private static void SetUniform(int program, string name, float value)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
        {
            GL.Uniform1(location, value);
        }
    }

    private static void SetUniform(int program, string name, int value)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
        {
            GL.Uniform1(location, value);
        }
    }

    private static void SetUniform(int program, string name, float x, float y)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
        {
            GL.Uniform2(location, x, y);
        }
    }

    private static void SetUniform(int program, string name, float x, float y, float z)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
        {
            GL.Uniform3(location, x, y, z);
        }
    }

    private static void SetUniform(int program, string name, float x, float y, float z, float w)
    {
        var location = GL.GetUniformLocation(program, name);
        if (location >= 0)
        {
            GL.Uniform4(location, x, y, z, w);
        }
    }

    /// <summary>
    /// Makes the context current so the deletes apply to it; handles still at 0 are skipped, and
    /// disposing the window destroys the context.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _window?.MakeCurrent();
            foreach (var program in _programs.Values)
            {
                if (program.Handle > 0)
                {
                    GL.DeleteProgram(program.Handle);
                }
            }

            if (_targetTexture != 0)
            {
                GL.DeleteTexture(_targetTexture);
            }
            if (_fromTexture != 0)
            {
                GL.DeleteTexture(_fromTexture);
            }
            if (_toTexture != 0)
            {
                GL.DeleteTexture(_toTexture);
            }
            if (_neutralTexture != 0)
            {
                GL.DeleteTexture(_neutralTexture);
            }
            if (_framebuffer != 0)
            {
                GL.DeleteFramebuffer(_framebuffer);
            }
            if (_vertexBuffer != 0)
            {
                GL.DeleteBuffer(_vertexBuffer);
            }
            if (_vertexArray != 0)
            {
                GL.DeleteVertexArray(_vertexArray);
            }

            _window?.Dispose();
        }
    }

    /// <summary>
    /// Wraps a linked GL program handle for the cache.
    /// </summary>
    private readonly record struct ShaderProgram(int Handle);
}
