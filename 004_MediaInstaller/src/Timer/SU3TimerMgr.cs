/*
 * A lazily created singleton keeps pending SU3TimerInfo objects keyed by Id and fires each once
 * after its expiry. Start runs a loop on a pool thread. The loop sleeps until the nearest expiry,
 * or 60 seconds when nothing is pending, then hands every due timer to the thread pool and drops
 * it from the dictionary. AddTimer, RemoveTimer and Stop signal the shared AutoResetEvent, which
 * wakes the loop early so it recomputes its wait. Timers can be added before Start, but none fires
 * until Start has been called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Serilog;

namespace MediaInstaller.Timer
{
    public class SU3TimerMgr
    {
        #region MEMBER VARIABLE

        private static SU3TimerMgr _inst = null;
        private static object _sync = new object();
        private ConcurrentDictionary<Guid, SU3TimerInfo> _timerInfos = new ConcurrentDictionary<Guid, SU3TimerInfo>();
        private object _listLock = new object();
        /// <summary>
        /// Set by AddTimer, RemoveTimer and Stop. Being auto-reset, one Set releases one pending
        /// wait in Run and then clears itself.
        /// </summary>
        private AutoResetEvent _event = new AutoResetEvent(false);
        private bool _isRunning;

        #endregion

        #region PROPERTY

        public static SU3TimerMgr Instance
        {
            get
            {
                if (_inst == null)
                {
                    lock (_sync)
                    {
                        if (_inst == null)
                        {
                            _inst = new SU3TimerMgr();
                        }
                    }
                }

                return _inst;
            }
        }

        #endregion

        #region Function

        /// <summary>
        /// 타이머 시작
        /// </summary>
        public void Start()
        {
            Log.Debug("Invoke timer");

            _isRunning = true;
            // Start returns at once; the loop runs on a pool thread until Stop clears _isRunning.
            ThreadPool.QueueUserWorkItem((_) => Run());
        }

        /// <summary>
        /// 타이머 종료
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            // Waking the wait lets the loop see _isRunning is false and leave without sleeping out
            // the rest of its interval.
            _event.Set();
            Log.Debug("Stop timer");
        }

        private void Run()
        {
            Log.Debug("Start timer");

            while(_isRunning)
            {
                double milliseconds = 60000;
                bool isError = false;

                lock (_listLock)
                {
                    try
                    {
                        // A timer counts as due once now minus its expiry is zero or more. When
                        // any timer is already due, the wait shrinks to 10 ms so it fires almost
                        // at once.
                        if (_timerInfos.Any(e => DateTime.Now.Subtract(e.Value.ExpiredDT).TotalMilliseconds >= 0))
                        {
                            milliseconds = 10;
                        }
                        else if (_timerInfos.Count > 0)
                        {
                            var nearExpiredInfo = _timerInfos.OrderBy(e => e.Value.ExpiredDT).FirstOrDefault();
                            if (!nearExpiredInfo.Equals(default(KeyValuePair<Guid, SU3TimerInfo>)))
                            {
                                KeyValuePair<Guid, SU3TimerInfo> timer = _timerInfos.OrderBy(e => e.Value.ExpiredDT).First();
                                SU3TimerInfo t = timer.Value;

                                // Here the nearest timer lies in the future, so the difference is
                                // negative. For example, an expiry 2.5 s ahead gives -2500, which
                                // Math.Abs turns into a 2500 ms wait.
                                milliseconds = DateTime.Now.Subtract(t.ExpiredDT).TotalMilliseconds;
                                milliseconds = Math.Abs(milliseconds);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                        string methodName = MethodBase.GetCurrentMethod().Name;
                        Log.Error(className + ">" + methodName + " : " + e.Message);
                        Log.Verbose(e.StackTrace);

                        // After an exception the loop pauses 10 ms and starts again, skipping both
                        // the wait and the firing step.
                        Thread.Sleep(10);
                        isError = true;
                    }
                }

                if (isError)
                {
                    continue;
                }

                // The extra millisecond and the int cast, which truncates, make the wait end just
                // after the expiry. For example, 2500.7 becomes 2501.7 and then 2501 ms.
                milliseconds++;

                // Returns on timeout or on Set. Either way the due check below runs, so an early
                // wake-up with nothing due simply loops again.
                _event.WaitOne((int)milliseconds);
                
                // A Stop during the wait exits here, before any due timer fires.
                if(!_isRunning)
                {
                    break;
                }

                lock (_listLock)
                {
                    List<Guid> ids = new List<Guid>();

                    lock (_listLock)
                    {
                        // Uses the same due test as above. Where is lazy, so the dictionary is
                        // read inside the lock during Count and foreach.
                        var expireTimers = _timerInfos.Where(e => DateTime.Now.Subtract(e.Value.ExpiredDT).TotalMilliseconds >= 0);
                        if (expireTimers != null && expireTimers.Count() > 0)
                        {
                            foreach (var timer in expireTimers)
                            {
                                // Ids are collected and removed only after enumeration, so each
                                // fired timer leaves the dictionary in this same pass.
                                ids.Add(timer.Value.Id);

                                ExpireTimer(timer.Value);
                            }
                        }

                        foreach(Guid id in ids)
                        {
                            SU3TimerInfo val;
                            _timerInfos.TryRemove(id, out val);
                        }
                    }
                }
            }

            Log.Debug("End timer");
        }
        private void ExpireTimer(SU3TimerInfo timerInfo)
        {
            // Each callback runs on its own pool thread, outside the loop and its lock. Handlers
            // may therefore run concurrently with each other and after the timer has been removed.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                Log.Debug("ExpiredTimer: {0} / {1}", timerInfo.Id.ToString(), timerInfo.ExpiredDT.ToShortTimeString());
                timerInfo.ExpireTimer();
            });
        }
        #endregion

        #region AddRemove

        /// <summary>
        /// 타이머 추가
        /// </summary>
        /// <param name="t"></param>
        public void AddTimer(SU3TimerInfo t)
        {
            Log.Debug("AddTimer: {0} / {1}", t.Id.ToString(), t.ExpiredDT.ToShortTimeString());

            lock (_listLock)
            {
                // TryAdd ignores a second add of the same instance, because its Id is already a
                // key.
                _timerInfos.TryAdd(t.Id, t);
            }

            // Wakes the loop so a timer expiring sooner than the current wait is picked up.
            _event.Set();
        }

        /// <summary>
        /// 타이머 제거
        /// </summary>
        /// <param name="t"></param>
        public void RemoveTimer(SU3TimerInfo t)
        {
            SU3TimerInfo val = null;

            // A null timer is ignored.
            if (t != null)
            {
                Log.Debug("RemoveTimer: {0} / {1}", t.Id.ToString(), t.ExpiredDT.ToShortTimeString());

                lock (_listLock)
                {
                    // Removing a timer that is not present, such as one that already fired, leaves
                    // val null and changes nothing.
                    _timerInfos.TryRemove(t.Id, out val);
                }

                _event.Set();
            }
        }
        #endregion
    }
}
