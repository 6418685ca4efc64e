/*
 * Holds the paired devices by DeviceId in memory and in a JSON list in the storage folder, along
 * with the current six-digit pairing code and its expiry time. The constructor loads the saved
 * list and creates the first code. One lock guards both the code and the device map, so several
 * connections can use the manager at once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Security;

// Appareils appairés (enregistrés dans le dossier de stockage) et code d'appairage affiché sur cet
// appareil, que l'autre appareil doit saisir.
public sealed class PairingManager
{
    private static readonly TimeSpan CodeValidity = TimeSpan.FromMinutes(5);
    private readonly string _filePath;
    private readonly object _lock = new();
    private readonly Dictionary<string, PairedDevice> _devices;

    public string CurrentPairingCode { get; private set; } = string.Empty;
    public DateTime PairingCodeExpiresAtUtc { get; private set; }

    public PairingManager(string storageDirectory)
    {
        Directory.CreateDirectory(storageDirectory);
        _filePath = Path.Combine(storageDirectory, "paired-devices.json");
        var saved = File.Exists(_filePath)
            ? JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(_filePath)) ?? new List<PairedDevice>()
            : new List<PairedDevice>();
        // ToDictionary throws if the saved file has the same DeviceId twice.
        _devices = saved.ToDictionary(d => d.DeviceId);
        GenerateNewPairingCode();
    }

    // Le nouveau code remplace l'ancien, qui n'est plus accepté.
    public void GenerateNewPairingCode()
    {
        lock (_lock)
        {
            // The upper bound is exclusive, so the range is 0 to 999999, and D6 pads with zeros:
            // 42 becomes "000042".
            CurrentPairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            PairingCodeExpiresAtUtc = DateTime.UtcNow + CodeValidity;
        }
    }

    public bool ValidatePairingCode(string? code)
    {
        lock (_lock)
            return code == CurrentPairingCode && DateTime.UtcNow < PairingCodeExpiresAtUtc;
    }

    public void AddOrUpdatePairedDevice(PairedDevice device)
    {
        lock (_lock)
        {
            _devices[device.DeviceId] = device;
            // The whole list is rewritten on every change, inside the lock, so two writes never
            // overlap.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_devices.Values.ToList()));
        }
    }

    public PairedDevice? GetPairedDevice(string deviceId)
    {
        lock (_lock)
            return _devices.GetValueOrDefault(deviceId);
    }

    public bool IsDevicePaired(string deviceId, string fingerprint)
    {
        var device = GetPairedDevice(deviceId);
        // The DeviceId and the certificate fingerprint must both match; the fingerprint comparison
        // ignores letter case.
        return device is not null && string.Equals(device.CertificateFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase);
    }
}
