/*
 * Common base that gives view models ReactiveUI property change notification.
 */
using ReactiveUI;

namespace TauDebugger.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
