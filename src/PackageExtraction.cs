using System.IO.Compression;

namespace PhotoPrint.Install;

internal static class PackageExtraction
{
    /// <summary>The mutex the main program holds while it runs; Global\ makes an instance in any Windows account visible.</summary>
    internal const string InstanceMutex = @"Global\LorneNorProfessional.Instance";

    /// <summary>Extracts every entry of zip, folders included, into folder, reporting 0 to 100.</summary>
    internal static void Extract(string zip, string folder, IProgress<double>? progress)
    {
        using var archive = ZipFile.OpenRead(zip);
        progress?.Report(0);
        for (var i = 0; i < archive.Entries.Count; i++)
        {
            var entry = archive.Entries[i];
            var path = Path.Combine(folder, entry.FullName);
            if (entry.FullName.EndsWith('/'))
                Directory.CreateDirectory(path);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
            progress?.Report(100d * (i + 1) / archive.Entries.Count);
        }
    }
}
