/*
 * Names the two frame kinds and the control-message type strings that the transfer protocol code
 * shares.
 */
namespace Solneza.Transfer.Core.Protocol;

/// <summary>
/// Byte-backed, so a frame type fits in one byte; values start at 1, leaving 0 unassigned.
/// </summary>
public enum FrameType : byte
{
    ControlJson = 1,
    FileChunk = 2
}

/// <summary>
/// Plain string constants, matched by exact text.
/// </summary>
public static class MessageTypes
{
    public const string Hello = "HELLO";
    public const string PairRequest = "PAIR_REQUEST";
    public const string PairResponse = "PAIR_RESPONSE";
    public const string TransferOffer = "TRANSFER_OFFER";
    public const string TransferAccept = "TRANSFER_ACCEPT";
    public const string TransferReject = "TRANSFER_REJECT";
    public const string FileHeader = "FILE_HEADER";
    public const string ResumeInfo = "RESUME_INFO";
    public const string FileAck = "FILE_ACK";
    public const string TransferComplete = "TRANSFER_COMPLETE";
    public const string Cancel = "CANCEL";
    public const string Error = "ERROR";
}
