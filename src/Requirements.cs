/*
 * Measures free disk space on the install drive and the memory available to the runtime, and
 * returns them as two requirements. Free space is blocking, so too little of it should stop the
 * install; memory only warns.
 */
namespace PhotoPrint.Setup;

internal sealed record Requirement(string Name, string Detail, bool Passed, bool Blocking);

internal static class Requirements
{
    /// <summary>
    /// Binary gigabytes: "2 GB" means 2 × 2^30 bytes.
    /// </summary>
    private const double GB = 1024d * 1024 * 1024;

    /// <summary>Free space on the drive of root (which may not exist yet) blocks; too little memory only warns.</summary>
    internal static IReadOnlyList<Requirement> Evaluate(string root)
    {
        // GetFullPath and GetPathRoot give the drive even when root does not exist yet, which
        // DriveInfo needs.
        var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace / GB;
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / GB;
        return new[]
        {
            new Requirement(SetupText.S("Free disk space", "Свободно място на диска"),
                SetupText.S($"{free:0.#} GB free, at least 2 GB needed", $"{free:0.#} GB свободни, нужни са поне 2 GB"), free >= 2, true),
            new Requirement(SetupText.S("Memory", "Памет"),
                SetupText.S($"{memory:0.#} GB, at least 4 GB recommended", $"{memory:0.#} GB, препоръчват се поне 4 GB"), memory >= 4, false)
        };
    }
}
