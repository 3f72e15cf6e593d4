// Stand-in for OpenTK 4's OpenGL4 enums (only the members Rentator calls), with OpenGL's values.
namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// OpenTK's All enum holds every OpenGL constant; this one has only False and True.
/// </summary>
public enum All { False = 0, True = 1 }
public enum BufferTarget { ArrayBuffer = 0x8892 }
public enum BufferUsageHint { StaticDraw = 0x88E4 }
[Flags] public enum ClearBufferMask { ColorBufferBit = 0x4000 }
public enum EnableCap { Blend = 0x0BE2 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
public enum FramebufferTarget { Framebuffer = 0x8D40 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum PixelFormat { Rgb = 0x1907, Bgra = 0x80E1 }
public enum PixelInternalFormat { Rgb = 0x1907, Rgba = 0x1908 }
public enum PixelStoreParameter { UnpackAlignment = 0x0CF5, PackAlignment = 0x0D05 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum PrimitiveType { TriangleStrip = 0x0005 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum TextureMagFilter { Linear = 0x2601 }
public enum TextureMinFilter { Linear = 0x2601 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum VertexAttribPointerType { Float = 0x1406 }
