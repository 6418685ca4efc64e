/*
 * Plain data types for the transfer code: enums for platform, direction, file kind, transfer state
 * and duplicate handling, plus property bags for discovered and paired peers, files, reports,
 * progress and incoming offers. None holds logic; LanDiscoveryService fills DeviceInfo from each
 * accepted broadcast.
 */
namespace Solneza.Transfer.Core.Models;

/// <summary>
/// Names are sent as text in discovery broadcasts and parsed by name.
/// </summary>
public enum DevicePlatform { Windows, Android }
public enum TransferDirection { Send, Receive }
public enum FileCategory { Photo, Video, Document, Folder, LargeFile, Other }
public enum TransferState
{
    Pending,
    WaitingConfirmation,
    InProgress,
    Paused,
    Completed,
    Failed,
    Cancelled,
    Rejected,
    PartiallyCompleted
}
public enum DuplicatePolicy { Rename, Skip, Overwrite }

// Appareil vu par la découverte UDP.
public sealed class DeviceInfo
{
    /// <summary>
    /// Discovery keys its table by this id and skips packets whose id is empty or equals the local
    /// one, so discovered entries never hold an empty id.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DevicePlatform Platform { get; set; }
    /// <summary>
    /// Taken from the packet's sender address, not from the JSON body.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// Stays empty when a broadcast carries no Fingerprint field.
    /// </summary>
    public string CertificateFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Set to DateTime.UtcNow on each accepted packet; entries older than 15 seconds against UtcNow
    /// are removed when the list is read, so this must stay UTC.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }
}

// Appareil appairé, reconnu ensuite par son identifiant et l'empreinte de son certificat.
public sealed class PairedDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DevicePlatform Platform { get; set; }
    public string CertificateFingerprint { get; set; } = string.Empty;
}

public sealed class TransferFileItem
{
    /// <summary>
    /// Each new item gets a fresh GUID in "N" form, 32 hex digits with no hyphens.
    /// </summary>
    public string FileId { get; set; } = Guid.NewGuid().ToString("N");
    public string RelativePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class TransferReport
{
    public string TransferId { get; set; } = string.Empty;
    public TransferDirection Direction { get; set; }
    public string RemoteDeviceId { get; set; } = string.Empty;
    public string RemoteDeviceName { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime CompletedAtUtc { get; set; }
    public TransferState FinalState { get; set; }
    public int TotalFiles { get; set; }
    public int SucceededFiles { get; set; }
    public int FailedFiles { get; set; }
    /// <summary>
    /// Get-only, so callers fill this list but cannot replace it.
    /// </summary>
    public List<string> FileNames { get; } = new();
    public long TotalBytesTransferred { get; set; }
    public double AverageSpeedMBps { get; set; }
    public bool Sha256Verified { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class TransferProgressInfo
{
    public string TransferId { get; set; } = string.Empty;
    public string CurrentFileName { get; set; } = string.Empty;
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public double SpeedMBps { get; set; }
    public TimeSpan EstimatedTimeRemaining { get; set; }
    public TransferState State { get; set; }
}

// Offre entrante soumise à l'utilisateur avant d'accepter le transfert.
public sealed class TransferOfferEventArgs : EventArgs
{
    public string TransferId { get; set; } = string.Empty;
    public string RemoteDeviceId { get; set; } = string.Empty;
    public string RemoteDeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a freshly made offer never has null Files.
    /// </summary>
    public IReadOnlyList<TransferFileItem> Files { get; set; } = Array.Empty<TransferFileItem>();
}
