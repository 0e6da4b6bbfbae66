/*
 * Checks the main window and the view model's network before any hub runs. The collection sorts
 * ahead of the one that starts TauHub.Hub, so the view model has not yet found a hub. Both
 * collections share the view model.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TauDebugger.Views;
using TauPlugin;
using Xunit;

namespace TauDebugger.Tests
{
    [Collection("Main window")]
    public class MainWindowTests
    {
        private readonly ViewModelFixture fixture;

        public MainWindowTests(ViewModelFixture fixture)
        {
            this.fixture = fixture;
        }

        [AvaloniaFact]
        public void MainWindowShowsThreeTabsAndWaitsForConnection()
        {
            MainWindow window = new MainWindow { DataContext = fixture.ViewModel };
            window.Show();
            // Runs queued dispatcher work so layout and bindings are applied before the logical
            // tree is searched.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(new object[] { "Module Data", "Command Server", "SSH" },
                window.GetLogicalDescendants().OfType<TabItem>().Select(t => t.Header));
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Waiting for connection...");
        }

        [Fact]
        public void DisconnectEndsTheConnectLoopWhileTheHubIsUnreachable()
        {
            // The hub stand-in starts only in a later collection. The announcement sends the view
            // model's network to 127.0.0.1, where a silent socket takes the requests unanswered.
            TauNetwork network = fixture.ViewModel.network;
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 19920)))
            using (UdpClient announcer = new UdpClient())
            {
                // The pauses let the network start listening before the announcement, then keep it
                // requesting data unanswered for three seconds.
                Thread.Sleep(300);
                // The payload is one byte; the network takes the sender's address as the hub's.
                announcer.Send(new byte[] { 1 }, 1, "127.0.0.1", 16061);
                Thread.Sleep(3000);

                Task<int> disconnect = Task.Run(network.Disconnect);
                // Even while the connect loop waits on a silent hub, Disconnect must return 0
                // within four seconds and close the theta socket.
                Assert.True(disconnect.Wait(TimeSpan.FromSeconds(4)));
                Assert.Equal(0, disconnect.Result);
                Assert.False(network.thetaClient.Client.Connected);
            }
            // The later hub tests use the same network, so it is connected again.
            network.Connect();
        }
    }
}
