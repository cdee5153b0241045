using LanlaZa.CAMair.Api.Protocol.V1;

namespace DCAMair.Geometry;

/// <summary>
/// A 3D vector of doubles. Every operation returns a new vector and leaves its operands unchanged.
/// </summary>
public struct Vector3
{
    public double X;
    public double Y;
    public double Z;

    public Vector3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Vector3(Point3d point) : this(point.X, point.Y, point.Z)
    {
    }

    public Vector3(DirectionVector direction) : this(direction.X, direction.Y, direction.Z)
    {
    }

    public double Length() => Math.Sqrt(Dot(this));

    public double Dot(Vector3 other) => X * other.X + Y * other.Y + Z * other.Z;

    public Vector3 Cross(Vector3 other) => new(
        Y * other.Z - Z * other.Y,
        Z * other.X - X * other.Z,
        X * other.Y - Y * other.X
    );

    /// <summary>
    /// A zero vector gives NaN components.
    /// </summary>
    public Vector3 Normalize()
    {
        var length = Length();
        return new Vector3(X / length, Y / length, Z / length);
    }

    /// <summary>
    /// The cosine of the angle between a and b, kept within [-1, 1] so that rounding cannot push
    /// Math.Acos out of its domain.
    /// </summary>
    public static double AngleCos(Vector3 a, Vector3 b) => Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (a.Length() * b.Length())));

    /// <summary>
    /// A vector perpendicular to this one: the cross product with the axis along which this vector
    /// is smallest, so the result is never near zero for a nonzero vector.
    /// </summary>
    public Vector3 MakeOrthogonalVector()
    {
        var ax = Math.Abs(X);
        var ay = Math.Abs(Y);
        var az = Math.Abs(Z);
        var axis = ax <= ay && ax <= az ? new Vector3(1.0, 0.0, 0.0)
            : ay <= az ? new Vector3(0.0, 1.0, 0.0)
            : new Vector3(0.0, 0.0, 1.0);
        return Cross(axis);
    }

    public Point3d ToPoint() => new() { X = X, Y = Y, Z = Z };
}
