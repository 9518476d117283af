using SDL2;

namespace ELVIRO.Graphics3D;

/// <summary>One shape in the world, where it is, and how big and which way up it is.</summary>
public sealed class Object3D
{
    public Object3D(Mesh mesh)
    {
        Mesh = mesh;
        Scale = Vec3.One;
        Color = new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 255 };
        Visible = true;
    }

    /// <summary>The shape to draw.</summary>
    public Mesh Mesh { get; set; }

    /// <summary>Where it is.</summary>
    public Vec3 Position { get; set; }

    /// <summary>How it is turned about each axis.</summary>
    public Vec3 Rotation { get; set; }

    /// <summary>How big it is.</summary>
    public Vec3 Scale { get; set; }

    /// <summary>The colour it is shown in.</summary>
    public SDL.SDL_Color Color { get; set; }

    /// <summary>A picture to dress it in (zero: none).</summary>
    public nint Texture { get; set; }

    /// <summary>False: not drawn at all.</summary>
    public bool Visible { get; set; }

    /// <summary>Scales the shape, then turns it, then moves it to
    /// <see cref="Position"/>.</summary>
    public Mat4 WorldMatrix =>
        Mat4.Translation(Position) * Mat4.RotationEuler(Rotation) * Mat4.Scale(Scale);
}
