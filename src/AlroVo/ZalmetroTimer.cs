using System;
using System.Collections.Generic;

namespace AlroVo
{
    /// <summary>
    /// Every watched user shares the single timer below; it is always set to the earliest pending
    /// deadline.
    /// </summary>
    internal class ZalmetroTimer
    {
        static ZalmetroTimer()
        {
            // Elapsed is raised on a thread-pool thread, so all access to timerUsers goes through
            // lockObject.
            timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
        }

        /*
         * Watch the specified IZalmetroTimerUser for the specified number of milliseconds
         * Also the watch method takes a callbackArg which can be used to identify each watch call
         * After ZalmetroTimerElapsed method is called on the IZalmetroTimerUser the watch condition is cancelled
         */

        /// <param name="ms">an 32 bit signed integer representing number of milliseconds</param>
        /// <param name="timerUser">the instance on which the ZalmetroTimerElapsed method willl be called</param>
        /// <param name="callbackArg">an userdefined argument to identify each timer elapse</param>
        /// <remarks>if a ms timer try to be registred that is smaller than 10ms an argument exception will be thrown!</remarks>
        public static void Watch(IZalmetroTimerUser timerUser, int ms, int callbackArg)
        {
            WatchTimerUser(timerUser, ms, callbackArg);
        }/*Watch*/

        /// <param name="ms">an 32 bit signed integer representing number of milliseconds</param>
        /// <param name="timerUser">the instance on which the ZalmetroTimerElapsed method willl be called</param>
        /// <remarks>the callbackArg passed to ZalmetroTimerElapsed is 0</remarks>
        public static void Watch(IZalmetroTimerUser timerUser, int ms)
        {
            WatchTimerUser(timerUser, ms, 0);
        }/*Watch*/

        /// <summary>Tell ZalmetroTimer to cancel the watch of the specified IZalmetroTimerUser</summary>
        /// <param name="timerUser">the instance for which the elapse watch will be cancelled</param>
        /// <returns>returns True if the IZalmetroTimerUser was stopped </returns>
        public static bool StopWatching(IZalmetroTimerUser timerUser)
        {
            lock (lockObject)
            {
                // Users are matched by LogId, not by reference.
                int itemIdx = FindTimerUserInfo(timerUser);
                if (itemIdx > -1)
                {
                    timerUsers.RemoveAt(itemIdx);
                }
                // With no users left, the timer stops and no further Elapsed calls are made.
                if (timerUsers.Count == 0)
                    timer.Stop();

                LogTimerUsers("After Stop " + timerUser.LogId);
                // Returns false when the user was not being watched.
                return itemIdx > -1;
            }
        }/*StopWatching*/

        /* private stuff*/
        private static List<timerUserInfo> timerUsers = new List<timerUserInfo>();
        private static System.Timers.Timer timer = null;
        private static DateTime nextElapseTime = DateTime.MaxValue;
        private static object lockObject = new object();

        /// <summary>
        /// Two users with the same LogId count as one entry, so watching one replaces the other's
        /// deadline and callbackArg.
        /// </summary>
        private static int FindTimerUserInfo(IZalmetroTimerUser timerUser)
        {
            int res = -1;
            for (int i = 0; i < timerUsers.Count; i++)
            {
                if (timerUsers[i].TimerUser.LogId == timerUser.LogId)
                {
                    res = i;
                    break;
                }
            }
            return res;
        }

        private static void WatchTimerUser(IZalmetroTimerUser timerUser, int ms, int callbackArg)
        {
            lock (lockObject)
            {
                int itemIdx = FindTimerUserInfo(timerUser);
                // A user already watched is not added twice; its deadline and callbackArg are
                // replaced. The 10 ms minimum is checked only when a new entry is created.
                if (itemIdx < 0)
                {
                    timerUsers.Add(new timerUserInfo(timerUser, ms, callbackArg));
                    LogTimerUsers("After Add " + timerUser.LogId);
                }
                else
                {
                    timerUsers[itemIdx].Reset(ms, callbackArg);
                    LogTimerUsers("After Reset " + timerUser.LogId);
                }
                SetTimer();
            }
        }/*WatchTimerUser*/

