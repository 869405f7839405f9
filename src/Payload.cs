/*
 * Finds the package by reading the fixed-length trailer from the end of the setup file, checking
 * its marker and declared length, then seeking back to where the zip starts. The zip is copied to
 * destination in 1 MiB chunks while each chunk is fed to a SHA-256 hash, and only after the whole
 * copy is the hash compared with the trailer's hex digits. Every failure becomes an
 * InvalidDataException, worded in the user's language by SetupText.S.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PhotoPrint.Setup;

namespace PhotoPrint.Install;

/// <summary>
/// The application's zip appended to the setup executable, followed by a fixed trailer in ASCII
/// (pack.sh writes it): the zip's length as 20 decimal digits, its SHA-256 as 64 hex digits, then Marker.
/// </summary>
internal static class Payload
{
    internal const string Marker = "PHOTOPRINT-PKG-1";
    /// <summary>
    /// With the 16-character Marker this is 20 + 64 + 16 = 100 bytes.
    /// </summary>
    private static readonly int TrailerLength = 20 + 64 + Marker.Length;

    /// <summary>Copies the package out of setup to destination, reporting 0 to 100, and checks its hash.</summary>
    internal static void Extract(string? setup, string destination, IProgress<double>? progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(setup);
        using var input = File.OpenRead(setup);
        // A file shorter than the trailer cannot carry one, and seeking back by 100 bytes would
        // land before its start.
        if (input.Length < TrailerLength) throw NoPackage(setup);
        var trailer = new byte[TrailerLength];
        input.Seek(-TrailerLength, SeekOrigin.End);
        input.ReadExactly(trailer);
        var text = Encoding.ASCII.GetString(trailer);
        // NumberStyles.None rejects signs and spaces, and 20 digits beyond long's range fail to
        // parse. The length must fit before the trailer: in a 1000-byte file it may be at most
        // 900.
        if (!text.EndsWith(Marker, StringComparison.Ordinal)
            || !long.TryParse(text.AsSpan(0, 20), NumberStyles.None, CultureInfo.InvariantCulture, out var length)
            || length > input.Length - TrailerLength)
            throw NoPackage(setup);
        var expected = text.Substring(20, 64);

        progress?.Report(0);
        // The zip starts at end minus trailer minus length; with a 1000-byte file and length 900
        // this is offset 0.
        input.Seek(-TrailerLength - length, SeekOrigin.End);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var output = File.Create(destination))
        {
            var buffer = new byte[1 << 20];
            for (var done = 0L; done < length;)
            {
                token.ThrowIfCancellationRequested();
                // Every chunk is 1 MiB except the last, which takes only what remains, so the cast
                // to int cannot overflow.
                var read = (int)Math.Min(buffer.Length, length - done);
                input.ReadExactly(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
                done += read;
                progress?.Report(100d * done / length);
            }
        }
        // ToHexString gives uppercase hex, and the case-insensitive comparison also accepts
        // lowercase digits in the trailer.
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(SetupText.S("The installation package in " + setup + " is damaged.", "Инсталационният пакет в " + setup + " е повреден."));
    }

    private static InvalidDataException NoPackage(string setup) =>
        new(SetupText.S("No installation package was found in " + setup + ".", "В " + setup + " няма инсталационен пакет."));
}
