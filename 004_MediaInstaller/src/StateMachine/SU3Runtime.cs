/*
 * Defines the state-machine types: ClientStateInfo carries a workflow string as state info, and
 * QMessageEvent pairs a signal number with an optional SU3.Message, passing null to the base
 * event.
 */
using System.Windows;
using System.Windows.Threading;
using qf4net;
using Serilog;

namespace MediaInstaller.StateMachine
{
    internal class ClientStateInfo : IQHsmState
    {
        public string Workflow { get; set;  }
    }

    internal class QMessageEvent : QEvent
    {
        public QMessageEvent(int qSignal, SU3.Message msg = null)
            : base(qSignal, null)
        {
            _message = msg;
        }

        SU3.Message _message;
        public SU3.Message Message { get { return _message; } }
    }
}
