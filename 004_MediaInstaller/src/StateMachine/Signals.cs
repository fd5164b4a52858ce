/*
 * Names the signals of the client state machine and of its start-up handshake. Each enum gives its
 * first member QSignals.UserSig, so its values sit above the library's reserved signals and count
 * up by one from there.
 */
using qf4net;

namespace MediaInstaller.StateMachine
{
    public delegate void StringHandler(string value);

    /// <summary>The client state machine's signals (from QSignals.UserSig on).</summary>
    public enum CSignal
    {
        /// <summary>
        /// Both enums start at UserSig, so a CSignal and a PrepareSignals member can share a
        /// number. For example, Terminated and ReceiveLanguageRevision are both UserSig + 1.
        /// </summary>
        SendMessageResult = QSignals.UserSig,
        Terminated,
        Unavailable,
        Loading,
        ReadStatus,
        StartProgress,
        StartSimpleRequest,
        EndSimpleRequest,
        StopProgress,
        ReadStatusCompleted,
        Canceling,
        NeedShowTutorial,
        NeedEula,
        NeedSerialNumber,
        NeedReboot,
        NeedResume,
        NotSupport,
        NeedToShowError,
        CancelProgress
    }

    /// <summary>The start-up handshake's signals.</summary>
    public enum PrepareSignals
    {
        ReceiveInitClientInfoResponse = QSignals.UserSig,
        ReceiveLanguageRevision,
        [Message(typeof(TimerExpiredSignal))]
        TimerExpired
    }
}
