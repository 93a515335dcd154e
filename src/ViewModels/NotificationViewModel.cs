/*
 * Defines a view model constructed from an Avalonia notification manager.
 */
using Avalonia.Controls.Notifications;

namespace PelreRel.ViewModels
{
public class NotificationViewModel
{
   
    public NotificationViewModel(INotificationManager manager)
        {
        }

}
}
