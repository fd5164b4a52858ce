/*
 * Runs the client's two-step preparation. It asks for client information and waits for the reply,
 * then asks for the language revision and waits for that, resending the current request on each
 * timer expiry. Requests go out through the action events, and ResetTimer is raised after each
 * reply, so the owner supplies both the sending and the timer. Terminate reports success or
 * failure through PrepareResultAction and stops the machine.
 */
using MediaInstaller.Timer;
using qf4net;
using System;

namespace MediaInstaller.StateMachine
{
    /// <summary>
    /// Carries the timer that expired as a signal payload.
    /// </summary>
    class TimerExpiredSignal
    {
        public SU3TimerInfo Timer;
    }

    class PrepareStateMachine : ExtendedQHsmQ<PrepareState>
    {
        /// <summary>
        /// With MaxRetry 20 and _retry starting at 0, a step sends its request once and then
        /// resends it on up to 20 expiries. The 21st expiry moves to Terminate with a failed
        /// result.
        /// </summary>
        private static readonly int MaxRetry = 20;
        private static readonly int TimerInitializeClient = 10;
        private static readonly int TimerRequestLanguage = 1;

        /// <summary>
        /// Reset to 0 on each reply, so the language step gets its own full set of retries.
        /// </summary>
        private int _retry = 0;
        /// <summary>
        /// Becomes true only when the language revision arrives; every other path into Terminate
        /// reports false.
        /// </summary>
        private bool _result = false;
        public event Action<PrepareStateMachine> InitializeClientInfoAction;
        public event Action<PrepareStateMachine> RequestLanguageAction;
        public event Action<PrepareStateMachine, bool> PrepareResultAction;

        public event Action ResetTimer;

        public PrepareStateMachine(bool fromEngine = false) 
            : base(typeof(PrepareSignals))
        {
        }

        protected override void InitializeStateMachine()
        {
            TransitionTo(new QState(SendInitializeClient));
        }

        protected QState SendInitializeClient(IQEvent evt)
        {
            switch (evt.QSignal)
            {
                case (int)QSignals.Entry:
                    // The first request is sent from the entry handler, then the machine moves
                    // straight to the waiting state.
                    InitializeClientInfoAction?.Invoke(this);
                    TransitionTo(new QState(WaitInitializeClient));
                    return null;
                case (int)QSignals.Exit:
                    return null;
                default:
                    return TopState;
            }
        }

        protected QState WaitInitializeClient(IQEvent evt)
        {

            switch (evt.QSignal)
            {
                case (int)QSignals.Entry:
                    return null;
                case (int)QSignals.Exit:
                    return null;
                case (int)PrepareSignals.ReceiveInitClientInfoResponse:
                    _retry = 0;
                    this.ResetTimer?.Invoke();
                    RequestLanguageAction?.Invoke(this);
                    TransitionTo(new QState(WaitResponseLanguage));
                    return null;
                case (int)PrepareSignals.TimerExpired:
                {
                    if (_retry++ < MaxRetry)
                        InitializeClientInfoAction?.Invoke(this);
                    else
                        TransitionTo(new QState(Terminate));
				    return null;
                }
                default:
                    return TopState;
            }
        }

        protected QState WaitResponseLanguage(IQEvent evt)
        {
            switch (evt.QSignal)
            {
                case (int)QSignals.Entry:
                    return null;
                case (int)QSignals.Exit:
                    return null;
                case (int)PrepareSignals.ReceiveLanguageRevision:
                    _retry = 0;
                    this.ResetTimer?.Invoke();
                    _result = true;
                    TransitionTo(new QState(Terminate));
                    return null;
                case (int)PrepareSignals.TimerExpired:
                    {
                        if (_retry++ < MaxRetry)
                            RequestLanguageAction?.Invoke(this);
                        else
                            TransitionTo(new QState(Terminate));
                        return null;
                    }
                default:
                    return TopState;
            }
        }

        protected QState Terminate(IQEvent evt)
        {
            switch (evt.QSignal)
            {
                case (int)QSignals.Entry:
                    // The result is reported before Stop is called.
                    PrepareResultAction?.Invoke(this, _result);
                    this.Stop();
                    return null;
                case (int)QSignals.Exit:
                    return null;
                default:
                    return TopState;
            }
        }
    }
}
