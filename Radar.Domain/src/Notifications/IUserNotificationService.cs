/*
 * Sends a titled user notification, with a flag telling whether notifications are available.
 */
namespace Radar.Domain.Notifications;

public interface IUserNotificationService
{
    bool IsAvailable { get; }
    void Notify(string title, string body);
}
