/*
 * Holds one log entry, stamped with the local time when it is built, and renders it as a single
 * bracketed line for the logger's writer thread to put on its stream.
 */
using System;
using System.Text;

namespace Quavilor.Support.IO.Log
{
    public class LogRecord
    {
        #region Constructors

        public LogRecord(UInt64 sequenceNumber, LogType type, String message)
        {
            SequenceNumber = sequenceNumber;
            Timestamp = DateTime.Now;
            Type = type;
            Message = message;
        }

        #endregion

        #region Properties

        public UInt64 SequenceNumber
        {
            get;
            set;
        }

        public DateTime Timestamp
        {
            get;
            set;
        }

        public LogType Type
        {
            get;
            set;
        }

        public String Message
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each part is wrapped in brackets and the line ends in CRLF, so the stream gets one line
        /// per record; for example, sequence 12 logged at 09:05:03.007 begins "[12][ 9:5.3.7]".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[" + SequenceNumber + "]");
            // The time parts are not zero-padded, so 09:05:03.007 prints as "9:5.3.7" and the
            // field's width varies.
            sb.Append(String.Format("[ {0}:{1}.{2}.{3}]", Timestamp.Hour, Timestamp.Minute, Timestamp.Second, Timestamp.Millisecond));
            sb.Append("[" + Type + "]");
            sb.Append("[" + Message + "]");
            sb.Append("\r\n");
            return sb.ToString();
        }

        #endregion
    }
}
