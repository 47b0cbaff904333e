namespace mt1_updater
{
    public delegate void DownloadCanceledHandler(object sender, DownloadCanceledArgs args);

    public interface IConsumer
    {
        void ConsumeUpdateStatus(UpdateResult result);
    }

    /// <summary>
    /// Reports whether the update worked, failed, was not needed, or has no known outcome.
    /// </summary>
    public enum UpdateStatus
    {
        SUCCESS,
        FAILED,
        NO_UPDATE_NECESSARY,
        UNKOWN
    }
}
