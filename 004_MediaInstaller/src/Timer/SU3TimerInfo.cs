/*
 * Describes one timer. Its expiry time is fixed at construction, and its Guid is its key in the
 * timer manager. ExpireTimer raises Expired only when a handler is attached.
 */
using System;

namespace MediaInstaller.Timer
{
    public class SU3TimerInfo
    {
        #region Member

        private DateTime _expiredDT = DateTime.MinValue;
        private Guid _id = Guid.NewGuid();
        public Object Parameter;
        #endregion

        #region Event

        public event Action<SU3TimerInfo> Expired;

        #endregion

        #region Constructor

        public SU3TimerInfo(TimeSpan interval)
        {
            // The expiry is taken once from the local clock. For example, a 5 second interval
            // created at 10:00:00 expires at 10:00:05, whenever the timer is later added.
            _expiredDT = DateTime.Now.Add(interval);
        }
        #endregion

        #region PROPERTY

        public DateTime ExpiredDT
        {
            get { return _expiredDT; }
        }

        public Guid Id
        {
            get { return _id; }
        }

        #endregion

        #region Function

        public void ExpireTimer()
        {
            if (Expired != null)
            {
                Expired(this);
            }
        }
        #endregion
    }
}
