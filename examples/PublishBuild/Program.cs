// The publisher's side: turns a game build folder into what the update server serves, a
// manifest.json beside objects/. Chunks that an earlier manifest.json in the server folder
// already lists are not written again.
//   dotnet run --project examples/PublishBuild -- <build folder> <server folder> <version>
using ObroVel.Update;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: PublishBuild <build folder> <server folder> <version>");
    return 2;
}
var (build, server, version) = (args[0], args[1], args[2]);
var manifestFile = Path.Combine(server, "manifest.json");
var published = File.Exists(manifestFile)
    ? UpdateManifest.Parse(File.ReadAllBytes(manifestFile)).AllChunks
        .DistinctBy(c => c.Sha256).ToDictionary(c => c.Sha256, c => c.Stored)
    : new Dictionary<string, long>();

var (manifest, written) = ManifestBuilder.Build(build, version, Installation.GameExe, server, published, Console.WriteLine);
File.WriteAllBytes(manifestFile, manifest.ToJson());
Console.WriteLine($"version {manifest.Version}: {manifest.Files.Count} file(s), {written} new object(s) in {Path.GetFullPath(server)}");
return 0;
