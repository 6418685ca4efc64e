/*
 * Flat body used by every control message and serialized as JSON by FrameIO. Type tells which
 * message it is. Fields that a given message does not use keep their defaults, for example null
 * strings, false and zero.
 */
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Protocol;

// Corps JSON d'une trame ControlJson ; seuls les champs utiles au type de message sont remplis.
public sealed class ControlMessage
{
    public string Type { get; set; } = string.Empty;
    public string? TransferId { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public DevicePlatform Platform { get; set; }
    public string? Fingerprint { get; set; }
    public string? PairingCode { get; set; }
    public bool Accepted { get; set; }
    public string? Reason { get; set; }
    public List<TransferFileItem>? Files { get; set; }
    public string? FileId { get; set; }
    public string? RelativePath { get; set; }
    public long FileSize { get; set; }
    public string? Sha256 { get; set; }
    public long ResumeOffset { get; set; }
}
