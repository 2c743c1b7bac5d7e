/*
 * Adapts a BackgroundWorker to IProgressReporter, and rescales each percentage through an optional
 * ProgressCalculator before forwarding it.
 */
using System.ComponentModel;

namespace QuasaRo.Export.Core.v3_4
{
    public class ProgressReporterWrapper : IProgressReporter
    {
        private readonly BackgroundWorker _worker;
        private readonly ProgressCalculator _calc;

        public ProgressReporterWrapper(BackgroundWorker worker, ProgressCalculator calc = null)
        {
            if (worker == null)
            {
                // The worker is required; only the calculator may be omitted.
                throw new System.ArgumentNullException(nameof(worker));
            }
            _worker = worker;
            _calc = calc;
        }

        public void ReportProgress(int percentProgress)
        {
            if (_calc != null)
            {
                // With a calculator of 5 to 100, a reported 50 reaches the worker as 52.
                percentProgress = _calc.CalculateProgress(percentProgress);
            }
            // BackgroundWorker.ReportProgress throws InvalidOperationException unless
            // WorkerReportsProgress is set on the worker.
            _worker.ReportProgress(percentProgress);
        }
    }
}
