namespace cf_stm_usart_bootloader.API
{
    /// <summary>
    /// Receives the progress of a long operation, such as writing the firmware code.
    /// </summary>
    public interface IProgressReporter
    {
        /// <param name="progress">Progress from 0 to 100.</param>
        /// <param name="status">Short text of the current step, e.g. the address being written.</param>
        void ReportProgress(int progress, string status);
    }
}
