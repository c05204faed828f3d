/*
 * Derives a machine fingerprint: five environment values joined with "|", hashed with SHA-256 and
 * returned as 64 uppercase hex characters. A renamed machine or a changed processor count produces
 * a different fingerprint.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lordadex.Licensing;

public static class LicenseCallHomeMachineFingerprint
{
    public static string Create()
    {
        const string separator = "|";
        var raw = string.Join(separator,
        [
            Environment.MachineName,
            Environment.UserDomainName,
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem,
            Environment.ProcessorCount
        ]);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
