/*
 * Describes one installer update, with its version, download URI, expected SHA-256 text and
 * optional notes, date and info link, derives a local file name for it, and defines an exception
 * for update failures.
 */
using System;
using System.IO;

namespace VPrinter.Core.Updates
{
    public sealed record UpdateInfo(
        Version Version,
        Uri MsiUri,
        string Sha256,
        string? Notes,
        DateOnly? ReleaseDate,
        Uri? InfoUri)
    {
        public string FileName
        {
            get
            {
                var name = Path.GetFileName(MsiUri.LocalPath);
                // The URI's last path segment is kept only if it ends in .msi (any case) and has
                // no invalid file-name characters; otherwise the name is built from the formatted
                // version.
                return name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                    && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                    ? name
                    : $"WelderixPrinter-{UpdateVersion.Format(Version)}-x64.msi";
            }
        }
    }

    public sealed class UpdateException : Exception
    {
        public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
