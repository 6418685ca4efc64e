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
    Rejected
}
public enum DuplicatePolicy { Rename, Skip, Overwrite }
