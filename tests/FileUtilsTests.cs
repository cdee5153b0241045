/*
 * Checks the binary STL that FileUtils writes. Each test saves a two-facet mesh to one temporary
 * file and reads the bytes back at fixed offsets. The layout read is an 80-byte header, a 32-bit
 * facet count at offset 80, and then 50-byte records from offset 84, each holding twelve floats
 * (the normal and three vertices) and a 16-bit attribute.
 */
using DCAMair.Utils;
using LanlaZa.CAMair.Api.Protocol.V1;
using Xunit;

namespace DCAMair.Tests;

public class FileUtilsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty temporary file,
    /// which Dispose removes.
    /// </summary>
    private readonly string _file = Path.GetTempFileName();

    public void Dispose() => File.Delete(_file);

    // Two facets over four vertices; facet i's first vertex has X = 10 * (i + 1).
    private static Mesh TwoFacets() => new()
    {
        Vertices =
        {
            new Point3d { X = 10.0, Y = 1.5, Z = -2.0 },
            new Point3d { X = 20.0 },
            new Point3d { Y = 1.0 },
            new Point3d { Z = 1.0 },
        },
        Facets =
        {
            new Facet { V0Idx = 0, V1Idx = 2, V2Idx = 3, Normal = new DirectionVector { X = 0.25, Y = 0.5, Z = 1.0 } },
            new Facet { V0Idx = 1, V1Idx = 2, V2Idx = 3, Normal = new DirectionVector { Z = -1.0 } },
        }
    };

    // The X of the first vertex of every facet record, read from the binary STL layout.
    private List<float> FirstVertexXOfEachRecord(byte[] stl)
    {
        var count = BitConverter.ToInt32(stl, 80);
        // The length check ties the count to the records actually written: with two facets the
        // file must be 84 + 2 * 50 = 184 bytes.
        Assert.Equal(84 + 50 * count, stl.Length);
        // Offset 12 inside a record skips the three normal floats and lands on the first vertex's
        // X.
        return Enumerable.Range(0, count).Select(i => BitConverter.ToSingle(stl, 84 + 50 * i + 12)).ToList();
    }

    [Fact]
    public void SaveStl_WritesHeaderCountAndOneRecordPerFacet()
    {
        FileUtils.SaveStl(TwoFacets(), _file);

        var stl = File.ReadAllBytes(_file);
        Assert.All(stl.Take(80), b => Assert.Equal(0, b));
        Assert.Equal(new List<float> { 10f, 20f }, FirstVertexXOfEachRecord(stl));
        // The first record: normal, three vertices, then a zero attribute.
        var floats = Enumerable.Range(0, 12).Select(i => BitConverter.ToSingle(stl, 84 + 4 * i)).ToArray();
        // Facet 0 uses vertices 0, 2 and 3, so its normal is followed by (10, 1.5, -2), (0, 1, 0)
        // and (0, 0, 1).
        Assert.Equal(new[] { 0.25f, 0.5f, 1f, 10f, 1.5f, -2f, 0f, 1f, 0f, 0f, 0f, 1f }, floats);
        Assert.Equal(0, BitConverter.ToInt16(stl, 84 + 48));
    }

    [Fact]
    public void SaveStl_WithFacetIds_WritesOnlyThoseInListOrder_AndThrowsForAnIdOutsideTheList()
    {
        // Ids may repeat and need not be sorted, and each id gives one record, so three ids give
        // three records.
        FileUtils.SaveStl(TwoFacets(), _file, new FacetIdList { Ids = { 1, 0, 1 } });
        Assert.Equal(new List<float> { 20f, 10f, 20f }, FirstVertexXOfEachRecord(File.ReadAllBytes(_file)));

        Assert.Throws<ArgumentOutOfRangeException>(() => FileUtils.SaveStl(TwoFacets(), _file, new FacetIdList { Ids = { 2 } }));
    }

    [Fact]
    public void SaveStl2_WritesEveryFacet()
    {
        // The list passed here does not narrow the output: both facets come out in mesh order.
        FileUtils.SaveStl2(TwoFacets(), _file, new List<int> { 1 });

        Assert.Equal(new List<float> { 10f, 20f }, FirstVertexXOfEachRecord(File.ReadAllBytes(_file)));
    }

    [Fact]
    public void SaveStl_AndSaveStl2_OverALongerFile_LeaveNothingOfItBehind()
    {
        var longer = new FacetIdList { Ids = { 0, 1, 0 } };

        // Writing three records first makes the later two-record write shorter, so any leftover
        // tail would show up as a wrong file length.
        FileUtils.SaveStl(TwoFacets(), _file, longer);
        FileUtils.SaveStl(TwoFacets(), _file);
        Assert.Equal(new List<float> { 10f, 20f }, FirstVertexXOfEachRecord(File.ReadAllBytes(_file)));

        FileUtils.SaveStl(TwoFacets(), _file, longer);
        FileUtils.SaveStl2(TwoFacets(), _file, new List<int>());
        Assert.Equal(new List<float> { 10f, 20f }, FirstVertexXOfEachRecord(File.ReadAllBytes(_file)));
    }
}
