/*
 * Pairing tests between two engines A and B provided by Peers. They check that a pairing is kept
 * on both sides and survives a restart, and that a wrong code, a replaced code or a mismatched
 * fingerprint leaves no pairing.
 */
using System.Collections.Concurrent;
using System.Security.Authentication;

namespace Solneza.Transfer.Core.Tests;

public class PairingTests
{
    [Fact]
    public async Task PairingWithShownCodeIsKeptOnBothSidesAcrossRestart()
    {
        using var p = new Peers();
        Assert.True(await p.PairAsync());

        Assert.True(p.A.PairingManager.IsDevicePaired(p.B.DeviceId, p.B.CertificateManager.FingerprintSha256));
        Assert.True(p.B.PairingManager.IsDevicePaired(p.A.DeviceId, p.A.CertificateManager.FingerprintSha256));

        // A newly created A with the same fingerprint that still trusts B shows that the
        // certificate and the pairing list are reloaded from storage.
        var restarted = p.Create("A");
        Assert.Equal(p.A.CertificateManager.FingerprintSha256, restarted.CertificateManager.FingerprintSha256);
        Assert.True(restarted.PairingManager.IsDevicePaired(p.B.DeviceId, p.B.CertificateManager.FingerprintSha256));
    }

    [Fact]
    public async Task WrongOrReplacedCodeAndWrongFingerprintAreRefused()
    {
        using var p = new Peers();
        var alerts = new ConcurrentQueue<string>();
        p.A.SecurityAlert += alerts.Enqueue;

        // "abc" can never equal a six-digit code, so pairing returns false instead of throwing,
        // and A raises a code alert.
        Assert.False(await p.B.PairWithDeviceAsync("127.0.0.1", p.A.Port, "abc"));
        Assert.Contains(alerts, a => a.Contains("code invalide"));

        var replaced = p.A.PairingManager.CurrentPairingCode;
        p.A.PairingManager.GenerateNewPairingCode();
        // After GenerateNewPairingCode the previous code is refused just like a wrong one.
        Assert.False(await p.B.PairWithDeviceAsync("127.0.0.1", p.A.Port, replaced));

        // B expects A to present B's own fingerprint, so the certificate check fails with an
        // exception before the code is used, and A records nothing.
        await Assert.ThrowsAsync<AuthenticationException>(() => p.B.PairWithDeviceAsync(
            "127.0.0.1", p.A.Port, p.A.PairingManager.CurrentPairingCode, p.B.CertificateManager.FingerprintSha256));
        Assert.Null(p.A.PairingManager.GetPairedDevice(p.B.DeviceId));
    }
}
