using Microsoft.Win32;

namespace PhotoPrint.Setup;

/// <summary>The product's fixed facts and the places it is installed to, for every account of the machine.</summary>
internal static class Product
{
    internal const string Name = "LorneNor Professional";
    internal const string Notice = "";
    internal const string ExecutableFile = "LorneNorProfessional.exe";
    internal const string Marker = "LorneNorProfessional.setup";
    internal const string StateFolder = "LorneNorProfessional";
    internal const string Shortcut = Name;
    internal const string LegacyName = Name + " RC";
    internal const RegistryHive Hive = RegistryHive.LocalMachine;
    internal const string ProductCode = "{72EE000D-9056-4670-A8E4-2D14AD51EC7A}";
    internal const string RegistryKey = @"Software\" + Name;

    internal static readonly string Version = typeof(Product).Assembly.GetName().Version!.ToString(3);

    /// <summary>When set, every folder lies under this one, so that an install can be tried in a plain folder.</summary>
    internal static readonly string? TestRoot = Environment.GetEnvironmentVariable("LORNENOR_SETUP_TEST_ROOT");

    internal static string Root => Path.Combine(Folder(Environment.SpecialFolder.ProgramFiles, TestRoot), Name);
    internal static string App => Path.Combine(Root, "app");
    internal static string Executable => Path.Combine(App, ExecutableFile);
    internal static string DesktopFolder => Folder(Environment.SpecialFolder.CommonDesktopDirectory, TestRoot);
    internal static string ProgramsFolder => Folder(Environment.SpecialFolder.CommonPrograms, TestRoot);

    /// <summary>The special folder, or under root a folder of the same name.</summary>
    internal static string Folder(Environment.SpecialFolder folder, string? root) =>
        root is null ? Environment.GetFolderPath(folder) : Path.Combine(root, folder.ToString());
}
