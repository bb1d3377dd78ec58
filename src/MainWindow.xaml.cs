/*
 * Binds the window to a BriletiaStarter, then after initialization finds a version in the
 * background and checks for it or downloads it, showing any failure message in a message box.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace BrileTia.Starter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private BriletiaStarter starter = new BriletiaStarter();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = starter;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Runs on a thread-pool thread so the window can load without waiting for the lookup
            // and download.
            _ = Task.Run(() => Start());
        }

        private async void Start()
        {
            try
            {
                var version = await starter.FindVersion();
                await starter.CheckIfVersionExistsAndDownload(version);
            } catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
