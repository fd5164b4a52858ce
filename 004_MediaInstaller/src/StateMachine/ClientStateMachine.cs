/*
 * Tracks the client's view of the engine as a hierarchical state machine. Each state method
 * handles a signal by raising one of the public events on entry, moving to another state, or
 * passing the signal to its parent. ClientState is the common parent and handles signals that can
 * arrive anywhere: engine loss, loading, a status re-read, and the start or stop of progress. The
 * machine starts in CheckEngine, which sends the engine's reported condition to StandBy or a Need
 * state; those are children of StandBy. Progressing and SimpleRequestWaiting sit under
 * Communicating, and Running and Canceling sit under Progressing.
 */
using qf4net;
using SU3;
using System;

namespace MediaInstaller.StateMachine
{
    internal class ClientStateMachine : ExtendedQHsmQ<ClientStateInfo>
    {
        public event StringHandler StateUpdated;

        /// <summary>
        /// Write-only: assigning a string raises StateUpdated with it, and does nothing when no
        /// handler is attached.
        /// </summary>
        private string StateUpdate
        {
            set
            {
                StateUpdated?.Invoke(value);
            }
        }

        /// <summary>
        /// The first state entered; its entry raises CheckEngineEvent.
        /// </summary>
        protected override void InitializeStateMachine()
        {
            TransitionTo(new QState(CheckEngine));
        }
        public ClientStateMachine() : base(typeof(CSignal))
        {
        }
        public event Action UnavailableEvent;

        public event Action LoadingEvent;

        public event Action CheckEngineEvent;

        public event Action StandByEvent;

        public event Action RebootEvent;

        public event Action NotSupportEvent;

        public event Action TutorialEvent;

        public event Action SerialNumberEvent;

        public event Action NetworkErrorEvent;

        public event Action EulaEvent;

        public event Action ResumeEvent;

        public event Action StartCommunicatingEvent;

        public event Action StopCommunicatingEvent;

        public event Action ProgressingEvent;

        public event Action<Message> RunningEvent;

