/*
 * Connects the window to one transfer engine and one LAN discovery service, both created at
 * startup with a device id that is kept on disk. Engine and discovery events can arrive on other
 * threads, so each handler is posted to the UI thread through the Dispatcher. The user picks a
 * discovered device and then pairs with it using the code shown on that device, or sends it files
 * or a folder. Incoming offers are confirmed in a modal dialog. Progress events set the transfer
 * that the pause, resume and cancel buttons act on, and the matching report clears it.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Solneza.Transfer.Core.Discovery;
using Solneza.Transfer.Core.Engine;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owns the server, the pairing state and the certificate; both it and the discovery service
    /// are disposed when the window closes.
    /// </summary>
    private readonly FileTransferEngine _engine;
    private readonly LanDiscoveryService _discovery;
    /// <summary>
    /// Transfer that last reported progress; null means the pause, resume and cancel buttons do
    /// nothing.
    /// </summary>
    private string? _currentTransferId;

    public MainWindow()
    {
        InitializeComponent();
        var storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnezaTransfer");
        // Default receive folder; OnReceiveFolderClick can change it later.
        var receive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SolnezaTransfer");

        // L'identifiant est gardé dans le dossier de stockage pour que les appairages tiennent d'un lancement à l'autre.
        Directory.CreateDirectory(storage);
        var idFile = Path.Combine(storage, "device-id.txt");
        // On first launch this writes a GUID as 32 hex digits without hyphens, and every later
        // launch reads back that same value.
        if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        var deviceId = File.ReadAllText(idFile).Trim();

        _engine = new FileTransferEngine(deviceId, Environment.MachineName, storage, receive);
        // InvokeAsync queues the handler on the UI thread without blocking the engine thread that
        // raised the event.
        _engine.ProgressChanged += info => Dispatcher.InvokeAsync(() => ShowProgress(info));
        _engine.TransferCompleted += report => Dispatcher.InvokeAsync(() => LogReport(report));
        _engine.SecurityAlert += message => Dispatcher.InvokeAsync(() => Log("Sécurité : " + message));
        // The engine awaits this callback to accept or refuse an incoming offer.
        _engine.ConfirmIncomingTransferAsync = ConfirmAsync;
        _engine.StartServer();

        // Discovery is created after the server has started and is given the engine's port and
        // certificate fingerprint; peers receive them in the DeviceInfo they build.
        _discovery = new LanDiscoveryService(deviceId, Environment.MachineName, _engine.Port, _engine.CertificateManager.FingerprintSha256);
        _discovery.DevicesUpdated += devices => Dispatcher.InvokeAsync(() => ShowDevices(devices));
        _discovery.Start();
        // The discovery service is disposed first, then the engine.
        Closed += (_, _) => { _discovery.Dispose(); _engine.Dispose(); };

        ReceiveFolderText.Text = _engine.ReceiveDirectory;
        // The cast assumes the combo box items are in the same order as the DuplicatePolicy
        // values.
        DuplicatePolicyBox.SelectedIndex = (int)_engine.DuplicatePolicy;
        ShowPairingCode();
    }

    /// <summary>
    /// Each update brings new DeviceInfo objects, so the previous selection is matched again by
    /// DeviceId; if that device is gone, the selection becomes null.
    /// </summary>
    private void ShowDevices(IReadOnlyList<DeviceInfo> devices)
    {
        var selectedId = (DevicesList.SelectedItem as DeviceInfo)?.DeviceId;
        DevicesList.ItemsSource = devices;
        DevicesList.SelectedItem = devices.FirstOrDefault(d => d.DeviceId == selectedId);
    }

    /// <summary>
    /// When nothing is selected it shows a prompt and returns null, and the callers simply return.
    /// </summary>
    private DeviceInfo? SelectedDevice()
    {
        if (DevicesList.SelectedItem is DeviceInfo device) return device;
        MessageBox.Show(this, "Sélectionnez d'abord un appareil dans la liste.", Title);
        return null;
    }

    private void ShowPairingCode()
        => PairingCodeText.Text = $"{_engine.PairingManager.CurrentPairingCode} (valable jusqu'à {_engine.PairingManager.PairingCodeExpiresAtUtc.ToLocalTime():HH:mm})";

    private void OnNewCodeClick(object sender, RoutedEventArgs e)
    {
        // After this the previous code is no longer valid on this device.
        _engine.PairingManager.GenerateNewPairingCode();
        ShowPairingCode();
    }

    /// <summary>
    /// Async void handler, so every failure is caught here. PairWithDeviceAsync returns false when
    /// the peer refuses the code and throws on other failures, such as a certificate that does not
    /// match the fingerprint from discovery.
    /// </summary>
    private async void OnPairClick(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice() is not { } device) return;
        var code = PairingCodeBox.Text.Trim();
        if (code.Length == 0)
        {
            MessageBox.Show(this, "Saisissez le code affiché sur l'autre appareil.", Title);
            return;
        }
        try
        {
            var paired = await _engine.PairWithDeviceAsync(device.IpAddress, device.Port, code, device.CertificateFingerprint);
            Log(paired ? $"Appairé avec {device.DeviceName}." : $"Appairage refusé par {device.DeviceName} : code invalide ou expiré.");
        }
        catch (Exception ex)
        {
            Log($"Échec de l'appairage avec {device.DeviceName} : {ex.Message}");
        }
    }

    private async void OnSendFilesClick(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice() is not { } device) return;
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Fichiers à envoyer" };
        if (dialog.ShowDialog(this) != true) return;
        // Each file is sent under its bare name, so all of them land directly in the receive
        // folder.
        await SendAsync(device, dialog.FileNames.Select(f => (f, Path.GetFileName(f))).ToList());
    }

    private async void OnSendFolderClick(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice() is not { } device) return;
        var dialog = new OpenFolderDialog { Title = "Dossier à envoyer" };
        if (dialog.ShowDialog(this) != true) return;
        // Chemins relatifs au parent du dossier, pour que le dossier lui-même arrive.
        var parent = Path.GetDirectoryName(dialog.FolderName) ?? dialog.FolderName;
        var files = Directory.EnumerateFiles(dialog.FolderName, "*", SearchOption.AllDirectories)
            .Select(f => (f, Path.GetRelativePath(parent, f))).ToList();
        await SendAsync(device, files);
    }

    /// <summary>
    /// Failures are only logged. The result of a successful send arrives through the
    /// TransferCompleted event and is shown by LogReport.
    /// </summary>
    private async Task SendAsync(DeviceInfo device, IReadOnlyList<(string FullPath, string RelativePath)> files)
    {
        Log($"Envoi de {files.Count} fichier(s) vers {device.DeviceName}…");
        try
        {
            await _engine.SendFilesAsync(device.IpAddress, device.Port, device.DeviceId, files);
        }
        catch (Exception ex)
        {
            Log($"Envoi impossible : {ex.Message}");
        }
    }

    /// <summary>
    /// The engine awaits the returned Task, which finishes when the user answers the dialog on the
    /// UI thread. Example: 3,145,728 bytes in total is shown as 3.0 Mo.
    /// </summary>
    private Task<bool> ConfirmAsync(TransferOfferEventArgs offer) => Dispatcher.InvokeAsync(() =>
        MessageBox.Show(this,
            $"{offer.RemoteDeviceName} veut vous envoyer {offer.Files.Count} fichier(s) ({offer.Files.Sum(f => f.SizeBytes) / 1048576.0:F1} Mo). Accepter ?",
            "Transfert entrant", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes).Task;

    private void ShowProgress(TransferProgressInfo info)
    {
        // The most recent progress event decides which transfer the buttons control.
        _currentTransferId = info.TransferId;
        // Example: 524,288 of 2,097,152 bytes gives 25; a total of zero shows 0 instead of
        // dividing by zero.
        TransferProgress.Value = info.TotalBytes > 0 ? 100.0 * info.BytesTransferred / info.TotalBytes : 0;
        ProgressText.Text = $"{info.CurrentFileName} ({info.CurrentFileIndex}/{info.TotalFiles}) — " +
            $"{info.BytesTransferred / 1048576.0:F1} / {info.TotalBytes / 1048576.0:F1} Mo — {info.SpeedMBps:F2} Mo/s — " +
            $"reste {info.EstimatedTimeRemaining:hh\\:mm\\:ss}";
    }

    private void OnPauseClick(object sender, RoutedEventArgs e)
    { if (_currentTransferId is { } id) _engine.PauseTransfer(id); }

    private void OnResumeClick(object sender, RoutedEventArgs e)
    { if (_currentTransferId is { } id) _engine.ResumeTransfer(id); }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    { if (_currentTransferId is { } id) _engine.CancelTransfer(id); }

    private void LogReport(TransferReport report)
    {
        var direction = report.Direction == TransferDirection.Send ? "Envoi vers" : "Réception depuis";
        // Every other state, including Failed, is shown as failed.
        var state = report.FinalState switch
        {
            TransferState.Completed => "terminé",
            TransferState.PartiallyCompleted => "terminé en partie",
            TransferState.Cancelled => "annulé",
            TransferState.Rejected => "refusé",
            _ => "échoué"
        };
        Log($"{direction} {report.RemoteDeviceName} : {state}, {report.SucceededFiles} réussi(s), {report.FailedFiles} échoué(s), " +
            $"SHA-256 {(report.Sha256Verified ? "vérifié" : "non vérifié")}{(report.ErrorMessage is null ? "" : " — " + report.ErrorMessage)}");
        // The progress text is reset only when the tracked transfer ends, not when some other
        // transfer finishes.
        if (report.TransferId == _currentTransferId)
        {
            _currentTransferId = null;
            ProgressText.Text = "Aucun transfert en cours.";
        }
    }

    private void OnReceiveFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Dossier de réception", InitialDirectory = _engine.ReceiveDirectory };
        if (dialog.ShowDialog(this) != true) return;
        // The new folder applies to transfers received after this point.
        _engine.ReceiveDirectory = dialog.FolderName;
        ReceiveFolderText.Text = dialog.FolderName;
    }

    /// <summary>
    /// Uses the same index-to-enum mapping as the constructor.
    /// </summary>
    private void OnDuplicatePolicyChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _engine.DuplicatePolicy = (DuplicatePolicy)DuplicatePolicyBox.SelectedIndex;

    private void Log(string message)
    {
        LogList.Items.Add($"{DateTime.Now:HH:mm:ss} {message}");
        // ^1 is the item just added, so the newest line stays visible.
        LogList.ScrollIntoView(LogList.Items[^1]);
    }
}
