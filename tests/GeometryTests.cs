/*
 * Checks TransformationMatrix against cases worked by hand: turning a direction onto -Z, and a
 * quarter turn of a mesh about Z.
 */
using DCAMair.Geometry;
using LanlaZa.CAMair.Api.Protocol.V1;
using Xunit;

namespace DCAMair.Tests;

public class GeometryTests
{
    [Theory]
    [InlineData(1.0, 2.0, 3.0)]   // an arbitrary direction: turned about the common perpendicular
    [InlineData(0.0, 0.0, 2.0)]   // the opposite direction: a half turn about any perpendicular
    [InlineData(0.0, 0.0, -0.5)]  // the same direction: the identity
    public void BuildRotationToReorientDirection_TurnsTheDirectionOntoMinusZ(double x, double y, double z)
    {
        var direction = new Vector3(x, y, z);
        var minusZ = new Vector3(0.0, 0.0, -1.0);

        // A rotation keeps length, so a direction of length L must end at (0, 0, -L); for (0, 0,
        // 2) that is (0, 0, -2).
        var turned = TransformationMatrix.BuildRotationToReorientDirection(direction, minusZ).Transform(direction);

        Assert.Equal(0.0, turned.X, 9);
        Assert.Equal(0.0, turned.Y, 9);
        Assert.Equal(-direction.Length(), turned.Z, 9);
    }

    [Fact]
    public void TransformOfAMesh_TurnsACopyAndLeavesTheSourceUnchanged()
    {
        var source = new Mesh { Vertices = { new Point3d { X = 1.0, Y = 2.0, Z = 3.0 } } };
        // The axis has length 5, so the test also covers an axis that is not unit length. Turning
        // (1, 2, 3) by +90° about Z gives (-2, 1, 3).
        var quarterTurnAboutZ = TransformationMatrix.BuildRotationAroundAxis(new Vector3(0.0, 0.0, 5.0), Math.PI / 2);

        var turned = quarterTurnAboutZ.Transform(source);

        Assert.Equal(new Point3d { X = 1.0, Y = 2.0, Z = 3.0 }, source.Vertices[0]);
        Assert.Equal(-2.0, turned.Vertices[0].X, 9);
        Assert.Equal(1.0, turned.Vertices[0].Y, 9);
        Assert.Equal(3.0, turned.Vertices[0].Z, 9);
    }
}
