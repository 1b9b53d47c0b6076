/*
 * Starts and stops IIS application pools through Microsoft.Web.Administration.
 * StartApplicationPool and StopApplicationPool look a pool up by name with TryGetPool, then hand
 * it to TryStart or TryStop with a 30-second limit. These poll the pool's state once a second,
 * issuing Start or Stop while it sits in the opposite resting state, and report success as a bool.
 * The two public wrappers ignore that bool and turn any exception into a single error trace, so
 * callers never see a failure.
 */
using System;
using System.Linq;
using System.Threading;
using Dalvato.Go.Trace;
using Microsoft.Web.Administration;

namespace Dalvato.Go.Upgrader
{
    internal static class WebSiteHelper
    {
        public static void StartApplicationPool(string applicationPoolName)
        {
            try
            {
                var (pool, found) = TryGetPool(applicationPoolName);
                // A missing pool was already traced by TryGetPool, so this simply returns.
                if ( !found ) {
                    return;
                }

                TryStart(pool, TimeSpan.FromSeconds(30));
            }
            catch
            {
                // The exception itself is not traced, only the pool name.
                Tracer.Trace(TraceLevel.Error, "\t\tProblems starting application pool '" + applicationPoolName + "'.");
            }
        }

        public static void StopApplicationPool(string applicationPoolName)
        {
            try
            {
                var (pool, found) = TryGetPool(applicationPoolName);
                if ( !found ) {
                    return;
                }

                TryStop(pool, TimeSpan.FromSeconds(30));
            }
            catch
            {
                Tracer.Trace(TraceLevel.Error, "\t\tProblems stopping application pool '" + applicationPoolName + "'.");
            }
        }

        /// <summary>
        /// Returns true if the pool is already Started or reaches Started before the deadline; with
        /// a zero or negative timeout the loop is skipped and only the final state check runs.
        /// </summary>
        public static bool TryStart(ApplicationPool pool, TimeSpan timeout)
        {
            Tracer.Trace(TraceLevel.Info,"Trying to start application pool '" + pool.Name + "'.");
            if (pool.State == ObjectState.Started)
            {
                Tracer.Trace(TraceLevel.Info,"Application pool '" + pool.Name + "' is already started.");
                return true;
            }

            // The pool is polled once a second until the deadline; a pool that keeps falling back
            // to Stopped is started again on each poll, within the same deadline.
            var deadline = DateTime.Now + timeout;
            while (DateTime.Now < deadline)
            {
                switch (pool.State)
                {
                    case ObjectState.Started:
                        Tracer.Trace(TraceLevel.Info,"\t\tApplication pool '" + pool.Name + "' has been started.");
                        return true;

                    case ObjectState.Stopped:
                        Tracer.Trace(TraceLevel.Notice,string.Format("\t\tApplication pool '{0}' is {1}. Starting it ...", pool.Name, pool.State));
                        pool.Start();
                        break;

                    case ObjectState.Starting:
                    case ObjectState.Unknown:
                    case ObjectState.Stopping:
                        // Transitional or unknown states are just traced and polled again.
                        Tracer.Trace(TraceLevel.Notice,string.Format("\t\t{0} ...", pool.State));
                        break;

                    default:
                        // Any other state throws; from the public wrappers this ends as their
                        // error trace.
                        throw new ArgumentOutOfRangeException();
                }

                Thread.Sleep(1000);
            }

            // A pool still Starting at the deadline counts as failure, though a warning rather
            // than an error is traced.
            switch (pool.State)
            {
                case ObjectState.Starting:
                    Tracer.Trace(TraceLevel.Warning,"\t\tCould not complete the start of application pool '" + pool.Name + "' within the given timeout, but it seems to be starting now.");
                    return false;

                case ObjectState.Started:
                    Tracer.Trace(TraceLevel.Info,"\t\tApplication pool '" + pool.Name + "' has been started.");
                    return true;

                default:
                    Tracer.Trace(TraceLevel.Error,string.Format("\t\tCould not start application pool '{0}' within the given timeout. Current state is: {1}.", pool.Name, pool.State));
                    return false;
            }
        }

        /// <summary>
        /// Builds a new ServerManager on every call and matches the name with ordinal,
        /// case-sensitive string equality; returns (null, false) and traces an error when no pool
        /// matches.
        /// </summary>
        private static (ApplicationPool, bool) TryGetPool(string applicationPoolName)
        {
            var result = new ServerManager().ApplicationPools.FirstOrDefault(s => s.Name == applicationPoolName); if ( result != null ) return ( result, true );

            Tracer.Trace(TraceLevel.Error,"\t\tCould not find application pool '" + applicationPoolName + "'.");
            return ( null, false );
        }

        /// <summary>
        /// Mirror of TryStart: the pool is polled until a fixed deadline, and a pool still
        /// Stopping at the end counts as failure.
        /// </summary>
        private static bool TryStop(ApplicationPool pool, TimeSpan timeout)
        {
            Tracer.Trace(TraceLevel.Info,"Trying to stop application pool '" + pool.Name + "'.");
            if (pool.State == ObjectState.Stopped)
            {
                Tracer.Trace(TraceLevel.Info,"\t\tApplication pool '" + pool.Name + "' is already stopped.");
                return true;
            }

            var deadline = DateTime.Now + timeout;
            while (DateTime.Now < deadline)
            {
                switch (pool.State)
                {
                    case ObjectState.Stopped:
                        Tracer.Trace(TraceLevel.Info,"\t\tApplication pool '" + pool.Name + "' has been stopped.");
                        return true;

                    // Stop is only requested from Started; a pool in Starting is left to finish
                    // and stopped on a later poll.
                    case ObjectState.Started:
                        Tracer.Trace(TraceLevel.Notice,string.Format("\t\tApplication pool '{0}' is {1}. Stopping it ...", pool.Name, pool.State));
                        pool.Stop();
                        break;

                    case ObjectState.Starting:
                    case ObjectState.Unknown:
                    case ObjectState.Stopping:
                        Tracer.Trace(TraceLevel.Notice,string.Format("\t\t{0} ...", pool.State));
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                Thread.Sleep(1000);
            }

            // Any state other than Stopping or Stopped at the deadline, including Started, is
            // traced as an error.
            switch (pool.State)
            {
                case ObjectState.Stopping:
                    Tracer.Trace(TraceLevel.Warning,"\t\tCould not complete the stop of application pool '" + pool.Name + "' within the given timeout, but it seems to be stopping now.");
                    return false;

                case ObjectState.Stopped:
                    Tracer.Trace(TraceLevel.Info,"\t\tApplication pool '" + pool.Name + "' has been stopped.");
                    return true;

                default:
                    Tracer.Trace(TraceLevel.Error,string.Format("\t\tCould not stop application pool '{0}' within the given timeout. Current state is: {1}.", pool.Name, pool.State));
                    return false;
            }
        }
    }
}
