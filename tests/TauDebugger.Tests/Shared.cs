using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using TauDebugger;
using TauDebugger.ViewModels;
using TauPlugin;
using Xunit;
using Xunit.Abstractions;

[assembly: AvaloniaTestApplication(typeof(TauDebugger.Tests.TestApp))]
// The main window test must see the view model before the hub stand-in streams to it, so the
// collections run one after another, ordered by name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("TauDebugger.Tests.ByName", "TauDebugger.Tests")]

namespace TauDebugger.Tests
{
    public class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName);
    }

    /// <summary>
    /// The one view model of the run (each binds UDP 16061), created as App does, and the hub
    /// stand-in, started in-process on first use.
    /// </summary>
    public class ViewModelFixture
    {
        private static readonly Lazy<MainWindowViewModel> viewModel =
            new Lazy<MainWindowViewModel>(() => new MainWindowViewModel(new TauNetwork()));
        private static readonly Lazy<TauHub.Hub> hub = new Lazy<TauHub.Hub>(() => {
            TauHub.Hub h = new TauHub.Hub(new ushort[] { 0x1a, 0xff });
            h.Start();
            return h;
        });

        public MainWindowViewModel ViewModel => viewModel.Value;

        /// <summary>The view model, once it has found the hub stand-in and connected to it.</summary>
        public MainWindowViewModel Connected()
        {
            _ = hub.Value;
            WaitFor(() => ViewModel.IsCmdSrvConnected && ViewModel.MappingTemplatesAvalonia.Count > 0);
            return ViewModel;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    [CollectionDefinition("Main window")]
    public class MainWindowCollection : ICollectionFixture<ViewModelFixture> { }

    [CollectionDefinition("View model with hub")]
    public class HubCollection : ICollectionFixture<ViewModelFixture> { }
}
