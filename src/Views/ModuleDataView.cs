/*
 * Defines a reusable user control whose layout is loaded from XAML during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TauDebugger.Views
{
    public class ModuleDataView : UserControl
    {
        public ModuleDataView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
