/*
 * Window that shows a file path and an integer progress value, raising PropertyChanged on each
 * property set so bound controls refresh. Callers push new values through UpdateProgress. The
 * Closing handler raises DownloadCanceledEvent so subscribers learn the window went away.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace mt1_updater
{
    /// <summary>
    /// Interaction logic for DownloadProgress.xaml
    /// </summary>
    public partial class DownloadProgress : Window, INotifyPropertyChanged
    {
        private int _progress = 0;
        private string _filePath;

        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                // Raised even when the value is unchanged, so repeated equal updates still notify
                // listeners.
                OnPropertyChanged("Progress");
            }
        }
        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
                OnPropertyChanged("FilePath");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event DownloadCanceledHandler DownloadCanceledEvent;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
        }

        public DownloadProgress(string file)
        {
            InitializeComponent();
            // If Version is null, the concatenation adds nothing and the title ends with a bare
            // "V".
            this.Title = "OPTIc3 firmware updater V" + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            this.FilePath = file;
            this.Progress = 0;
        }

        public void UpdateProgress(int progress)
        {
            this.Progress = progress;
        }

        private void DownloadWindow_Closing(object sender, CancelEventArgs e)
        {
            // Fires on every close, whatever the reason, and the sender passed is null rather than
            // this window.
            DownloadCanceledEvent?.Invoke(null, new DownloadCanceledArgs());
        }
    }
}
