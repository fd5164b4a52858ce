/*
 * Writes log records to a file, or to standard output when no path is given, through one
 * background worker thread. Callers on any thread build a record that carries a sequence number
 * and the calling module and method, queue it under a lock and signal an auto-reset event. The
 * worker wakes on that signal, drains the whole queue and writes each record as UTF-8, flushing
 * after each one. AddHeader skips the queue and writes straight to the stream on the calling
 * thread. Dispose raises an end flag, wakes and joins the worker so that queued records are
 * written, then closes the stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Quavilor.Support.IO.Log
{
    public sealed class Logger : IDisposable
    {
        /// <summary>
        /// Guards both _recordsQueue and _disposed; logging threads, the worker and Dispose all
        /// take it, so no record is queued once Dispose has marked the logger disposed.
        /// </summary>
        private Object _sync = new Object();
        private Stream _logFileStream;
        /// <summary>
        /// Held as Int64 so that Interlocked.Increment can update it; NextSequenceNumber turns the
        /// result into the UInt64 that records carry.
        /// </summary>
        private Int64 _sequenceNumber;

        private Boolean _disposed;

        private Queue<LogRecord> _recordsQueue;
        private Boolean _threadEnd;
        private Thread _thread;
        /// <summary>
        /// Auto-reset, so several Sets made before the worker waits wake it only once; that loses
        /// nothing, because each wake-up drains the whole queue.
        /// </summary>
        private EventWaitHandle _eventWaitHandle;

        /// <summary>
        /// A null or empty path sends output to standard output; otherwise the file is created,
        /// replacing any existing content.
        /// </summary>
        public Logger(String path = null)
        {
            FileInfo fileInfo = null;
            if (!String.IsNullOrEmpty(path))
            {
                fileInfo = new FileInfo(path);
            }

            _sequenceNumber = 0;
            _disposed = false;


            _recordsQueue = new Queue<LogRecord>();
            _threadEnd = false;
            // The worker thread is started before the stream is assigned; it only touches the
            // stream after a record is enqueued, which a caller cannot do until the constructor
            // returns. It is a background thread, so a logger that is never disposed, or whose
            // constructor throws below, does not keep the process from exiting.
            _thread = new Thread(DoWork) { IsBackground = true };
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            _thread.Start();



            // fileInfo is only read when path is non-empty, which is exactly when it was set; a
            // missing directory is created before the file is opened.
            if (!String.IsNullOrEmpty(path) && !fileInfo.Directory.Exists)
                fileInfo.Directory.Create();

            if (!String.IsNullOrEmpty(path) && fileInfo.Directory.Exists)
                _logFileStream = new FileStream(fileInfo.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            else
                _logFileStream = Console.OpenStandardOutput();
        }

        /// <summary>
        /// Runs on the caller's thread and does not pass through the queue, so it is not ordered
        /// against queued records. Write errors are swallowed, including the one raised after
        /// Dispose has cleared the stream, and the header is then lost.
        /// </summary>
        public void AddHeader(String header)
        {
            Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(header + "\r\n\r\n");
            try
            {
                _logFileStream.Write(buffer, 0, buffer.Length);
                _logFileStream.Flush();
            }
            catch (Exception)
            {
            }
        }

        public void Info(String message)
        {
            // Frame 1 is the caller of this method, or of ALogWriter.Info when that passed the
            // message on, so the record is tagged with the caller's module and method, for
            // example "Tool.exe:Run:".
            StackTrace trace = new StackTrace();
            StackFrame frame = trace.GetFrame(trace.GetFrame(1).GetMethod().DeclaringType == typeof(ALogWriter) ? 2 : 1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.INFO, stringBuilder.ToString() + message));
        }

        /// <summary>
        /// Uses frame 1 only, so the record is tagged with whoever called this method; this and the
        /// level methods after it differ only in the LogType they pass.
        /// </summary>
        public void Warning(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.WARNING, stringBuilder.ToString() + message));
        }

        public void Bug(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.BUG, stringBuilder.ToString() + message));
        }

        public void Debug(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.DEBUG, stringBuilder.ToString() + message));
        }

        public void Trace(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.TRACE, stringBuilder.ToString() + message));
        }

        public void Error(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.ERROR, stringBuilder.ToString() + message));
        }

        public void Fault(String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), LogType.FAULT, stringBuilder.ToString() + message));
        }

        /// <summary>
        /// Tags with the direct caller like the other level methods, but lets that caller choose
        /// the LogType.
        /// </summary>
        public void Append(LogType type, String message)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(frame.GetMethod().Module.Name + ":");
            stringBuilder.Append(frame.GetMethod().Name + ":");
            EnqueueRecord(new LogRecord(NextSequenceNumber(), type, stringBuilder.ToString() + message));
        }

        /// <summary>
        /// Numbers records from 0 in call order, also when several threads log at once.
        /// </summary>
        private UInt64 NextSequenceNumber()
        {
            // Increment returns the new value, so the first call yields 1 - 1 = 0, the second 1,
            // and so on.
            return (UInt64)Interlocked.Increment(ref _sequenceNumber) - 1;
        }

        /// <summary>
        /// Only wakes the worker and returns at once without waiting for any writes; the worker
        /// already flushes after each record.
        /// </summary>
        public void Flush()
        {
            _eventWaitHandle.Set();
        }


        #region Queue record

        private void EnqueueRecord(LogRecord record)
        {
            lock (_sync)
            {
                // Once disposed, records are dropped without any error being raised.
                if (!_disposed)
                {
                    _recordsQueue.Enqueue(record);
                    _eventWaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Returns null when the queue is empty, which ends the worker's drain loop.
        /// </summary>
        private LogRecord DequeueRecord()
        {
            LogRecord log = null;

            lock (_sync)
            {
                if (_recordsQueue.Count > 0)
                {
                    log = _recordsQueue.Dequeue();
                }
            }

            return log;
        }

        #endregion

        #region Dispose & Finalize

        private void DoWork(object obj)
        {
            bool end;
            do
            {
                // Blocks until EnqueueRecord, Flush or Dispose calls Set.
                _eventWaitHandle.WaitOne();
                // Read before the drain: records queued before Dispose raised the flag are written
                // now, and a later flag comes with a Set that wakes the worker once more.
                end = _threadEnd;
                LogRecord record = DequeueRecord();
                while (record != null)
                {
                    Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(record.ToString());
                    // A failed write is swallowed for that record only, so the worker goes on with
                    // the next one and keeps running.
                    try
                    {
                        _logFileStream.Write(buffer, 0, buffer.Length);
                        // Flushing every record keeps the output current even if the process ends
                        // without Dispose.
                        _logFileStream.Flush();
                    }
                    catch (Exception)
                    {
                    }
                    record = DequeueRecord();
                }
            } while (end == false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            // The order matters: the flag, the wake-up and the join let the worker drain the queue
            // and exit before the stream is flushed and closed below, so it never writes to a
            // closed stream.
            _threadEnd = true;
            _eventWaitHandle.Set();
            _thread.Join();
            lock (_sync)
            {
                // A second Dispose still signals and joins, but Join returns at once because the
                // thread has ended, and this check skips closing the stream again.
                if (!_disposed)
                {
                    if (disposing)
                    {
                        if (_logFileStream != null)
                        {
                            _logFileStream.Flush();
                            _logFileStream.Dispose();
                            // Cleared so that later calls find no stream.
                            _logFileStream = null;
                        }
                    }

                    _disposed = true;
                }
            }
        }

        #endregion
    }
}
