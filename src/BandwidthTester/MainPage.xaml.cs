using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using System.IO.IsolatedStorage;


namespace BandwidthTester
{
    public partial class MainPage : PhoneApplicationPage
    {
        App a = Application.Current as App;
        Stopwatch sw;
        Stopwatch sw1;
        long siz;
        long speed;

        string param;
        /// <summary>
        /// True only until the first navigation away from this page instance. OnNavigatedTo uses it
        /// to tell a first arrival from a return.
        /// </summary>
        bool firstTime;
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            result.Visibility = Visibility.Collapsed;
            button1.Visibility = Visibility.Collapsed;

            siz = 0;
            speed = 0;
            // Read once here, so HomePage must set the choice before this page is created. A
            // retest reuses the same value.
            param = a.parameter; // to obtain parameters from user
            firstTime = true;
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            testspeed(); // automatically test as soon as page loads
        }

        public void testspeed()
        {
            // this is the main method that does the job
            WebClient webClient = new WebClient();
            result.Visibility = Visibility.Visible;
            textBox1.Text = "Downloading sample file . . .";
            result.Text = "Downloading speed:";
            textBox1.Visibility = Visibility.Visible;
            button1.Visibility = Visibility.Collapsed;
            progressBar1.Value = 0;
            textBox2.Text = "0 %";
            speed = 0;

            // this gets called when the entire downloading process is completed
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(webClient_DownloadStringCompleted);

            // gets called every times buffer gets filled. Useful for progress reports
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);

            // Both stopwatches start before the request is issued, and the handlers are attached
            // before it, so timing includes connection setup and no event is missed.
            sw = Stopwatch.StartNew();//for counting total time
            sw1 = Stopwatch.StartNew(); // for buffer fill up time

            // based on whichever button user selected
            if (param == "fast")
                webClient.DownloadStringAsync(new System.Uri("http://files.example/samples/full.exe"));

            // Only these three exact strings start a download. For any other value, null included,
            // no request is made.
            if (param == "medium")
                webClient.DownloadStringAsync(new System.Uri("http://dl.google.com/googletalk/googletalk-setup.exe"));

            if (param == "slow")
                webClient.DownloadStringAsync(new System.Uri("http://g.live.com/1rewlive4-web/en/wlsetup-web.exe??WLI=1&WLXID=9878c832-8b79-4709-a9ab-5ad2bb409a85&RID=0158cd1c53d&TID=1321227006403&lid="));
        }

        public void webClient_DownloadStringCompleted(object s, DownloadStringCompletedEventArgs e)
        {
            sw.Stop();
            string data;

            try
            {
                // Result throws when the download failed or was cancelled, which lands in the
                // catch below.
                data = e.Result;// attempt to retrieve result

            }
            catch
            {
                MessageBox.Show("Check internet connectivity! ");
                App.Quit();
            }
            // siz holds TotalBytesToReceive from the last progress event. Example: 5,242,880 bytes
            // is 5120 KB, and 10.7 s truncates to 10 s, giving 512 KB/sec. Under one second the
            // divisor is 0 and the result is 0.
            siz /= 1024;
            long seconds = (long)sw.Elapsed.TotalSeconds;
            long speedg = seconds != 0 ? siz / seconds : 0; // final calculation for speed
            sw.Reset(); // reset stopwatch

            // make output visible
            textBox1.Text = "Download complete!";
            button1.Visibility = Visibility.Visible;
            result.Text = "Download speed: " + speedg + " KB/sec";

        }

        public void webClient_DownloadProgressChanged(object s, DownloadProgressChangedEventArgs e)
        {
            textBox2.Text = e.ProgressPercentage.ToString() + " %"; // for percent downloaded

            // Stop then Start does not reset a Stopwatch, so Elapsed is the total running time
            // since testspeed, and the speed is an average since the start.
            sw1.Stop(); // sw1 stops everytime webClient's buffer refills and starts again

            long bytes = e.BytesReceived;
            bytes /= 1024; // kilobytes received so far
            // Whole seconds only. Example: 3,145,728 bytes is 3072 KB, and 4.9 s counts as 4 s,
            // giving 768 KB/sec. Within the first second the divisor is 0, so the speed shown stays
            // at the 0 that testspeed set.
            long seconds = (long)sw1.Elapsed.TotalSeconds;
            if (seconds != 0)
                speed = bytes / seconds; // downloading speed computation

            result.Text = "Downloading Speed: " + speed + " KB/sec";

            progressBar1.Value = e.ProgressPercentage;
            siz = e.TotalBytesToReceive;

            sw1.Start();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            testspeed();
        }

        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            throw new Exception();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Any navigation away, deactivation included, clears the flag, so the next
            // OnNavigatedTo on this instance treats the visit as interrupted.
            firstTime = false;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (firstTime)
            { // first time means clicked "test" button. Not the back button
                MessageBox.Show("Please note that if application is interrupted, we will have to restart the download process.");
            }
            else
            {
                MessageBox.Show("Download was interrupted. Please press OK to go back to the home page.");
                // GoBack returns to the existing HomePage and drops this page from the back stack,
                // so Back on the home page can still leave the app.
                NavigationService.GoBack();

            }
            base.OnNavigatedTo(e);
        }
    }
}
