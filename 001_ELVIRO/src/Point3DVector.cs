using System.Runtime.CompilerServices;
using ELVIRO;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// A 3 dimensional vector.
/// </summary>
public class Point3DVector
{
    /// <summary />
    public float X;
    /// <summary />
    public float Y;
    /// <summary />
    public float Z;
    /// <summary />
    public float theta;
}
