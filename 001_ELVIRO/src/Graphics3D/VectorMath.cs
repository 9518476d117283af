using System;

namespace ELVIRO.Graphics3D;

/// <summary>A texture coordinate: U across the picture, V down it.</summary>
public readonly struct Vec2
{
    public Vec2(float u, float v)
    {
        U = u;
        V = v;
    }

    public float U { get; }
    public float V { get; }

    /// <summary>Halfway between two coordinates.</summary>
    public static Vec2 Mid(Vec2 a, Vec2 b) => new Vec2((a.U + b.U) / 2f, (a.V + b.V) / 2f);

    /// <summary>From a (t = 0) to b (t = 1).</summary>
    public static Vec2 Lerp(Vec2 a, Vec2 b, float t) => new Vec2(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);
}

/// <summary>A point or direction in space: right-handed, Y up, the camera looking down -Z.</summary>
public readonly struct Vec3
{
    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public static Vec3 Zero => new Vec3(0f, 0f, 0f);
    public static Vec3 One => new Vec3(1f, 1f, 1f);
    public static Vec3 Up => new Vec3(0f, 1f, 0f);

    public float LengthSquared => X * X + Y * Y + Z * Z;
    public float Length => (float)Math.Sqrt(LengthSquared);

    /// <summary>The same direction at length 1 (zero stays zero).</summary>
    public Vec3 Normalized()
    {
        float length = Length;
        return length > 0f ? this / length : this;
    }

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>From a (t = 0) to b (t = 1).</summary>
    public static Vec3 Lerp(Vec3 a, Vec3 b, float t) => a + (b - a) * t;

    public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator /(Vec3 a, float s) => new Vec3(a.X / s, a.Y / s, a.Z / s);
}

/// <summary>
/// A 4x4 transform for column vectors: a point p becomes M·p, the columns (M11, M21, M31) and so
/// on are the transformed axes, and A * B applies B first.
/// </summary>
public struct Mat4
{
    public float M11, M12, M13, M14;
    public float M21, M22, M23, M24;
    public float M31, M32, M33, M34;
    public float M41, M42, M43, M44;

    public static Mat4 Identity => new Mat4 { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f };

    /// <summary>Moves, turns and scales a point (w = 1), dividing by w where a projection set it.</summary>
    public Vec3 TransformPoint(Vec3 p)
    {
        float x = M11 * p.X + M12 * p.Y + M13 * p.Z + M14;
        float y = M21 * p.X + M22 * p.Y + M23 * p.Z + M24;
        float z = M31 * p.X + M32 * p.Y + M33 * p.Z + M34;
        float w = M41 * p.X + M42 * p.Y + M43 * p.Z + M44;
        return w != 0f ? new Vec3(x / w, y / w, z / w) : new Vec3(x, y, z);
    }

    public static Mat4 operator *(Mat4 a, Mat4 b)
    {
        float[] l = a.ToArray(), r = b.ToArray(), m = new float[16];
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                for (int k = 0; k < 4; k++)
                    m[row * 4 + col] += l[row * 4 + k] * r[k * 4 + col];
        return FromArray(m);
    }

    /// <summary>The view from eye towards target; after it the eye is at the origin looking down -Z.</summary>
    public static Mat4 LookAt(Vec3 eye, Vec3 target, Vec3 up)
    {
        Vec3 back = (eye - target).Normalized();
        Vec3 right = Vec3.Cross(up, back).Normalized();
        Vec3 top = Vec3.Cross(back, right);
        return new Mat4
        {
            M11 = right.X, M12 = right.Y, M13 = right.Z, M14 = -Vec3.Dot(right, eye),
            M21 = top.X, M22 = top.Y, M23 = top.Z, M24 = -Vec3.Dot(top, eye),
            M31 = back.X, M32 = back.Y, M33 = back.Z, M34 = -Vec3.Dot(back, eye),
            M44 = 1f,
        };
    }

    /// <summary>A perspective projection onto -1..1 in X, Y and Z (near to far).</summary>
    public static Mat4 Perspective(float fovYRadians, float aspect, float near, float far)
    {
        float f = 1f / (float)Math.Tan(fovYRadians / 2f);
        return new Mat4
        {
            M11 = f / aspect,
            M22 = f,
            M33 = (far + near) / (near - far), M34 = 2f * far * near / (near - far),
            M43 = -1f,
        };
    }

    public static Mat4 Translation(Vec3 offset)
    {
        Mat4 m = Identity;
        m.M14 = offset.X;
        m.M24 = offset.Y;
        m.M34 = offset.Z;
        return m;
    }

    public static Mat4 Scale(Vec3 scale) => new Mat4 { M11 = scale.X, M22 = scale.Y, M33 = scale.Z, M44 = 1f };

    /// <summary>Turns by angles in radians: about Z, then X, then Y (roll, pitch, yaw).</summary>
    public static Mat4 RotationEuler(Vec3 angles)
    {
        float cx = (float)Math.Cos(angles.X), sx = (float)Math.Sin(angles.X);
        float cy = (float)Math.Cos(angles.Y), sy = (float)Math.Sin(angles.Y);
        float cz = (float)Math.Cos(angles.Z), sz = (float)Math.Sin(angles.Z);
        Mat4 rx = new Mat4 { M11 = 1f, M22 = cx, M23 = -sx, M32 = sx, M33 = cx, M44 = 1f };
        Mat4 ry = new Mat4 { M11 = cy, M13 = sy, M22 = 1f, M31 = -sy, M33 = cy, M44 = 1f };
        Mat4 rz = new Mat4 { M11 = cz, M12 = -sz, M21 = sz, M22 = cz, M33 = 1f, M44 = 1f };
        return ry * rx * rz;
    }

    private float[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };

    private static Mat4 FromArray(float[] m) => new Mat4
    {
        M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3],
        M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
        M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11],
        M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15],
    };
}
