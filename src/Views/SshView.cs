/*
 * Provides a user control that loads its XAML-defined content once, in its constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TauDebugger.Views
{
    public class SshView : UserControl
    {
        public SshView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
