/*
 * Coordinates with the dictation engine and with other server instances through named kernel
 * objects. Static checks open the engine's connect event and the ignore-mic-state event and test,
 * without blocking, whether each is signaled. GetSyncObjects claims a named running mutex, which
 * stops a second instance from starting, and creates the ignore-mic-state event, with both granted
 * to the current user. Dispose releases the mutex and closes both handles.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Security.AccessControl;
using System.Diagnostics;

namespace DNSSPServer
{
    class SyncMgr : IDisposable
    {
        /// <summary>
        /// The connect event is only opened here, never created, so its name must match the event
        /// that another process creates.
        /// </summary>
        private const string DDWIN_UNIQUE_PREFIX = "Dragon NaturallySpeaking 1.0 -> ";
        private const string DDWIN_SPSERVER_CONNECT_EVENT = DDWIN_UNIQUE_PREFIX + "SP Server Connect";
        private const string DDWIN_SPSERVER_RUNNING_MUTEX = DDWIN_UNIQUE_PREFIX + "SP Server Running";
        private const string DDWIN_SPSERVER_IGNORE_MIC_STATE_EVENT = DDWIN_UNIQUE_PREFIX + "SP Server Ignore Mic State";

        /// <summary>
        /// The period at which WebServerThread and the DNSSDKThread heartbeat poll IsDNSAlive.
        /// </summary>
        public const int DNSAlivePollFreq_ms = 2000;

        private Mutex mutexRunning;
        private EventWaitHandle eventIgnoreMicState;
        private bool disposed = false;

        protected static string GetUserID()
        {
            string userID = Environment.UserDomainName + "\\" + Environment.UserName;
            return userID;
        }

        public static bool IsDNSAlive(TraceSource tracer)
        {
            bool isAlive = false;

            EventWaitHandle connectEvent = null;
            try
            {
                // The Synchronize right is enough to wait on the event; WaitOne(0) tests its state
                // without blocking, and signaled means alive.
                connectEvent = EventWaitHandle.OpenExisting(DDWIN_SPSERVER_CONNECT_EVENT, EventWaitHandleRights.Synchronize);
                isAlive = connectEvent.WaitOne(0); // didn't wait, returned immediately
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // just means that DNS is not running - that is OK!
                // don't polute the log file with this
            }
            catch (Exception ex)
            {
                // Any other failure, such as denied access, is logged and treated as not alive.
                tracer.TraceEvent(TraceEventType.Error, 1, "Sync.checkDNSAlive: Unexpected Exception {0}", ex.Message);
            }
            finally
            {
                if (connectEvent != null)
                    connectEvent.Close();
            }
            return isAlive;
        }

        public static bool IsIgnoringMicStateChanges(TraceSource tracer)
        {
            bool isIgnoring = false;

            EventWaitHandle ignoreEvent = null;
            try
            {
                // Here a missing event also ends in the general catch, which logs it and returns
                // false.
                ignoreEvent = EventWaitHandle.OpenExisting(DDWIN_SPSERVER_IGNORE_MIC_STATE_EVENT, EventWaitHandleRights.Synchronize);
                isIgnoring = ignoreEvent.WaitOne(0); // didn't wait, returned immediately
            }
            catch (Exception ex)
            {
                tracer.TraceEvent(TraceEventType.Error, 1, "Sync.IsIgnoringMicStateChanges(): Unexpected Exception {0}", ex.Message);
            }
            finally
            {
                if (ignoreEvent != null)
                    ignoreEvent.Close();
            }
            return isIgnoring;
        }

        private void GetRunningMutex()
        {
            MutexSecurity mutexSecurity = new MutexSecurity();
            // Mono maps no "domain\user" account and throws; the mutex is then made with no rule.
            try { mutexSecurity.AddAccessRule(new MutexAccessRule(GetUserID(), MutexRights.Synchronize, AccessControlType.Allow)); }
            catch (IdentityNotMappedException) { }

            bool granted;
            // With initiallyOwned true, the out flag is true only when this call created the
            // mutex; otherwise this instance does not own it.
            mutexRunning = new Mutex(true, DDWIN_SPSERVER_RUNNING_MUTEX, out granted, mutexSecurity);
            if (!granted)
            {
                // The handle is closed before throwing, so a failed start keeps no reference to
                // the running instance's mutex.
                mutexRunning.Close();
                // this happens alot!
                throw (new System.Exception("DNSSPServer: An instance is already running"));
            }
        }

        private void GetMicStateEvent()
        {
            EventWaitHandleSecurity connectSecurity = new EventWaitHandleSecurity();
            try { connectSecurity.AddAccessRule(new EventWaitHandleAccessRule(GetUserID(), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow)); }
            catch (IdentityNotMappedException) { }

            bool granted;
            // Manual reset and initially unsignaled; false from the out flag means the event
            // already existed.
            eventIgnoreMicState = new EventWaitHandle(false, EventResetMode.ManualReset, DDWIN_SPSERVER_IGNORE_MIC_STATE_EVENT, out granted, connectSecurity);
            if (!granted)
            {
                throw (new System.Exception("DNSSPServer: Event \"SP Server Ignore Mic State\" already exists"));
            }
        }

        public void GetSyncObjects()
        {
            // The mutex is taken first, so a second instance fails there before it touches the
            // event.
            GetRunningMutex();
            GetMicStateEvent();
        }

        #region Implement Dispose()
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool user_invoked) below.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool user_invoked)
        {
            if (!disposed)
            {
                if (user_invoked)
                {
                    if (mutexRunning != null)
                    {
                        // This instance owns the mutex from creation, so it releases ownership
                        // before closing the handle.
                        mutexRunning.ReleaseMutex();
                        mutexRunning.Close();
                    }
                    if (eventIgnoreMicState != null)
                        eventIgnoreMicState.Close();
                }
            }
            disposed = true;
        }

        ~SyncMgr()
        {
            // The finalizer only marks the object disposed; it releases neither the mutex nor the
            // event.
            Dispose(false);
        }
        #endregion
    }
}
