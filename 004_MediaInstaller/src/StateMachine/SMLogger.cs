/*
 * Writes debug traces for the state machines. A null event with a method marks the start of a
 * transition to that state, and a null event with no method marks its end. Any other event is
 * logged with its signal name and the handling state's name.
 */
using qf4net;
using Serilog;
using System;
using System.Reflection;

namespace MediaInstaller.StateMachine
{
    class SMLogger
    {
        public static void TraceSM(Type smType, MethodInfo info, IQEvent evt)
        {
            if (evt == null)
            {
                if (!ReferenceEquals(info, null))
                {
                    Log.Debug("[{0}] BEGIN TRANSITION to state '{1}'", smType.Name, info.Name);
                }
                else
                {
                    Log.Debug("[{0}] END TRANSITION", smType.Name);
                }
            }
            else
            {
                string signalStr = "";
                // Signals below 6 are named as framework signals, and higher ones through the
                // machine's own signal enum. A machine type not listed logs an empty signal name.
                if (evt.QSignal < 6)
                {
                    signalStr = ((QSignals)evt.QSignal).ToString();
                }
                else if (smType == typeof(ClientStateMachine))
                {
                    signalStr = ((CSignal)evt.QSignal).ToString();
                }
                else if (smType == typeof(PrepareStateMachine))
                {
                    signalStr = ((PrepareSignals)evt.QSignal).ToString();
                }

                Log.Debug("[{0}] Event '{1}' to state '{2}'", smType.Name, signalStr, info.Name);  
            }

        }
    }
}
