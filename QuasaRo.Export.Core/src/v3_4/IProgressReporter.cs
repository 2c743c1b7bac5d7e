/*
 * Contract for receiving progress updates as an integer percentage.
 */
namespace QuasaRo.Export.Core.v3_4
{
    public interface IProgressReporter
    {
        void ReportProgress(int percentProgress);
    }
}
