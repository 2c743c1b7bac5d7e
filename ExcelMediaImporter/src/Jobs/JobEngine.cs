/*
 * Runs one IJob at a time on a BackgroundWorker and raises JobStarting and JobCompleted around it,
 * timing the run with a stopwatch. Run calls Prepare on the caller's thread and then starts Start
 * in the background. Errors from Start are logged rather than thrown, so completion always fires.
 * When the login settings ask for it, an AllowAllSslCertificatesManager is kept alive for the
 * job's lifetime.
 */
using System;
using System.Diagnostics;
using ExcelMediaImporter.Common.Jobs;
using QuasaRo.Import.Core.Models;
using QuasaRo.Common.Security;

namespace ExcelMediaImporter.Jobs
{
    public class JobEngine
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JobEngine));

        /// <summary>
        /// Callers share this one instance, and with it the single worker that enforces one job at
        /// a time.
        /// </summary>
        public static JobEngine Instance = new JobEngine();
        private readonly Stopwatch _stopwatch = new Stopwatch();

        private System.ComponentModel.BackgroundWorker _worker;
        private AllowAllSslCertificatesManager _allowSsl;

        public void Run(IJob job, Action onCompleteAction = null)
        {
            try
            {
                // A second Run while a job is still working throws this error. It is logged in the
                // outer catch, and completion is not raised, because the busy worker will raise
                // it.
                if (_worker != null && _worker.IsBusy)
                {
                    throw new ApplicationException("Cannot start job when another job is already processing");
                }

                _worker = new System.ComponentModel.BackgroundWorker();
                // Exceptions from Start are caught here, so the worker always ends normally and
                // RunWorkerCompleted still fires.
                _worker.DoWork += (sender, args) =>
                {
                    try
                    {
                        if (LoginModel.Instance.IgnoreSslErrors)
                        {
                            _allowSsl = new AllowAllSslCertificatesManager();
                        }

                        job.Start();
                    }
                    catch (Exception ex)
                    {
                        if (_allowSsl != null)
                        {
                            _allowSsl.Dispose();
                            _allowSsl = null;
                        }

                        SystemTrayModel.InformUser("");
                        Log.Error("Error running job " + job.GetType().Name + ".\n" + ex.GetMessageTree(), ex);
                    }
                };
                // This runs after DoWork, whether or not the job failed, then calls the caller's
                // callback.
                _worker.RunWorkerCompleted += (sender, args) =>
                {
                    OnJobCompleted();
                    if (onCompleteAction != null)
                        onCompleteAction();
                };

                OnJobStarting();

                // Returning false raises JobCompleted directly, and onCompleteAction is never
                // invoked.
                bool success = job.Prepare();
                if( !success  )
                {
                    Log.Warn("Job canceled by user");
                    OnJobCompleted();
                    return;
                }

                _worker.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                Log.Error("Error starting job " + job.GetType().Name + ".\n" + ex.GetMessageTree(), ex);
                // If startup failed before a worker began running, completion is raised here so
                // listeners leave their "started" state.
                if (_worker?.IsBusy != true)
                    OnJobCompleted();
            }
        }

        public event EventHandler<EventArgs> JobStarting;
        protected void OnJobStarting()
        {
            // The elapsed time includes Prepare, since the stopwatch starts before it.
            _stopwatch.Restart();
            Log.Debug("Job started");
            if (JobStarting != null)
                JobStarting(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> JobCompleted;
        protected void OnJobCompleted()
        {
            // The SSL manager is released both here and on error, and it is set to null so it is
            // disposed only once.
            if (_allowSsl != null)
            {
                _allowSsl.Dispose();
                _allowSsl = null;
            }

            _stopwatch.Stop();
            Log.Debug("Job completed, took " + _stopwatch.Elapsed.TotalSeconds + " s");
            if (JobCompleted != null)
                JobCompleted(this, EventArgs.Empty);
        }
    }
}
