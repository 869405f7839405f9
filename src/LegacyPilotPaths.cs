namespace PhotoPrint.Setup;

/// <summary>Where the earlier per-account test version (Product.LegacyName) lives for one Windows account.</summary>
internal sealed record LegacyPilotPaths(string ProgramFolder, string StartMenuShortcut, string DesktopShortcut)
{
    internal static LegacyPilotPaths CurrentUser => For(null);

    /// <summary>The same layout under root, as Product lays out its folders under Product.TestRoot.</summary>
    internal static LegacyPilotPaths Under(string root) => For(root);

    private static LegacyPilotPaths For(string? root) => new(
        Path.Combine(Product.Folder(Environment.SpecialFolder.LocalApplicationData, root), "Programs", Product.LegacyName),
        Path.Combine(Product.Folder(Environment.SpecialFolder.Programs, root), Product.LegacyName + ".lnk"),
        Path.Combine(Product.Folder(Environment.SpecialFolder.DesktopDirectory, root), Product.LegacyName + ".lnk"));

    /// <summary>Deletes the test version's program and shortcuts, skipping what isn't there; its orders and settings stay.</summary>
    internal void Remove()
    {
        if (Directory.Exists(ProgramFolder)) Directory.Delete(ProgramFolder, true);
        foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
            if (File.Exists(shortcut)) File.Delete(shortcut);
    }
}
