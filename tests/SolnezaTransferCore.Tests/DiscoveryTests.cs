/*
 * Runs real discovery services on the shared UDP discovery port and waits for them to find each
 * other. WaitForAsync polls a service's device list. The first test checks a failed Start followed
 * by recovery, mutual discovery without self-listing, the reported address, and discovery again
 * after Stop and Start. The second test sends raw datagrams to check that only the expected magic
 * value is accepted.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Solneza.Transfer.Core.Discovery;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Tests;

// Diffuse sur le réseau local comme le programme : à lancer dans ../shared/isolated.
public class DiscoveryTests
{
    private static async Task<DeviceInfo> WaitForAsync(LanDiscoveryService service, string deviceId)
    {
        // Polls every 100 ms for up to 15 seconds, then throws TimeoutException.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            var device = service.GetDiscoveredDevices().FirstOrDefault(d => d.DeviceId == deviceId);
            if (device is not null) return device;
        }
        throw new TimeoutException(deviceId + " non découvert.");
    }

    [Fact]
    public async Task TwoServicesSeeEachOtherButNotThemselvesAndRestartAfterFailedStart()
    {
        using var a = new LanDiscoveryService("disc-a", "Poste A", 5001, "EMPREINTE-A");
        using var b = new LanDiscoveryService("disc-b", "Poste B", 5002, "EMPREINTE-B");
        // Port tenu par un autre programme : Start échoue, puis réussit une fois le port libéré.
        using (new UdpClient(new IPEndPoint(IPAddress.Any, LanDiscoveryService.DiscoveryPort)))
            Assert.Throws<SocketException>(a.Start);
        a.Start();
        b.Start();

        var seenByA = await WaitForAsync(a, "disc-b");
        var seenByB = await WaitForAsync(b, "disc-a");
        Assert.Equal(("Poste B", 5002, "EMPREINTE-B"), (seenByA.DeviceName, seenByA.Port, seenByA.CertificateFingerprint));
        Assert.Equal(("Poste A", 5001, "EMPREINTE-A"), (seenByB.DeviceName, seenByB.Port, seenByB.CertificateFingerprint));
        var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address);
        // Both services run on this machine, so the address recorded for B must be one of the
        // local unicast addresses.
        Assert.Contains(IPAddress.Parse(seenByA.IpAddress), localAddresses);
        Assert.DoesNotContain(a.GetDiscoveredDevices(), d => d.DeviceId == "disc-a");

        a.Stop();
        // After the restart, the test waits up to 15 s for an update that lists disc-b again.
        var again = new TaskCompletionSource();
        a.DevicesUpdated += list => { if (list.Any(d => d.DeviceId == "disc-b")) again.TrySetResult(); };
        a.Start();
        await again.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task DatagramWithoutMagicIsIgnored()
    {
        using var service = new LanDiscoveryService("disc-c", "Poste C", 5003, "EMPREINTE-C");
        service.Start();
        using var probe = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, LanDiscoveryService.DiscoveryPort);
        // The datagram with the wrong magic is sent first, then the one with the accepted magic.
        foreach (var (magic, id) in new[] { ("AUTRE", "intrus"), ("SOLNEZA_V1", "sonde") })
        {
            // Platform is sent as its name, and the assertion below checks that it is read as
            // DevicePlatform.Android.
            var json = $"{{\"Magic\":\"{magic}\",\"DeviceId\":\"{id}\",\"DeviceName\":\"x\",\"Platform\":\"Android\",\"Port\":1}}";
            await probe.SendAsync(Encoding.UTF8.GetBytes(json), target);
        }

        var sonde = await WaitForAsync(service, "sonde");
        Assert.Equal(DevicePlatform.Android, sonde.Platform);
        Assert.DoesNotContain(service.GetDiscoveredDevices(), d => d.DeviceId == "intrus");
    }
}
