namespace ExcelMediaImporter.Common.Jobs
{
    /// <summary>
    /// contract for IJob as base type
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// starts the job
        /// </summary>
        void Start();

        /// <summary>
        /// prepares the IJob to run
        /// </summary>
        /// <returns>true if preparation was successful</returns>
        bool Prepare();
    }
}
