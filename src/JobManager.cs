/*
 * Handles job requests: it declares which inputs a job needs, stores each incoming job in a new
 * GUID-named folder under JobDataPath, and sends a status message. StartJob makes sure the base
 * folder exists, then calls SaveJobAsJson for each item. SaveJobAsJson rotates the mesh so its
 * mount direction points along -Z, writes the mesh and job description to files, and updates
 * savedResult and workCount. Those two fields are state shared with any code holding this
 * instance.
 */
using System.Text.Json;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using LanlaZa.CAMair.Api.Protocol.V1;
using DCAMair.Geometry;

using Vector3 = DCAMair.Geometry.Vector3;
using DCAMair.Utils;

namespace DCAMair;

public class JobManager
{
    private readonly Action<string> _log;
    public static readonly string JobDataPath = @"C:/ddstemp/3shape"; // Temporary directory <drive>:/ddstemp
    public string? savedResult;
    /// <summary>
    /// Incremented once per saved job and never reset here.
    /// </summary>
    public int workCount;
    
    public List<MachineIdentifier> MachineIds
        => new() { new MachineIdentifier() {MachineModelId = "RAYMill C", ManufacturerId = "RAY"} };
    public  List<MachineIdentifier> MachineIdsRayMillC
        => new() { new MachineIdentifier() {MachineModelId = "RAYMill C", ManufacturerId = "RAY"} };
    
    public  List<MachineIdentifier> MachineIdsNEXODM1
        => new() { new MachineIdentifier() {MachineModelId = "NEXOD M1", ManufacturerId = "WELDAVIK"} };
    
    public string PicDisplayName = "D+CAM Air";
    
    
    public JobManager(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Asks for mesh, mount direction and material; nothing is awaited, so the task completes at
    /// once.
    /// </summary>
    public async Task<GetNeededDataResponse> GetNeededData(GetNeededDataRequest request)
    {
        return new GetNeededDataResponse()
        {
            Mesh = true,
            MountDirection = true,
            Material = true
        };
    }
    
    
    /// <summary>
    /// Keys of the returned map are the incoming job ids; each value is the GUID folder name chosen
    /// by SaveJobAsJson.
    /// </summary>
    public Dictionary<string,string> StartJob(Dictionary<string,JobData> items)
    {
        if (!Directory.Exists(JobDataPath)) {
            Directory.CreateDirectory(JobDataPath);
        }

        var result = new Dictionary<string, string>();
        // An exception from one save ends the loop, so later items are not stored.
        foreach (var (jobId, jobData) in items)
        {
            result[jobId] = SaveJobAsJson(jobData);
        }
        return result;
    }
    
    
    public string SaveJobAsJson(JobData jobData)
    {
        // A fresh GUID per call puts repeated saves of the same job in separate folders.
        var jobId = System.Guid.NewGuid().ToString();
        var dir = Path.Combine(JobDataPath, jobId);
        Directory.CreateDirectory(dir);

        // Carries MountDirection onto (0,0,-1); a mount direction that already points that way
        // yields Identity.
        var transformationMatrix = TransformationMatrix.BuildRotationToReorientDirection(new Vector3(jobData.MountDirection), new Vector3(0.0, 0.0, -1.0));
        var transformedJobMesh = transformationMatrix.Transform(jobData.Mesh);
            
        var options = new JsonSerializerOptions { WriteIndented = true };
        string jsonMesh = System.Text.Json.JsonSerializer.Serialize(transformedJobMesh, options);
        File.WriteAllText(Path.Combine(dir, "rotatedMesh_0.json"), jsonMesh); // Serialized Mesh in json file stored in temporary folder  
        
        // Only the last facet mark keyed "OuterSurface" is kept; with none, _outerList stays an
        // empty list and its size prints as 0.
        KeyValuePair<string, FacetIdList>[] arr = jobData.Mesh.FacetMarks.ToArray();
        System.Console.WriteLine(arr.Length);
        FacetIdList? _outerList = new FacetIdList();

        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i].Key == "OuterSurface")
            {
                System.Console.WriteLine(arr[i].Key);
                _outerList = arr[i].Value;
            }
        }
       
        System.Console.Write("outer list : ");
        System.Console.WriteLine(_outerList.CalculateSize());
        
        File.WriteAllText(Path.Combine(dir, "JobDescription_0.json"), jobData.JobDescription.ToString());

        System.Console.WriteLine("jobPath" + dir);
        _log($"Job result saved to: {dir}");
        // Holds only the most recently saved folder.
        savedResult = dir;
        workCount++;
       
       return jobId;
    }

    
    
    /// <summary>
    /// Writes a single NotImplemented status with an empty error record, then returns.
    /// </summary>
    public async Task SendJobStatusUpdatesForJob(IServerStreamWriter<JobStatusResponse> responseStream)
    {
        await responseStream.WriteAsync(new JobStatusResponse
        {
            TimeStamp =
                Timestamp.FromDateTime(
                    DateTime.UtcNow),
            CurrentStatus = JobStatus.NotImplemented,
            JobStatusErrorData = new JobStatusErrorData{
                Category = ErrorCategory.NotUsed,
                ErrorId = string.Empty,
                ErrorDetails = string.Empty
            }
        });
    }
}
