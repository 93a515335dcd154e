/*
 * Empty base view model that gives subclasses ReactiveUI property-change notification.
 */
using ReactiveUI;


namespace PelreRel.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
        public ViewModelBase()
        {
        }
    }
}
