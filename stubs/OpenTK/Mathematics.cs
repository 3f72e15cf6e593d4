// Stand-in for OpenTK 4's OpenTK.Mathematics (only the members Rentator calls).
namespace OpenTK.Mathematics;

/// <summary>A two-component integer vector, as OpenTK's Vector2i.</summary>
public struct Vector2i
{
    public int X;
    public int Y;

    public Vector2i(int x, int y)
    {
        X = x;
        Y = y;
    }
}
