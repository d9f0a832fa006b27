/*
 * Lets the user pick a speed tier with three radio buttons, puts the choice in the shared
 * App.parameter and navigates to MainPage, which reads it. On leaving, the checked button is saved
 * as a number in the page State, and OnNavigatedTo uses that number to check the same button again
 * on return.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Device.Location;
using System.Windows.Threading;

namespace BandwidthTester
{
    public partial class HomePage : PhoneApplicationPage
    {
        string args;
        App a;
        public HomePage()
        {
            InitializeComponent();
            button_findout.Click += new System.Windows.RoutedEventHandler(button_findout_Click); // does work
            a = Application.Current as App; // a used to share param between activities
        }

        /// <summary>
        /// If no button is checked, args keeps its last value, which is null on the first click.
        /// When several are checked, the later checks win.
        /// </summary>
        private void button_findout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (radioButton_slow.IsChecked == true)
                args = "slow";
            if (radioButton_medium.IsChecked == true)
                args = "medium";
            if (radioButton_fast.IsChecked == true)
                args = "fast";
            a.parameter = args;
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative)); // go next page
        }

        private void button_exit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            throw new Exception(); // exit
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // override back key
            MessageBoxResult x = MessageBox.Show("Are you sure you want to exit?", "Warning", MessageBoxButton.OKCancel);
            // OK leaves e.Cancel unset, so the Back navigation goes ahead.
            if (x == MessageBoxResult.Cancel)
                e.Cancel = true;
            base.OnBackKeyPress(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {

            // Codes are fast 1, medium 2, slow 3 and must match the cases in OnNavigatedTo; 0
            // means none checked and is ignored there.
            int thechoice = 0;

            // used to maintain state
            if (radioButton_fast.IsChecked == true)
                thechoice = 1;
            if (radioButton_medium.IsChecked == true)
                thechoice = 2;
            if (radioButton_slow.IsChecked == true)
                thechoice = 3;
            this.State["whichOne"] = thechoice;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // On a first visit State has no "whichOne", so the indexer throws and the empty catch
            // leaves every button as it is.
            try
            {
                switch ((int)this.State["whichOne"])
                {

                    case 1:
                        radioButton_fast.IsChecked = true;
                        break;
                    case 2:
                        radioButton_medium.IsChecked = true;
                        break;
                    case 3:
                        radioButton_slow.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
            catch { }
            base.OnNavigatedTo(e);
        }

    }
}
