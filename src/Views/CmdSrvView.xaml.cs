/*
 * Avalonia user control whose whole layout is loaded from XAML when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TauDebugger.Views
{
    public class CmdSrvView : UserControl
    {
        public CmdSrvView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
