/*
 * Test helper that puts two transfer engines under one temporary root. B pairs with A using the
 * pairing code A currently shows, then sends byte arrays that are first written as source files,
 * with a 30-second limit. Dispose disposes A, then deletes the whole root.
 */
using Solneza.Transfer.Core.Engine;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Tests;

// Deux moteurs en boucle locale, chacun avec ses dossiers temporaires : A reçoit (serveur sur un
// port choisi par le système), B envoie.
internal sealed class Peers : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each Peers instance gets its own temporary root, so tests never see each other's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("solneza-").FullName;

    public FileTransferEngine A { get; }
    public FileTransferEngine B { get; }

    public Peers()
    {
        A = Create("A");
        A.StartServer();
        B = Create("B");
    }

    // Un nouveau moteur sur les dossiers de `name`, comme au redémarrage du programme.
    public FileTransferEngine Create(string name)
        => new(name + "-id", "Appareil " + name, Path.Combine(_root, name, "stockage"), Path.Combine(_root, name, "recus"), port: 0);

    public string Received(string relativePath) => Path.Combine(A.ReceiveDirectory, relativePath);

    public Task<bool> PairAsync() => B.PairWithDeviceAsync("127.0.0.1", A.Port, A.PairingManager.CurrentPairingCode);

    public async Task<TransferReport> SendAsync(params (string RelativePath, byte[] Content)[] files)
    {
        // A new GUID-named folder for each call keeps earlier source files from being overwritten.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "source", Guid.NewGuid().ToString("N"))).FullName;
        var list = files.Select((f, i) =>
        {
            // Files on disk are named f0, f1 and so on, so the receiver only sees RelativePath.
            var fullPath = Path.Combine(folder, "f" + i);
            File.WriteAllBytes(fullPath, f.Content);
            return (fullPath, f.RelativePath);
        }).ToList();
        // WaitAsync raises TimeoutException after 30 seconds instead of letting a stuck transfer
        // hang the test.
        return await B.SendFilesAsync("127.0.0.1", A.Port, A.DeviceId, list).WaitAsync(Timeout);
    }

    public static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    public void Dispose()
    {
        A.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
