/*
 * Enumerates six stages a receive can report, including Finished and Failed.
 */
namespace PhotoDriveViewer.ViewModels;

public enum ReceivePhase
{
    ChoosingDestination,
    WaitingForPeer,
    Negotiating,
    Transferring,
    Finished,
    Failed
}
