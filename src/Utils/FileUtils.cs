/*
 * Writes meshes as binary STL: an 80-byte zero header, a 32-bit facet count, then for each facet a
 * normal, three vertices as 32-bit floats and a zero attribute word.
 */
using System.Text.Json;
using LanlaZa.CAMair.Api.Protocol.V1;

namespace DCAMair.Utils;

public class FileUtils
{
    public static void SaveStl(Mesh model, string fileName, FacetIdList? facetsToExport = null)
    {
        using var writer = new BinaryWriter(File.Create(fileName));
        // With a FacetIdList only the listed facets are written, in list order, and a repeated id
        // is written twice; without one, every facet is.
        var facets = facetsToExport == null ? model.Facets.ToArray() : facetsToExport.Ids.Select(id => model.Facets[id]).ToArray();
            
        byte[] header = new byte[80];
        writer.Write(header);
            
        // BinaryWriter stores an int as 4 little-endian bytes, matching the STL count field.
        writer.Write(facets.Length);
            
        foreach (var facet in facets)
        {
            WriteDirection(writer, facet.Normal);
                
            WriteVertex(writer, model.Vertices[facet.V0Idx]);
            WriteVertex(writer, model.Vertices[facet.V1Idx]);
            WriteVertex(writer, model.Vertices[facet.V2Idx]);
                
            // Each record is 50 bytes: 12 floats of 4 bytes plus this 2-byte attribute.
            writer.Write((short)0);
        }
    }
    
    
    public static void SaveStl2(Mesh model, string fileName, List<int> _outerList)
    {
        using var writer = new BinaryWriter(File.Create(fileName));
        var facets = model.Facets.ToArray();
            
        byte[] header = new byte[80];
        writer.Write(header);
            
        writer.Write(facets.Length);
            
        foreach (var facet in facets)
        {
            WriteDirection(writer, facet.Normal);
                
            WriteVertex(writer, model.Vertices[facet.V0Idx]);
            WriteVertex(writer, model.Vertices[facet.V1Idx]);
            WriteVertex(writer, model.Vertices[facet.V2Idx]);
                
            writer.Write((short)0);
        }
    }
    
    private static void WriteDirection(BinaryWriter writer, DirectionVector direction)
    {
        // Doubles are narrowed to float as binary STL requires, keeping about seven significant
        // digits.
        writer.Write((float)direction.X);
        writer.Write((float)direction.Y);
        writer.Write((float)direction.Z);
    }

    private static void WriteVertex(BinaryWriter writer, Point3d vertex)
    {
        writer.Write((float)vertex.X);
        writer.Write((float)vertex.Y);
        writer.Write((float)vertex.Z);
    }
}