        private static string LogTime(DateTime time)
        {
            return time.ToShortTimeString() + "." + time.Millisecond;
        }/*LogTime*/

        private static void LogTimerUsers(string text)
        {
            ZalmetroLog.WriteLine(text);
            foreach (timerUserInfo info in timerUsers)
                ZalmetroLog.WriteLine("  " + info.TimerUser.LogId + " elapses at " + LogTime(info.ElapseTime));
        }/*LogTimerUsers*/

        /// <summary>
        /// Callers only reach this with at least one entry, because [0] is read unguarded.
        /// </summary>
        private static void SetTimer()
        {
            // Sorted by ElapseTime ascending, so [0] is the earliest deadline.
            timerUsers.Sort();

            // The timer is rearmed only when the earliest deadline changed. A later deadline added
            // behind it leaves the running interval alone.
            if (nextElapseTime != timerUsers[0].ElapseTime)
            {
                timer.Stop();
                nextElapseTime = timerUsers[0].ElapseTime;
                System.TimeSpan timeToElapse = nextElapseTime - DateTime.Now;
                // A deadline already passed gets 1 ms, so it fires almost at once, because
                // Interval must be positive.
                if (timeToElapse.TotalMilliseconds > 0)
                    timer.Interval = timeToElapse.TotalMilliseconds;
                else
                    timer.Interval = 1;
            }

            if (!timer.Enabled)
            {
                timer.Start();
            }
        }/*SetTimer*/

        private static void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            List<IZalmetroTimerUser> elapseds = new List<IZalmetroTimerUser>();
            List<int> callbackArgs = new List<int>();

            lock (lockObject)
            {
                for (int i = 0; i < timerUsers.Count; i++)
                {
                    timerUserInfo info = timerUsers[i];
                    TimeSpan ts = DateTime.Now - info.ElapseTime;
                    // Entries due within the next 20 ms fire now rather than needing another, very
                    // short timer round.
                    if (ts.TotalMilliseconds > -20)
                    {
                        // StopWatching takes the same lock again, which Monitor allows on this
                        // thread. It removes entry i, so i is stepped back to avoid skipping the
                        // next entry.
                        StopWatching(info.TimerUser);
                        i--;
                        elapseds.Add(info.TimerUser);
                        callbackArgs.Add(info.CallbackArg);
                    }
                }
                if (timerUsers.Count == 0)
                    timer.Stop();
                else
                    SetTimer();
            }

            // Callbacks run after the lock is released, so a callback that watches again does not
            // hold up other threads.
            for (int i = 0; i < elapseds.Count; i++)
            {
                elapseds[i].ZalmetroTimerElapsed(callbackArgs[i]);
            }

        }/*timer_Elapsed*/

        private class timerUserInfo : IComparable<timerUserInfo>
        {
            public timerUserInfo(IZalmetroTimerUser timerUser, int ms, int callbackArg)
            {
                if (ms < 10)
                    throw new System.ArgumentException("Timer < 10 ms not allowed!", "ms");

                this.timerUser = timerUser;
                this.elapseTime = System.DateTime.Now.AddMilliseconds(ms);
                this.callbackArg = callbackArg;
            }

            internal IZalmetroTimerUser TimerUser
            {
                get { return timerUser; }
            }

            internal DateTime ElapseTime
            {
                get { return elapseTime; }
            }

            internal int CallbackArg
            {
                get { return callbackArg; }
            }

            /// <summary>
            /// No 10 ms check here, unlike the constructor.
            /// </summary>
            internal void Reset(int ms, int callbackArg)
            {
                this.elapseTime = System.DateTime.Now.AddMilliseconds(ms);
                this.callbackArg = callbackArg;
            }

            public int CompareTo(timerUserInfo cmp)
            {
                return ElapseTime.CompareTo(cmp.ElapseTime);
            }

            private IZalmetroTimerUser timerUser = null;
            private System.DateTime elapseTime = DateTime.MaxValue;
            private int callbackArg = 0;
        }/*class timerUserInfo*/

    }/*class ZalmetroTimer*/
}
