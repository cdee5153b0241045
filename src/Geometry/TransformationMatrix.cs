/*
 * Builds 3x4 affine transforms, where each row E0x..E2x yields one output coordinate and the last
 * column is a translation, and applies them to single vectors or to every vertex of a mesh. Both
 * rotation builders leave the translation column at zero. BuildRotationToReorientDirection chooses
 * between BuildRotationAroundAxis and Identity depending on how source and dest lie to each other.
 */
using LanlaZa.CAMair.Api.Protocol.V1;

namespace DCAMair.Geometry;

public struct TransformationMatrix
{
    public double E00;
    public double E01;
    public double E02;
    public double E03;
    public double E10;
    public double E11;
    public double E12;
    public double E13;
    public double E20;
    public double E21;
    public double E22;
    public double E23;
        
    /// <summary>
    /// Rodrigues' rotation formula with the angle in radians; e.g. axis (0,0,1) and angle π/2 give
    /// E00=0, E01=-1, E10=1, so (1,0,0) maps to (0,1,0).
    /// </summary>
    public static TransformationMatrix BuildRotationAroundAxis(Vector3 axis, double angle)
    {
        axis = axis.Normalize();
        var s = Math.Sin(angle);
        var c = Math.Cos(angle);
        var cosMinus = 1.0 - c;
        return new TransformationMatrix()
        {
            E00 = axis.X * axis.X * cosMinus + c,
            E01 = axis.X * axis.Y * cosMinus - axis.Z * s,
            E02 = axis.X * axis.Z * cosMinus + axis.Y * s,
            E10 = axis.X * axis.Y * cosMinus + axis.Z * s,
            E11 = axis.Y * axis.Y * cosMinus + c,
            E12 = axis.Y * axis.Z * cosMinus - axis.X * s,
            E20 = axis.X * axis.Z * cosMinus - axis.Y * s,
            E21 = axis.Y * axis.Z * cosMinus + axis.X * s,
            E22 = axis.Z * axis.Z * cosMinus + c
        };
    }

    public static TransformationMatrix BuildRotationToReorientDirection(Vector3 source, Vector3 dest)
    {
        var rotationAxis = source.Cross(dest);
        // For non-parallel vectors the cross product is perpendicular to both and serves as the
        // axis; when its length is 1e-8 or less the vectors count as parallel and fall through.
        if (rotationAxis.Length() > 1e-8) return BuildRotationAroundAxis(rotationAxis.Normalize(), Math.Acos(Vector3.AngleCos(source, dest)));
        // Opposite directions, such as (0,0,1) to (0,0,-1), have no unique axis, so a half turn
        // about any perpendicular axis is used; same-direction or near-zero source gets Identity.
        if (source.Dot(dest) < 0.0 && source.Length() >= 1e-8) return BuildRotationAroundAxis(source.MakeOrthogonalVector(), Math.PI);
        return Identity;
    }

    public Vector3 Transform(Vector3 v) => new (
        E00 * v.X + E01 * v.Y + E02 * v.Z + E03,
        E10 * v.X + E11 * v.Y + E12 * v.Z + E13,
        E20 * v.X + E21 * v.Y + E22 * v.Z + E23
    );
    
    public Mesh Transform(Mesh source)
    {
        var transformedMesh = new Mesh(source);
        for (var i = 0; i < transformedMesh.Vertices.Count; i++)
            transformedMesh.Vertices[i] =
                Transform(new Vector3(transformedMesh.Vertices[i])).ToPoint();
        return transformedMesh;
    }

    /// <summary>
    /// Unset fields default to zero, so the translation column is zero.
    /// </summary>
    public static readonly TransformationMatrix Identity = new ()
    {
        E00 = 1.0,
        E11 = 1.0,
        E22 = 1.0,
    };
}
