/*
 * Classifies a pipeline failure into one of three kinds.
 */
namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>管线失败类型：一般、取消、对端结束。</summary>
public enum P2PFailureKind
{
    Generic,
    Cancelled,
    RemoteEnded
}
