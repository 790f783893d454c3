/*
 * Turns a package deployment's asynchronous completion into a blocking wait and a one-shot
 * callback. The constructor hooks the operation's Completed handler, which runs MarkCompleted.
 * MarkCompleted and SetCompletedCallback share isCompleted and completedCallback under syncRoot,
 * so a callback registered before completion is run by MarkCompleted and one registered after runs
 * at once. WaitOrCancel blocks on the event and cancels the operation if the timeout passes.
 */
using System;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace NorreVik
{
    internal sealed class DeploymentWaiter
    {
        private readonly IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation;
        private readonly ManualResetEvent completedEvent;
        private readonly object syncRoot;

        /// <summary>
        /// Only changed under syncRoot, together with completedCallback, so a callback cannot be
        /// stored after MarkCompleted has already taken it.
        /// </summary>
        private bool isCompleted;

        private System.Action completedCallback;
        private bool cancelRequested;

        /// <summary>
        /// Set only by WaitOrCancel after the first timeout, and it stays true even if the
        /// operation then completes.
        /// </summary>
        internal bool IsCancelRequested { get { return cancelRequested; } private set { cancelRequested = value; } }

        internal DeploymentWaiter

            (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> asyncOperation)

        {
            completedEvent = new ManualResetEvent(false);
            syncRoot = new object();
            operation = asyncOperation;
            operation.Completed = this.OnOperationCompleted;
        }

        private void MarkCompleted()
        {
            System.Action callback;
            object lockObject = syncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                callback = this.completedCallback;
                this.completedCallback = null;
                isCompleted = true;
            }
            finally
            {
                if (lockTaken == true)
                {
                    Monitor.Exit(lockObject);
                }
            }

            // The event is set and the callback run after the lock is released; callback
            // exceptions are swallowed.
            completedEvent.Set();
            if (callback != null)
            {
                try
                {
                    callback();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Example: with a 30-second timeout, completion at 10 seconds returns Completed. Otherwise
        /// the operation is cancelled and gets LongRetryDelay more to finish. Completed means only
        /// that the handler fired, not that deployment succeeded.
        /// </summary>
        internal WaitResult WaitOrCancel

            (TimeSpan timeout)

        {
            if (completedEvent.WaitOne(timeout) == true)
                return WaitResult.Completed;
            IsCancelRequested = true;
            try
            {
                operation.Cancel();
            }
            catch
            {
            }

            if (completedEvent.WaitOne(StagingStateManager.LongRetryDelay) == true)
                return WaitResult.Completed;

            return WaitResult.TimedOut;
        }

        internal void SetCompletedCallback

            (System.Action callback)

        {
            bool invokeNow;
            object lockObject = syncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                // Before completion, a new callback replaces any one already stored, so only the
                // last one registered runs.
                if (isCompleted == true)
                {
                    invokeNow = true;
                }
                else
                {
                    this.completedCallback = callback;
                    invokeNow = false;
                }
            }
            finally
            {
                if (lockTaken == true)
                {
                    Monitor.Exit(lockObject);
                }
            }

            if (invokeNow == true)
            {
                try
                {
                    callback();
                }
                catch
                {
                }
            }
        }

        private void OnOperationCompleted

            (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> asyncInfo, AsyncStatus status)

        {
            // The status is ignored, so success, failure and cancellation all mark the waiter
            // completed.
            this.MarkCompleted();
        }
    }
}
