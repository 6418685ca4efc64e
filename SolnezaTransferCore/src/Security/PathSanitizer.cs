using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Security;

// Chemins des fichiers reçus : toujours sous le dossier de réception.
public static class PathSanitizer
{
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

    // Le chemin relatif de l'expéditeur (dossiers séparés par / ou \) : les segments vides, "." et
    // ".." sont retirés, les caractères interdits dans un nom remplacés par '_'.
    public static string ResolveSafeDestinationPath(string receiveDirectory, string relativePath)
    {
        var segments = relativePath.Split('/', '\\')
            .Where(s => s.Length > 0 && s != "." && s != "..")
            .Select(s => string.Concat(s.Select(c => Array.IndexOf(InvalidNameChars, c) >= 0 ? '_' : c)))
            .ToList();
        if (segments.Count == 0) segments.Add("fichier");
        return Path.Combine(Path.GetFullPath(receiveDirectory), Path.Combine(segments.ToArray()));
    }

    // Null quand le fichier existe et doit être ignoré.
    public static string? ApplyDuplicatePolicy(string path, DuplicatePolicy policy)
    {
        if (!File.Exists(path) || policy == DuplicatePolicy.Overwrite) return path;
        if (policy == DuplicatePolicy.Skip) return null;

        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(directory, $"{name} ({n}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    // Espace libre du volume qui contient le dossier.
    public static bool HasEnoughDiskSpace(string directory, long requiredBytes, out long availableBytes)
    {
        availableBytes = new DriveInfo(Path.GetFullPath(directory)).AvailableFreeSpace;
        return availableBytes >= requiredBytes;
    }
}