        public event Action CancelingEvent;
        public event Action StartSimpleRequestEvent;
        public event Action FinishedSimpleRequestEvent;
        private QState ClientState(IQEvent q)
        {
            switch (q.QSignal)
            {
                // Init on the parent drills down into CheckEngine when a transition targets
                // ClientState itself.
                case (int)QSignals.Init:
                    InitializeState(new QState(CheckEngine));
                    return null;
                // A message result from any state moves to Running, whose entry passes the event's
                // message to RunningEvent when the event carries one.
                case (int)CSignal.SendMessageResult:
                    TransitionTo(new QState(Running));
                    return null;
                // Terminated and Unavailable both end in the Unavailable state.
                case (int)CSignal.Terminated:
                case (int)CSignal.Unavailable:
                    TransitionTo(new QState(Unavailable));
                    return null;
                case (int)CSignal.Loading:
                    TransitionTo(new QState(Loading));
                    return null;
                case (int)CSignal.ReadStatus:
                    TransitionTo(new QState(CheckEngine));
                    return null;
                case (int)CSignal.StartProgress:
                    TransitionTo(new QState(Progressing));
                    return null;
                // Outside StandBy, a simple request only raises the start and finish events here
                // without changing state; StandBy instead enters SimpleRequestWaiting.
                case (int)CSignal.StartSimpleRequest:
                    this.StartSimpleRequestEvent?.Invoke();
                    return null;
                case (int)CSignal.EndSimpleRequest:
                    this.FinishedSimpleRequestEvent?.Invoke();
                    return null;
                case (int)CSignal.StopProgress:
                    TransitionTo(new QState(StandBy));
                    return null;
                default:
                    // Signals no state handles end at the framework's top state.
                    return TopState;
            }
        }
        private QState Loading(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    LoadingEvent?.Invoke();
                    return null;
                case (int)QSignals.Exit:
                    return null;
                default:
                    return new QState(ClientState);
            }
        }
        private QState Unavailable(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    UnavailableEvent?.Invoke();
                    return null;
                case (int)QSignals.Exit:
                    return null;
                default:
                    return new QState(ClientState);
            }
        }
        /// <summary>
        /// Waits for the engine's status answer, and each status signal picks the state that shows
        /// it. Canceling goes straight to the Canceling state under Progressing. Any other signal,
        /// including a repeated ReadStatus, goes to ClientState.
        /// </summary>
        private QState CheckEngine(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    CheckEngineEvent?.Invoke();
                    return null;
                case (int)CSignal.ReadStatusCompleted:
                    TransitionTo(new QState(StandBy));
                    return null;
                case (int)CSignal.Canceling:
                    TransitionTo(new QState(Canceling));
                    return null;
                case (int)CSignal.NeedShowTutorial:
                    TransitionTo(new QState(NeedShowTutorial));
                    return null;
                case (int)CSignal.NeedEula:
                    TransitionTo(new QState(NeedEula));
                    return null;
                case (int)CSignal.NeedSerialNumber:
                    TransitionTo(new QState(NeedSerialNumber));
                    return null;
                case (int)CSignal.NeedReboot:
                    TransitionTo(new QState(NeedToReboot));
                    return null;
                case (int)CSignal.NeedResume:
                    TransitionTo(new QState(NeedToResume));
                    return null;
                case (int)CSignal.NotSupport:
                    TransitionTo(new QState(NotSupport));
                    return null;
                case (int)CSignal.NeedToShowError:
                    TransitionTo(new QState(NeedToShowError));
                    return null;
                default:
                    return new QState(ClientState);
            }
        }
        private QState StandBy(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    StandByEvent?.Invoke();
                    return null;
                case (int)CSignal.StartProgress:
                    TransitionTo(new QState(Progressing));
                    return null;
                case (int)CSignal.StartSimpleRequest:
                    TransitionTo(new QState(SimpleRequestWaiting));
                    return null;
                default:
                    return new QState(ClientState);
            }
        }
        /// <summary>
        /// The NotSupport and Need states have StandBy as parent. After raising their event on
        /// entry, they still accept StartProgress and StartSimpleRequest as StandBy does. Every
        /// other signal falls through StandBy to ClientState.
        /// </summary>
        private QState NotSupport(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                NotSupportEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedToReboot(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                RebootEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedShowTutorial(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                TutorialEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedSerialNumber(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                SerialNumberEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedEula(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                EulaEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedToResume(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                ResumeEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        private QState NeedToShowError(IQEvent q)
        {
            if (q.QSignal == (int)QSignals.Entry)
            {
                NetworkErrorEvent?.Invoke();
                return null;
            }

            return new QState(StandBy);
        }
        /// <summary>
        /// Parent of the two busy states. Entering it from outside raises StartCommunicatingEvent,
        /// and leaving it raises StopCommunicatingEvent. Moves within it, such as Running to
        /// Canceling, raise neither.
        /// </summary>
        private QState Communicating(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    StartCommunicatingEvent?.Invoke();
                    return null;
                case (int)QSignals.Exit:
                    StopCommunicatingEvent?.Invoke();
                    return null;
                default:
                    return new QState(ClientState);
            }
        }
        private QState Progressing(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    ProgressingEvent?.Invoke();
                    return null;
                // Init makes a transition into Progressing settle in Running, so StartProgress
                // raises ProgressingEvent and then enters Running.
                case (int)QSignals.Init:
                    InitializeState(new QState(Running));
                    return null;
                // A reboot request during progress leaves Communicating for NeedToReboot, raising
                // StopCommunicatingEvent on the way.
                case (int)CSignal.NeedReboot:
                    {
                        TransitionTo(new QState(NeedToReboot));
                        return null;
                    }
                default:
                    return new QState(Communicating);
            }
        }
        /// <summary>
        /// Status results arriving during a simple request are consumed here. The wait ends on
        /// EndSimpleRequest, or on a signal ClientState acts on, such as Unavailable. Any of these
        /// exits raises FinishedSimpleRequestEvent.
        /// </summary>
        private QState SimpleRequestWaiting(IQEvent q)
        {
            // Communicating
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    StartSimpleRequestEvent?.Invoke();
                    return null;
                case (int)QSignals.Exit:
                    FinishedSimpleRequestEvent?.Invoke();
                    return null;
                case (int)CSignal.EndSimpleRequest:
                    TransitionTo(new QState(StandBy));
                    return null;
                // Igonore Signal
                case (int)CSignal.ReadStatusCompleted:
                case (int)CSignal.NotSupport:
                case (int)CSignal.NeedShowTutorial:
                case (int)CSignal.NeedSerialNumber:
                case (int)CSignal.NeedEula:
                    return null;
                default:
                    return new QState(Communicating);
            }
        }

        private QState Running(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    QMessageEvent qm = q as QMessageEvent;
                    if (qm != null)
                    {
                        RunningEvent?.Invoke(qm.Message);
                    }
                    return null;
                // Only Running handles CancelProgress; in every other state it is passed up to the
                // top state.
                case (int)CSignal.CancelProgress:
                    TransitionTo(new QState(Canceling));
                    return null;
                default:
                    return new QState(Progressing);
            }
        }

        /// <summary>
        /// Canceling stays under Progressing. A StopProgress handled by ClientState ends the cancel
        /// by moving to StandBy, which raises StopCommunicatingEvent.
        /// </summary>
        private QState Canceling(IQEvent q)
        {
            switch (q.QSignal)
            {
                case (int)QSignals.Entry:
                    CancelingEvent?.Invoke();
                    return null;
                case (int)QSignals.Exit:
                    return null;
                default:
                    return new QState(Progressing);
            }
        }
    }
}
