namespace PriviLia.Services
{
    /// <summary>
    /// Services that clear notifications from the notification center
    /// </summary>
    public interface INotificationHandler
    {
        //Clears Notifications
        void ClearNotifications();
    }
}
