using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TauDebugger.Views;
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
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(new object[] { "Module Data", "Command Server", "SSH" },
                window.GetLogicalDescendants().OfType<TabItem>().Select(t => t.Header));
            Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Waiting for connection...");
        }
    }
}
