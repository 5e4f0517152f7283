/*
 * Three-state outcome of an FCM token update, separating NOTHING_TO_UPDATE from SUCCESS and ERROR.
 */
namespace FastAuthSDK.Models
{
    public enum UpdateFCMTokenStatus
    {
        SUCCESS, NOTHING_TO_UPDATE, ERROR
    }
}
