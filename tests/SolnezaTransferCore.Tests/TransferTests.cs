/*
 * End-to-end transfer tests between two engines from Peers. p.SendAsync sends from B to A, and
 * p.Received points into A's receive folder. PairedAsync pairs both sides and makes A accept every
 * offer. NextReport catches the next TransferCompleted report, limited by Peers.Timeout. The tests
 * cover verified delivery with subfolders, refusal, duplicate names, resuming partial files,
 * pause, cancel and paths that try to leave the receive folder.
 */
using System.Collections.Concurrent;
using System.Text;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Tests;

public class TransferTests
{
    private static async Task<Peers> PairedAsync()
    {
        var p = new Peers();
        Assert.True(await p.PairAsync());
        p.A.ConfirmIncomingTransferAsync = _ => Task.FromResult(true);
        return p;
    }

    private static Task<TransferReport> NextReport(Solneza.Transfer.Core.Engine.FileTransferEngine engine)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raised the engine event.
        var tcs = new TaskCompletionSource<TransferReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays subscribed, but TrySetResult ignores every report after the first one.
        engine.TransferCompleted += r => tcs.TrySetResult(r);
        return tcs.Task.WaitAsync(Peers.Timeout);
    }

    [Fact]
    public async Task FilesAndSubfolderArriveVerifiedWithEventsOnBothSides()
    {
        using var p = await PairedAsync();
        var progressA = 0;
        var progressB = 0;
        p.A.ProgressChanged += _ => Interlocked.Increment(ref progressA);
        p.B.ProgressChanged += _ => Interlocked.Increment(ref progressB);
        var reportA = NextReport(p.A);
        var reportB = NextReport(p.B);
        byte[] a = Peers.RandomBytes(300_000), b = Peers.RandomBytes(1000);

        var sent = await p.SendAsync(("a.bin", a), ("dossier/b.bin", b));

        Assert.Equal(a, File.ReadAllBytes(p.Received("a.bin")));
        Assert.Equal(b, File.ReadAllBytes(p.Received(Path.Combine("dossier", "b.bin"))));
        // The sender's returned report is the same object it passes to TransferCompleted.
        Assert.Same(sent, await reportB);
        foreach (var report in new[] { sent, await reportA })
        {
            Assert.Equal(TransferState.Completed, report.FinalState);
            Assert.True(report.Sha256Verified);
            Assert.Equal(2, report.SucceededFiles);
        }
        Assert.True(progressA > 0 && progressB > 0);
    }

    [Fact]
    public async Task UnpairedPeerOrUnconfirmedOfferIsRejected()
    {
        using var p = new Peers();
        var alerts = new ConcurrentQueue<string>();
        p.A.SecurityAlert += alerts.Enqueue;
        // B ne connaît pas encore A : il refuse son certificat avant d'envoyer quoi que ce soit.
        Assert.Equal(TransferState.Failed, (await p.SendAsync(("a.txt", new byte[] { 1 }))).FinalState);
        Assert.DoesNotContain(alerts, a => a.Contains("Connexion inconnue refusée"));

        Assert.True(await p.PairAsync());
        // A null callback and a callback returning false both end Rejected with the same message.
        foreach (var handler in new Func<TransferOfferEventArgs, Task<bool>>?[] { null, _ => Task.FromResult(false) })
        {
            p.A.ConfirmIncomingTransferAsync = handler;
            var report = await p.SendAsync(("a.txt", new byte[] { 1 }));
            Assert.Equal(TransferState.Rejected, report.FinalState);
            Assert.Equal("Transfert refusé par l'utilisateur.", report.ErrorMessage);
        }

        // A ne reconnaît plus le certificat de B.
        p.A.PairingManager.AddOrUpdatePairedDevice(new PairedDevice { DeviceId = p.B.DeviceId, DeviceName = "B", CertificateFingerprint = "00" });
        var unpaired = await p.SendAsync(("a.txt", new byte[] { 1 }));
        Assert.Equal(TransferState.Rejected, unpaired.FinalState);
        Assert.Equal("Appareil non appairé. Veuillez d'abord appairer cet appareil.", unpaired.ErrorMessage);
        Assert.Contains(alerts, a => a.Contains("Connexion inconnue refusée"));
        Assert.False(File.Exists(p.Received("a.txt")));
    }

    [Fact]
    public async Task DuplicatePoliciesRenameSkipAndOverwrite()
    {
        using var p = await PairedAsync();
        Directory.CreateDirectory(p.A.ReceiveDirectory);
        File.WriteAllText(p.Received("a.txt"), "ancien");
        var sent = Encoding.UTF8.GetBytes("nouveau");

        // Rename twice creates a (1).txt and then a (2).txt. Skip keeps a.txt and still completes.
        // Overwrite replaces a.txt. No a (3).txt is ever created.
        foreach (var policy in new[] { DuplicatePolicy.Rename, DuplicatePolicy.Rename, DuplicatePolicy.Skip, DuplicatePolicy.Overwrite })
        {
            p.A.DuplicatePolicy = policy;
            Assert.Equal(TransferState.Completed, (await p.SendAsync(("a.txt", sent))).FinalState);
            Assert.Equal(policy == DuplicatePolicy.Overwrite ? "nouveau" : "ancien", File.ReadAllText(p.Received("a.txt")));
        }
        Assert.Equal("nouveau", File.ReadAllText(p.Received("a (1).txt")));
        Assert.Equal("nouveau", File.ReadAllText(p.Received("a (2).txt")));
        Assert.False(File.Exists(p.Received("a (3).txt")));
    }

    [Fact]
    public async Task PartialFileIsResumedOrRestartedAndCorruptPartFailsSha256()
    {
        using var p = await PairedAsync();
        byte[] ok = Peers.RandomBytes(600_000), ko = Peers.RandomBytes(600_000), shorter = Peers.RandomBytes(1000);
        Directory.CreateDirectory(p.A.ReceiveDirectory);
        // ok's part file holds the real first half and completes correctly. ko's part file is
        // 300,000 zeros and fails the SHA-256 check, leaving neither file. court's part file is
        // 5000 bytes, longer than the 1000-byte source, yet the received file matches the source.
        // This gives 2 succeeded, 1 failed, PartiallyCompleted and Sha256Verified false.
        File.WriteAllBytes(p.Received("ok.bin.m704part"), ok[..300_000]);
        File.WriteAllBytes(p.Received("ko.bin.m704part"), new byte[300_000]);
        File.WriteAllBytes(p.Received("court.bin.m704part"), new byte[5000]);

        var report = await p.SendAsync(("ok.bin", ok), ("ko.bin", ko), ("court.bin", shorter));

        Assert.Equal(ok, File.ReadAllBytes(p.Received("ok.bin")));
        Assert.Equal(shorter, File.ReadAllBytes(p.Received("court.bin")));
        Assert.False(File.Exists(p.Received("ko.bin")) || File.Exists(p.Received("ko.bin.m704part")));
        Assert.Equal((2, 1, TransferState.PartiallyCompleted, false),
            (report.SucceededFiles, report.FailedFiles, report.FinalState, report.Sha256Verified));
    }

    [Fact]
    public async Task PausedTransferWaitsForResume()
    {
        using var p = await PairedAsync();
        var paused = new TaskCompletionSource<string>();
        p.B.ProgressChanged += info =>
        {
            // TrySetResult succeeds only once, so only the first progress event pauses the
            // transfer.
            if (paused.TrySetResult(info.TransferId)) p.B.PauseTransfer(info.TransferId);
        };
        var send = p.SendAsync(("gros.bin", Peers.RandomBytes(2_000_000)));

        var id = await paused.Task.WaitAsync(Peers.Timeout);
        // The send must still be unfinished after 700 ms in the paused state.
        await Task.Delay(700);
        Assert.False(send.IsCompleted);
        p.B.ResumeTransfer(id);
        Assert.Equal(TransferState.Completed, (await send).FinalState);
    }

    [Fact]
    public async Task CancelledTransferEndsCancelledWithoutFinalFile()
    {
        using var p = await PairedAsync();
        var reportA = NextReport(p.A);
        // B cancels on every progress event; A's report must not be Completed, and no final file
        // may exist.
        p.B.ProgressChanged += info => p.B.CancelTransfer(info.TransferId);

        var report = await p.SendAsync(("gros.bin", Peers.RandomBytes(2_000_000)));

        Assert.Equal(TransferState.Cancelled, report.FinalState);
        Assert.NotEqual(TransferState.Completed, (await reportA).FinalState);
        Assert.False(File.Exists(p.Received("gros.bin")));
    }

    [Fact]
    public async Task RelativePathCannotLeaveReceiveFolder()
    {
        using var p = await PairedAsync();
        // Three forms that climb out of or sit outside the receive folder. The transfer still
        // completes, and each file lands under its last name directly in the receive folder.
        var report = await p.SendAsync(("../x", new byte[] { 1 }), ("..\\..\\y", new byte[] { 2 }), ("/z", new byte[] { 3 }));

        Assert.Equal(TransferState.Completed, report.FinalState);
        foreach (var (escaped, name) in new[] { ("../x", "x"), ("../../y", "y"), ("/z", "z") })
        {
            Assert.True(File.Exists(p.Received(name)));
            // For "/z", Path.Combine returns the rooted "/z" unchanged, so the check looks at the
            // path outside the folder that the file must not reach.
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine(p.A.ReceiveDirectory, escaped))));
        }
    }
}
