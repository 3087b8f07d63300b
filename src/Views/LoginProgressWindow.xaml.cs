/*
 * Login progress window whose Cancel button signals the public CancellationSource before closing,
 * so code holding that source's token sees the cancellation.
 */
using System.Threading;
using System.Windows;

namespace SelleLix.RevitPlugin.Views
{
    public partial class LoginProgressWindow : Window
    {
        public CancellationTokenSource CancellationSource { get; } = new();

        public LoginProgressWindow()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancellationSource.Cancel();
            Close();
        }
    }
}
