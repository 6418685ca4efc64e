/*
 * Moves files between paired devices over TLS, acting both as a listening receiver and as an
 * outgoing sender. The server path runs StartServer, then the accept loop, then a TLS handshake,
 * then a dispatch on the first control message to either pairing or an incoming transfer. The
 * client path runs PairWithDeviceAsync or SendFilesAsync, which speak the same protocol from the
 * other side. Each transfer is registered in a shared dictionary by id, so Pause, Resume and
 * Cancel calls reach it while it runs. Progress and final reports are raised through events.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Solneza.Transfer.Core.Models;
using Solneza.Transfer.Core.Protocol;
using Solneza.Transfer.Core.Security;

namespace Solneza.Transfer.Core.Engine;

// Moteur de transfert : serveur TCP + TLS, client TLS, protocole custom, SHA-256, reprise.
public sealed class FileTransferEngine : IDisposable
{
    public const int DefaultPort = 47705;

    /// <summary>
    /// Maps a transfer id to its pause flag and cancellation source; entries exist only while a
    /// send or receive is running and are removed in each method's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, TransferControl> _activeTransfers = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _serverCts;

    public string DeviceId { get; }
    public string DeviceName { get; }
    public int Port { get; private set; }
    public string ReceiveDirectory { get; set; }
    public DuplicatePolicy DuplicatePolicy { get; set; }
    public TlsCertificateManager CertificateManager { get; }
    public PairingManager PairingManager { get; }

    public event Action<TransferProgressInfo>? ProgressChanged;
    public event Action<TransferReport>? TransferCompleted;
    public event Action<string>? SecurityAlert;

    // Callback async de confirmation : reçoit les infos du transfert entrant,
    // retourne true si l'utilisateur accepte, false s'il refuse.
    public Func<TransferOfferEventArgs, Task<bool>>? ConfirmIncomingTransferAsync { get; set; }

    /// <summary>
    /// Creates the receive directory at once, so later path resolution and disk space checks find
    /// it present; certificate and pairing state are kept under storageDirectory.
    /// </summary>
    public FileTransferEngine(string deviceId, string deviceName, string storageDirectory, string receiveDirectory, int port = DefaultPort)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        Port = port;
        ReceiveDirectory = receiveDirectory;
        Directory.CreateDirectory(receiveDirectory);
        CertificateManager = new TlsCertificateManager(storageDirectory, deviceId, deviceName);
        PairingManager = new PairingManager(storageDirectory);
    }

    public void StartServer()
    {
        // Calling StartServer twice is a no-op while a listener exists; StopServer clears it so
        // the server can be started again.
        if (_listener is not null) return;
        _serverCts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, Port);
        _listener.Start();
        // Reads back the bound port, so passing 0 lets the system pick a free port and Port then
        // reports the real one.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs in the background, so StartServer returns as soon as the socket is
        // listening.
        _ = Task.Run(() => AcceptLoopAsync(_serverCts.Token));
    }

    public void StopServer()
    {
        // The token is cancelled before the listener stops, so the pending accept ends as a
        // cancellation and the loop exits; the same token also reaches every in-flight incoming
        // transfer and cancels it.
        _serverCts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _serverCts?.Dispose();
        _serverCts = null;
    }

    public void PauseTransfer(string transferId)
    { if (_activeTransfers.TryGetValue(transferId, out var c)) c.IsPaused = true; }

    public void ResumeTransfer(string transferId)
    { if (_activeTransfers.TryGetValue(transferId, out var c)) c.IsPaused = false; }

    public void CancelTransfer(string transferId)
    { if (_activeTransfers.TryGetValue(transferId, out var c)) c.Cts.Cancel(); }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                // Each connection gets its own task, so a slow handshake or a long receive never
                // blocks accepting the next client.
                _ = Task.Run(() => HandleIncomingClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    private async Task HandleIncomingClientAsync(TcpClient client, CancellationToken serverCt)
    {
        using (client)
        using (var sslStream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false, (_, _, _, _) => true))
        {
            try
            {
                // A client certificate is required so that RemoteCertificate is filled in; the
                // handlers below compute the peer fingerprint from it.
                await sslStream.AuthenticateAsServerAsync(
                    serverCertificate: CertificateManager.Certificate,
                    clientCertificateRequired: true,
                    enabledSslProtocols: SslProtocols.Tls12 | SslProtocols.Tls13,
                    checkCertificateRevocation: false);

                var first = await FrameIO.ReadControlAsync(sslStream, serverCt);
                // When no control message arrives, the connection is closed without a reply.
                if (first is null) return;

                // Message types other than the two handled here fall through, and the connection
                // is simply disposed.
                switch (first.Type)
                {
                    case MessageTypes.PairRequest:
                        await HandlePairRequestAsync(sslStream, first, serverCt);
                        break;
                    case MessageTypes.TransferOffer:
                        await HandleTransferOfferAsync(sslStream, first, serverCt);
                        break;
                }
            }
            catch (Exception ex)
            {
                SecurityAlert?.Invoke($"Connexion entrante fermée : {ex.Message}");
            }
        }
    }

    private async Task HandlePairRequestAsync(SslStream ssl, ControlMessage req, CancellationToken ct)
    {
        // The pairing code is checked first; a wrong code gets an explicit refusal and nothing is
        // stored.
        if (!PairingManager.ValidatePairingCode(req.PairingCode))
        {
            SecurityAlert?.Invoke($"Tentative d'appairage refusée depuis {req.DeviceName} ({req.DeviceId}) : code invalide.");
            await FrameIO.WriteControlAsync(ssl, new ControlMessage
            {
                Type = MessageTypes.PairResponse, Accepted = false,
                Reason = "Code d'appairage invalide ou expiré."
            }, ct);
            return;
        }

        // The fingerprint taken from the TLS handshake is stored in preference to the one the peer
        // declares in its message; the declared one is used only when no certificate was
        // presented.
        var remoteFp = ssl.RemoteCertificate is { } remoteCert ? TlsCertificateManager.ComputeFingerprint(remoteCert) : null;

        PairingManager.AddOrUpdatePairedDevice(new PairedDevice
        {
            DeviceId = req.DeviceId ?? Guid.NewGuid().ToString("N"),
            DeviceName = req.DeviceName ?? "Appareil",
            Platform = req.Platform,
            CertificateFingerprint = remoteFp ?? req.Fingerprint ?? string.Empty
        });

        await FrameIO.WriteControlAsync(ssl, new ControlMessage
        {
            Type = MessageTypes.PairResponse, Accepted = true,
            DeviceId = DeviceId, DeviceName = DeviceName, Platform = DevicePlatform.Windows,
            Fingerprint = CertificateManager.FingerprintSha256
        }, ct);
    }

    private async Task HandleTransferOfferAsync(SslStream ssl, ControlMessage offer, CancellationToken ct)
    {
        var remoteId = offer.DeviceId ?? string.Empty;
        var remoteName = offer.DeviceName ?? "Inconnu";

        var remoteFp = ssl.RemoteCertificate is { } remoteCert ? TlsCertificateManager.ComputeFingerprint(remoteCert) : null;

        // Both the device id and the handshake fingerprint must match a stored pairing, so a known
        // id presented with a different certificate is refused.
        if (string.IsNullOrEmpty(remoteFp) || !PairingManager.IsDevicePaired(remoteId, remoteFp))
        {
            SecurityAlert?.Invoke($"Connexion inconnue refusée : {remoteName} ({remoteId}).");
            await FrameIO.WriteControlAsync(ssl, new ControlMessage
            {
                Type = MessageTypes.TransferReject, TransferId = offer.TransferId,
                Reason = "Appareil non appairé. Veuillez d'abord appairer cet appareil."
            }, ct);
            return;
        }

        var files = offer.Files ?? new List<TransferFileItem>();
        // Space is checked against the sum of the declared sizes, for example three files of 100,
        // 200 and 300 bytes require 600 bytes free before anything is accepted.
        long totalBytes = files.Sum(f => f.SizeBytes);
        if (!PathSanitizer.HasEnoughDiskSpace(ReceiveDirectory, totalBytes, out var available))
        {
            await FrameIO.WriteControlAsync(ssl, new ControlMessage
            {
                Type = MessageTypes.TransferReject, TransferId = offer.TransferId,
                Reason = $"Espace disque insuffisant ({available / 1024 / 1024} Mo disponibles)."
            }, ct);
            return;
        }

        // Demande de confirmation utilisateur si un gestionnaire est branché
        bool userConfirmed = false;
        // When no confirmation handler is attached, userConfirmed stays false and every offer is
        // rejected.
        if (ConfirmIncomingTransferAsync is not null)
        {
            userConfirmed = await ConfirmIncomingTransferAsync(new TransferOfferEventArgs
            {
                TransferId = offer.TransferId ?? Guid.NewGuid().ToString("N"),
                RemoteDeviceId = remoteId,
                RemoteDeviceName = remoteName,
                Files = files
            });
        }

        if (!userConfirmed)
        {
            await FrameIO.WriteControlAsync(ssl, new ControlMessage
            {
                Type = MessageTypes.TransferReject, TransferId = offer.TransferId,
                Reason = "Transfert refusé par l'utilisateur."
            }, ct);
            return;
        }

        var transferId = offer.TransferId ?? Guid.NewGuid().ToString("N");
        var ctrl = new TransferControl(ct);
        // Registering the control here lets PauseTransfer, ResumeTransfer and CancelTransfer act
        // on this receive by id.
        _activeTransfers[transferId] = ctrl;

        await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.TransferAccept, TransferId = transferId }, ctrl.Cts.Token);

        var report = new TransferReport
        {
            TransferId = transferId,
            Direction = TransferDirection.Receive,
            RemoteDeviceId = remoteId,
            RemoteDeviceName = remoteName,
            StartedAtUtc = DateTime.UtcNow,
            TotalFiles = files.Count,
            Sha256Verified = true
        };

        long totalReceived = 0;
        var sw = Stopwatch.StartNew();

        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                var header = await FrameIO.ReadControlAsync(ssl, ctrl.Cts.Token);
                // A missing header or a Cancel message ends the loop and marks the transfer
                // Cancelled; files after this point are not processed.
                if (header is null || header.Type == MessageTypes.Cancel) { report.FinalState = TransferState.Cancelled; break; }
                if (header.Type != MessageTypes.FileHeader) throw new InvalidDataException("FILE_HEADER attendu.");

                var destPath = PathSanitizer.ResolveSafeDestinationPath(ReceiveDirectory, header.RelativePath ?? header.FileId ?? "fichier");
                // A null path from the duplicate policy means this file is skipped.
                var finalPath = PathSanitizer.ApplyDuplicatePolicy(destPath, DuplicatePolicy);
                if (finalPath is null)
                {
                    // Reporting a resume offset equal to the full size tells the sender no bytes
                    // are needed; the sender then counts the file as sent and waits only for the
                    // acknowledgement that follows.
                    await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.ResumeInfo, FileId = header.FileId, ResumeOffset = header.FileSize }, ctrl.Cts.Token);
                    await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.FileAck, FileId = header.FileId, Accepted = true }, ctrl.Cts.Token);
                    report.SucceededFiles++;
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
                var tempPath = finalPath + ".m704part";
                // A partial file left by an earlier attempt is resumed from its current length;
                // for example a 40 MB temp file for a 100 MB file asks the sender to start at byte
                // 41943040.
                long resumeOffset = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;
                // A temp file longer than the declared size cannot belong to this file, so the
                // receive restarts from zero.
                if (resumeOffset > header.FileSize) resumeOffset = 0;

                await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.ResumeInfo, FileId = header.FileId, ResumeOffset = resumeOffset }, ctrl.Cts.Token);

                long fileReceived = resumeOffset;
                totalReceived += resumeOffset;

                await using var fs = new FileStream(tempPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);
                // Truncating to the resume offset and seeking there means the new bytes are
                // appended exactly where the sender starts reading.
                fs.SetLength(resumeOffset);
                fs.Seek(resumeOffset, SeekOrigin.Begin);

                while (fileReceived < header.FileSize)
                {
                    // While paused, the loop stops reading from the stream, so once the TCP
                    // buffers fill the sender's writes stall as well.
                    await ctrl.WaitIfPausedAsync();
                    var frame = await FrameIO.ReadFrameAsync(ssl, ctrl.Cts.Token);
                    if (frame is null) throw new EndOfStreamException("Connexion interrompue pendant le transfert.");
                    // Control frames can arrive in the middle of data; a Cancel aborts through the
                    // cancellation handler and any other control message is ignored.
                    if (frame.Value.Type == FrameType.ControlJson)
                    {
                        var ctrlMsg = JsonSerializer.Deserialize<ControlMessage>(frame.Value.Payload);
                        if (ctrlMsg?.Type == MessageTypes.Cancel) throw new OperationCanceledException();
                        continue;
                    }
                    await fs.WriteAsync(frame.Value.Payload, ctrl.Cts.Token);
                    fileReceived += frame.Value.Payload.Length;
                    totalReceived += frame.Value.Payload.Length;
                    ReportProgress(transferId, Path.GetFileName(finalPath), i + 1, files.Count, totalReceived, totalBytes, sw.Elapsed, TransferState.InProgress);
                }
                // The write handle opened with FileShare.None is closed here, before hashing,
                // because the hash opens the same file for reading.
                await fs.DisposeAsync();

                // The hash covers the whole temp file, including bytes kept from an earlier
                // attempt, so a resumed file is verified end to end.
                var actualHash = await ComputeSha256Async(tempPath, ctrl.Cts.Token);
                if (!string.Equals(actualHash, header.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    report.Sha256Verified = false;
                    report.FailedFiles++;
                    // A failed file's temp data is deleted, so a retry starts from zero instead of
                    // resuming corrupt bytes.
                    File.Delete(tempPath);
                    await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.FileAck, FileId = header.FileId, Accepted = false, Reason = "Échec de vérification SHA-256." }, ctrl.Cts.Token);
                    continue;
                }

                // An existing target is removed first because File.Move without an overwrite flag
                // fails when the destination exists.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tempPath, finalPath);
                report.SucceededFiles++;
                report.FileNames.Add(Path.GetFileName(finalPath));

                await FrameIO.WriteControlAsync(ssl, new ControlMessage { Type = MessageTypes.FileAck, FileId = header.FileId, Accepted = true }, ctrl.Cts.Token);
            }

            // A Cancelled state set inside the loop is kept; otherwise any failed file makes the
            // result PartiallyCompleted.
            if (report.FinalState != TransferState.Cancelled)
                report.FinalState = report.FailedFiles == 0 ? TransferState.Completed : TransferState.PartiallyCompleted;
        }
        catch (OperationCanceledException)
        {
            report.FinalState = TransferState.Cancelled;
            report.Sha256Verified = false;
            report.ErrorMessage = "Transfert annulé.";
        }
        catch (Exception ex)
        {
            report.FinalState = TransferState.Failed;
            report.Sha256Verified = false;
            report.ErrorMessage = ex.Message;
        }
        finally
        {
            // The verified flag survives only for a Completed transfer with at least one file
            // written; an offer with zero files ends Completed but unverified.
            if (report.FinalState != TransferState.Completed || report.SucceededFiles == 0)
                report.Sha256Verified = false;
            // The entry is removed before its cancellation source is disposed, so later lookups by
            // id no longer reach it.
            _activeTransfers.TryRemove(transferId, out _);
            ctrl.Cts.Dispose();
            sw.Stop();
            report.CompletedAtUtc = DateTime.UtcNow;
            report.TotalBytesTransferred = totalReceived;
            // totalReceived includes bytes already on disk from a resume, so the average divides
            // those bytes by the elapsed time as well; 200 MiB over 10 s gives 20 MB/s.
            report.AverageSpeedMBps = sw.Elapsed.TotalSeconds > 0 ? totalReceived / 1048576.0 / sw.Elapsed.TotalSeconds : 0;
            TransferCompleted?.Invoke(report);
        }
    }

    public async Task<bool> PairWithDeviceAsync(string ipAddress, int port, string pairingCode, string? expectedFingerprint = null, CancellationToken ct = default)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(ipAddress, port, ct);
        string? remoteFp = null;
        // The server certificate's fingerprint is captured during validation so it can be stored
        // after pairing; a null certificate always fails the handshake.
        using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false, (_, cert, _, _) =>
        {
            if (cert is null) return false;
            remoteFp = TlsCertificateManager.ComputeFingerprint(cert);
            return string.IsNullOrEmpty(expectedFingerprint) ||
                   string.Equals(remoteFp, expectedFingerprint, StringComparison.OrdinalIgnoreCase);
        }, (_, _, _, _, _) => CertificateManager.Certificate);

        // The local certificate is offered because the server requires a client certificate; the
        // server computes this device's fingerprint from it.
        await ssl.AuthenticateAsClientAsync(ipAddress, new X509CertificateCollection { CertificateManager.Certificate }, SslProtocols.Tls12 | SslProtocols.Tls13, false);
        await FrameIO.WriteControlAsync(ssl, new ControlMessage
        {
            Type = MessageTypes.PairRequest, DeviceId = DeviceId, DeviceName = DeviceName,
            Platform = DevicePlatform.Windows, Fingerprint = CertificateManager.FingerprintSha256,
            PairingCode = pairingCode
        }, ct);

        var response = await FrameIO.ReadControlAsync(ssl, ct);
        // A missing response or any reply without Accepted set to true leaves the pairing store
        // unchanged and returns false.
        if (response?.Accepted != true) return false;

        PairingManager.AddOrUpdatePairedDevice(new PairedDevice
        {
            DeviceId = response.DeviceId ?? Guid.NewGuid().ToString("N"),
            DeviceName = response.DeviceName ?? ipAddress,
            Platform = response.Platform,
            CertificateFingerprint = response.Fingerprint ?? remoteFp ?? string.Empty
        });
        return true;
    }

    public async Task<TransferReport> SendFilesAsync(string ipAddress, int port, string remoteDeviceId,
        IReadOnlyList<(string FullPath, string RelativePath)> filesToSend, CancellationToken ct = default)
    {
        var transferId = Guid.NewGuid().ToString("N");
        var ctrl = new TransferControl(ct);
        // Registered before connecting, so a cancel can interrupt the connect and handshake as
        // well as the data.
        _activeTransfers[transferId] = ctrl;

        var report = new TransferReport
        {
            TransferId = transferId,
            Direction = TransferDirection.Send,
            RemoteDeviceId = remoteDeviceId,
            RemoteDeviceName = ipAddress,
            StartedAtUtc = DateTime.UtcNow,
            TotalFiles = filesToSend.Count,
            Sha256Verified = true
        };

        var items = new List<TransferFileItem>();
        // Sizes are read once, up front, and sent in the offer; the receiver checks disk space
        // against these figures.
        foreach (var (fullPath, relPath) in filesToSend)
        {
            var fi = new FileInfo(fullPath);
            items.Add(new TransferFileItem { RelativePath = relPath, FileName = fi.Name, SizeBytes = fi.Length });
        }
        long totalBytes = items.Sum(i => i.SizeBytes);
        long totalSent = 0;
        var sw = Stopwatch.StartNew();

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(ipAddress, port, ctrl.Cts.Token);

            var paired = PairingManager.GetPairedDevice(remoteDeviceId);
            // The handshake succeeds only when the remote certificate matches the fingerprint
            // stored at pairing, so sending to an unpaired device fails here and the report ends
            // as Failed.
            using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false, (_, cert, _, _) =>
            {
                if (cert is null) return false;
                if (paired is null || string.IsNullOrEmpty(paired.CertificateFingerprint)) return false;
                return string.Equals(TlsCertificateManager.ComputeFingerprint(cert), paired.CertificateFingerprint, StringComparison.OrdinalIgnoreCase);
            }, (_, _, _, _, _) => CertificateManager.Certificate);

            await ssl.AuthenticateAsClientAsync(ipAddress, new X509CertificateCollection { CertificateManager.Certificate }, SslProtocols.Tls12 | SslProtocols.Tls13, false);

            await FrameIO.WriteControlAsync(ssl, new ControlMessage
            {
                Type = MessageTypes.TransferOffer, TransferId = transferId,
                DeviceId = DeviceId, DeviceName = DeviceName, Platform = DevicePlatform.Windows,
                Fingerprint = CertificateManager.FingerprintSha256,
                Files = items
            }, ctrl.Cts.Token);

            var response = await FrameIO.ReadControlAsync(ssl, ctrl.Cts.Token);
            // Any reply other than TransferAccept, including a missing one, ends as Rejected with
            // the receiver's reason; the finally block still runs on this return.
            if (response is null || response.Type != MessageTypes.TransferAccept)
            {
                report.FinalState = TransferState.Rejected;
                report.ErrorMessage = response?.Reason ?? "Transfert refusé.";
                return report;
            }

            var buffer = new byte[256 * 1024];

            for (int i = 0; i < filesToSend.Count; i++)
            {
                var (fullPath, relPath) = filesToSend[i];
                var item = items[i];

                // Each file is hashed just before its header is sent, so it is read once for the
                // hash and once more for the data.
                var hash = await ComputeSha256Async(fullPath, ctrl.Cts.Token);
                item.Sha256 = hash;

                await FrameIO.WriteControlAsync(ssl, new ControlMessage
                {
                    Type = MessageTypes.FileHeader, FileId = item.FileId,
                    RelativePath = relPath, FileSize = item.SizeBytes, Sha256 = hash
                }, ctrl.Cts.Token);

                var resumeMsg = await FrameIO.ReadControlAsync(ssl, ctrl.Cts.Token);
                // A missing resume message is treated as offset zero, so the whole file is sent.
                long resumeOffset = resumeMsg?.ResumeOffset ?? 0;

                // An offset at or past the size means the receiver already has or skips the file,
                // and its full size is counted as sent without reading it.
                if (resumeOffset < item.SizeBytes)
                {
                    // Skipped bytes count toward progress, so the bar starts where the resume
                    // begins.
                    totalSent += resumeOffset;
                    await using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, useAsync: true);
                    fs.Seek(resumeOffset, SeekOrigin.Begin);

                    int read;
                    while ((read = await fs.ReadAsync(buffer, ctrl.Cts.Token)) > 0)
                    {
                        await ctrl.WaitIfPausedAsync();
                        await FrameIO.WriteChunkAsync(ssl, buffer.AsMemory(0, read), ctrl.Cts.Token);
                        totalSent += read;
                        ReportProgress(transferId, item.FileName, i + 1, filesToSend.Count, totalSent, totalBytes, sw.Elapsed, TransferState.InProgress);
                    }
                    // Flushing pushes the last chunk out before waiting for the acknowledgement,
                    // since the receiver hashes and replies only after it has all the bytes.
                    await ssl.FlushAsync(ctrl.Cts.Token);
                }
                else
                {
                    totalSent += item.SizeBytes;
                }

                // Every file waits for its own acknowledgement; a missing or refused one marks the
                // file failed and clears the verified flag.
                var ack = await FrameIO.ReadControlAsync(ssl, ctrl.Cts.Token);
                if (ack?.Accepted == true)
                {
                    report.SucceededFiles++;
                    report.FileNames.Add(item.FileName);
                }
                else
                {
                    report.FailedFiles++;
                    report.Sha256Verified = false;
                }
            }

            report.FinalState = report.FailedFiles == 0 ? TransferState.Completed : TransferState.PartiallyCompleted;
        }
        catch (OperationCanceledException)
        {
            report.FinalState = TransferState.Cancelled;
            report.Sha256Verified = false;
            report.ErrorMessage = "Transfert annulé.";
        }
        catch (Exception ex)
        {
            report.FinalState = TransferState.Failed;
            report.Sha256Verified = false;
            report.ErrorMessage = ex.Message;
        }
        finally
        {
            // As on the receive side, the verified flag holds only for a Completed transfer with
            // at least one acknowledged file.
            if (report.FinalState != TransferState.Completed || report.SucceededFiles == 0)
                report.Sha256Verified = false;
            _activeTransfers.TryRemove(transferId, out _);
            ctrl.Cts.Dispose();
            sw.Stop();
            report.CompletedAtUtc = DateTime.UtcNow;
            report.TotalBytesTransferred = totalSent;
            report.AverageSpeedMBps = sw.Elapsed.TotalSeconds > 0 ? totalSent / 1048576.0 / sw.Elapsed.TotalSeconds : 0;
            TransferCompleted?.Invoke(report);
        }

        return report;
    }

    private void ReportProgress(string transferId, string fileName, int fileIndex, int totalFiles,
        long bytes, long totalBytes, TimeSpan elapsed, TransferState state)
    {
        // Speed is held at zero for the first 0.1 s to avoid large spikes; for example 50 MiB
        // after 10 s gives 5 MB/s.
        double mbps = elapsed.TotalSeconds > 0.1 ? bytes / 1048576.0 / elapsed.TotalSeconds : 0;
        // Remaining time is the bytes left divided by the current speed; with 100 MiB total, 50
        // MiB done at 5 MB/s, it reports 10 s.
        double remainingSeconds = mbps > 0.01 ? (totalBytes - bytes) / 1048576.0 / mbps : 0;
        ProgressChanged?.Invoke(new TransferProgressInfo
        {
            TransferId = transferId, CurrentFileName = fileName,
            CurrentFileIndex = fileIndex, TotalFiles = totalFiles,
            BytesTransferred = bytes, TotalBytes = totalBytes,
            SpeedMBps = Math.Round(mbps, 2),
            EstimatedTimeRemaining = TimeSpan.FromSeconds(remainingSeconds),
            State = state
        });
    }

    /// <summary>
    /// Returns the digest as uppercase hex; the receiver compares hashes case-insensitively, so
    /// either case from the peer matches.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, true);
        var hash = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash);
    }

    public void Dispose() => StopServer();

    /// <summary>
    /// Holds one transfer's pause flag and its cancellation source, linked to the caller's or
    /// server token so that either cancelling the parent or calling CancelTransfer stops it.
    /// </summary>
    private sealed class TransferControl
    {
        public CancellationTokenSource Cts { get; }
        /// <summary>
        /// Volatile because Pause and Resume set it from other threads while the transfer loop
        /// reads it.
        /// </summary>
        public volatile bool IsPaused;

        public TransferControl(CancellationToken parentToken)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
        }

        /// <summary>
        /// Polls every 100 ms while paused; the delay uses the transfer token, so cancelling during
        /// a pause throws at once instead of waiting to be resumed.
        /// </summary>
        public async Task WaitIfPausedAsync()
        {
            while (IsPaused)
            {
                Cts.Token.ThrowIfCancellationRequested();
                await Task.Delay(100, Cts.Token);
            }
        }
    }
}
