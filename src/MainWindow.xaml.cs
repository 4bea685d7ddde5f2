/*
 * On a button click, builds the installation report, shows it in the window and copies it to the
 * clipboard, then opens a mail draft through the system's mailto handler; any exception is shown
 * in a message box.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace PokerClientInstallationDiagnose
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var analyse = new InstallationDataAnalyse();
                analyse.Analyse();

                copiedContent.Text = analyse.Data;
                Clipboard.SetText(analyse.Data);

                // The body holds a fixed prompt rather than the report, so the user pastes the
                // clipboard copy into the mail.
                string url = string.Format(CultureInfo.InvariantCulture, "mailto:application-services@vendor.example?subject=Poker Client Installation Data&body={0}", "Please paste the clipboard content here");

                Process.Start(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error Analysing Data");
            }
        }
    }
}
