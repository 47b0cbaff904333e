/*
 * Empty event payload sent with DownloadCanceledHandler when the progress window closes.
 */
namespace mt1_updater
{
    public class DownloadCanceledArgs
    {
        public DownloadCanceledArgs() : base()
        {

        }
    }

}
