/*
 * An empty ReactiveObject base for view models to share.
 */
using ReactiveUI;

namespace AvaloniaCrossPlatform.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
