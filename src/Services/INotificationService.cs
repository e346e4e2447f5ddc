/*
 * Contract for notifications: set up with user data, then shown immediately or timed.
 */
namespace InformerNew.Services
{
    public interface INotificationService
    {
        void InitNotification(UserDataService userDataService);
        void ShowNotificationAsync(string title, string body, string buttonCaption);
        void ShowTimedNotification();
    }
}
