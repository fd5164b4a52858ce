// Replacement for the qf4net hierarchical state machine library (not a served package), with only
// what the installer's state machines call. A state is a method that handles an event and returns
// null, or returns its parent state when it does not handle it. Events are queued and handled one
// at a time, each to completion; a transition exits the states up to the common ancestor of the
// source and the target, enters down to the target, then follows the target's initial transitions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace qf4net
{
    public delegate QState QState(IQEvent e);

    public interface IQEvent
    {
        int QSignal { get; }
        object Message { get; }
    }

    public class QEvent : IQEvent
    {
        public QEvent(int qSignal, object message = null)
        {
            QSignal = qSignal;
            Message = message;
        }

        public int QSignal { get; }

        public object Message { get; }
    }

    /// <summary>The framework's own signals; a machine's signals start at UserSig.</summary>
    public enum QSignals
    {
        Empty = 0,
        Init = 1,
        Entry = 2,
        Exit = 3,
        UserSig = 6
    }

    public interface IQHsmState
    {
        string Workflow { get; set; }
    }

    /// <summary>On a signal of a machine's signal enum: objects of this type are dispatched as that signal.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MessageAttribute : Attribute
    {
        public MessageAttribute(Type messageType)
        {
            MessageType = messageType;
        }

        public Type MessageType { get; }
    }

    public abstract class ExtendedQHsmQ<T> where T : class, IQHsmState, new()
    {
        private static readonly IQEvent EmptyEvent = new QEvent((int)QSignals.Empty);
        private static readonly IQEvent InitEvent = new QEvent((int)QSignals.Init);
        private static readonly IQEvent EntryEvent = new QEvent((int)QSignals.Entry);
        private static readonly IQEvent ExitEvent = new QEvent((int)QSignals.Exit);

        private readonly Type _userSignals;
        private readonly Dictionary<string, int> _messageSignals = new Dictionary<string, int>();
        private readonly ConcurrentQueue<Tuple<IQEvent, TaskCompletionSource<bool>>> _queue = new ConcurrentQueue<Tuple<IQEvent, TaskCompletionSource<bool>>>();
        private readonly object _dispatchLock = new object();
        private int _dispatchingThread;
        private QState _state;
        private QState _source;
        private QState _initTarget;
        private QState _pendingTarget;
        private bool _inTransition;
        private volatile bool _online;
        private bool _stopRequested;

        public Action<MethodInfo, IQEvent> TraceEvent;

        public event EventHandler<EventArgs> Failed;

        public event EventHandler<EventArgs> Quiescent;

        protected ExtendedQHsmQ(Type userSignals = null)
        {
            _userSignals = userSignals;
            if (userSignals != null)
            {
                foreach (FieldInfo field in userSignals.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    foreach (MessageAttribute attribute in field.GetCustomAttributes(typeof(MessageAttribute), false))
                    {
                        _messageSignals[attribute.MessageType.Name] = Convert.ToInt32(field.GetValue(null));
                    }
                }
            }

            TopState = new QState(Top);
        }

        protected QState TopState { get; }

        private static QState Top(IQEvent e)
        {
            return null;
        }

        protected abstract void InitializeStateMachine();

        /// <summary>Enters the initial state; its entry actions run before the machine takes events.</summary>
        public void Start()
        {
            lock (_dispatchLock)
            {
                _state = TopState;
                _source = TopState;
                _stopRequested = false;
                InitializeStateMachine();
                _online = true;
            }
        }

        /// <summary>Stops taking events; inside a handler it takes effect once that event is done.</summary>
        public virtual void Stop()
        {
            if (_dispatchingThread == Thread.CurrentThread.ManagedThreadId)
            {
                _stopRequested = true;
                return;
            }

            GoOffline();
        }

        private void GoOffline()
        {
            bool wasOnline = _online;
            _online = false;
            Tuple<IQEvent, TaskCompletionSource<bool>> dropped;
            while (_queue.TryDequeue(out dropped))
            {
                dropped.Item2.TrySetResult(false);
            }

            if (wasOnline)
            {
                Quiescent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Queues the event. The calling thread handles the queue unless another thread already
        /// does; the task ends when this event has been handled.
        /// </summary>
        public Task Dispatch(IQEvent e)
        {
            if (!_online)
            {
                return Faulted(new InvalidOperationException("The state machine is not running."));
            }

            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Enqueue(Tuple.Create(e, done));
            if (_dispatchingThread == Thread.CurrentThread.ManagedThreadId)
            {
                return done.Task;
            }

            lock (_dispatchLock)
            {
                _dispatchingThread = Thread.CurrentThread.ManagedThreadId;
                try
                {
                    Tuple<IQEvent, TaskCompletionSource<bool>> next;
                    while (_online && _queue.TryDequeue(out next))
                    {
                        Handle(next.Item1, next.Item2);
                        if (_stopRequested)
                        {
                            _stopRequested = false;
                            GoOffline();
                        }
                    }
                }
                finally
                {
                    _dispatchingThread = 0;
                }
            }

            return done.Task;
        }

        /// <summary>
        /// A value of the machine's signal enum, or an object whose type a signal names with
        /// [Message]; the object travels as the event's Message.
        /// </summary>
        public Task Dispatch(object message)
        {
            if (message is IQEvent e)
            {
                return Dispatch(e);
            }

            if (message != null && message.GetType() == _userSignals)
            {
                return Dispatch(new QEvent(Convert.ToInt32(message)));
            }

            int signal;
            if (message != null && _messageSignals.TryGetValue(message.GetType().Name, out signal))
            {
                return Dispatch(new QEvent(signal, message));
            }

            return Faulted(new ArgumentException("No signal is mapped to this message.", nameof(message)));
        }

        private static Task Faulted(Exception error)
        {
            var failed = new TaskCompletionSource<bool>();
            failed.SetException(error);
            return failed.Task;
        }

        private void Handle(IQEvent e, TaskCompletionSource<bool> done)
        {
            try
            {
                // The event goes up from the current state until a state handles it.
                for (QState state = _state; state != null;)
                {
                    _source = state;
                    state = Trigger(state, e);
                }

                done.TrySetResult(true);
            }
            catch (Exception error)
            {
                Failed?.Invoke(this, EventArgs.Empty);
                done.TrySetException(error);
            }
        }

        private QState Trigger(QState state, IQEvent e)
        {
            if (e.QSignal != (int)QSignals.Empty)
            {
                TraceEvent?.Invoke(state.Method, e);
            }

            return state(e);
        }

        private QState Parent(QState state)
        {
            return state(EmptyEvent);
        }

        /// <summary>From the state itself up to the top.</summary>
        private List<QState> PathToTop(QState state)
        {
            var path = new List<QState>();
            for (QState s = state; s != null; s = Parent(s))
            {
                path.Add(s);
            }

            return path;
        }

        /// <summary>
        /// Leaves the current state for target. Called from an entry action, it runs once the
        /// transition in progress has ended.
        /// </summary>
        protected void TransitionTo(QState target)
        {
            if (_inTransition)
            {
                _pendingTarget = target;
                return;
            }

            _inTransition = true;
            try
            {
                for (QState next = target; next != null;)
                {
                    _pendingTarget = null;
                    Transit(next);
                    next = _pendingTarget;
                    _source = _state;
                }
            }
            finally
            {
                _inTransition = false;
            }
        }

        private void Transit(QState target)
        {
            TraceEvent?.Invoke(target.Method, null);

            // Leave the states below the one that took the event.
            for (QState s = _state; s != null && !s.Equals(_source); s = Parent(s))
            {
                Trigger(s, ExitEvent);
            }

            List<QState> sourcePath = PathToTop(_source);
            List<QState> targetPath = PathToTop(target);
            int sourceIndex;
            int targetIndex;
            if (_source.Equals(target))
            {
                // A transition to itself leaves and re-enters the state.
                sourceIndex = 1;
                targetIndex = 1;
            }
            else
            {
                targetIndex = targetPath.FindIndex(t => sourcePath.Any(s => s.Equals(t)));
                sourceIndex = sourcePath.FindIndex(s => s.Equals(targetPath[targetIndex]));
                if (targetIndex == 0)
                {
                    // The target is an ancestor of the source: it is left and entered again.
                    sourceIndex++;
                    targetIndex++;
                }
            }

            for (int i = 0; i < sourceIndex; i++)
            {
                Trigger(sourcePath[i], ExitEvent);
            }

            EnterDown(targetPath, targetIndex);

            // Follow the initial transitions of the state entered last.
            while (true)
            {
                _initTarget = null;
                if (Trigger(_state, InitEvent) != null || _initTarget == null)
                {
                    break;
                }

                List<QState> path = PathToTop(_initTarget);
                EnterDown(path, path.FindIndex(s => s.Equals(_state)));
            }

            TraceEvent?.Invoke(null, null);
        }

        /// <summary>Enters path[count - 1] down to path[0]; each becomes current before its entry action.</summary>
        private void EnterDown(List<QState> path, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                _state = path[i];
                Trigger(path[i], EntryEvent);
            }
        }

        /// <summary>In a state's Init handler: the substate to enter next.</summary>
        protected void InitializeState(QState state)
        {
            _initTarget = state;
        }
    }
}
