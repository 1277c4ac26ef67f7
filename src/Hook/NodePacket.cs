using System;

namespace SyleTia.Hook
{
    /// <summary>
    /// Byte values identify packet kinds on the wire, so existing numbers must not be reordered or
    /// reused.
    /// </summary>
    internal enum NodePacketType : byte
    {
        NodeConfiguration = 0,
        BuildRequestConfiguration = 1,
        BuildRequestConfigurationResponse = 2,
        ProjectLoadInfo = 3,
        BuildRequestBlocker = 4,
        BuildRequestUnblocker = 5,
        BuildRequest = 6,
        BuildResult = 7,
        LogMessage = 8,
        NodeBuildComplete = 9,
        NodeShutdown = 10,
        TaskHostConfiguration = 11,
        TaskHostTaskComplete = 12,
        TaskHostTaskCancelled = 13,
        ResolveSdkRequest = 14,
        ResolveSdkResponse = 15,
    }
    /// <summary>
    /// Stored as a 32-bit integer, so values must stay stable across both ends of a connection.
    /// </summary>
    internal enum NodeShutdownReason : Int32
    {
        /// <summary>
        /// Successful completion
        /// </summary>
        Requested = 0,

        /// <summary>
        /// Something wrong happened. 
        /// Used from the node side.
        /// </summary>
        Error = 1,

        /// <summary>
        /// If the connection could not be established.
        /// Used from the node provider side.
        /// </summary>
        ConnectionFailed = 2
    }
}
