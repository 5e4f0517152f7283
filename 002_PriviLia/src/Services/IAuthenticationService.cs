using System;

namespace PriviLia.Services
{
    /// <summary>
    /// Services that identifies if the current device is capable of using Authentication
    /// </summary>
    public interface IAuthenticationService
    {
        //Call Authentication
        void Authenticate(Action onSuccess, Action onFailure);

        //Get the Local Authentication type e.g FaceID/TouchID/Passcode/None(Not Supported by Device)
        LocalAuthType GetAAuthenticationType();
    }
    /// <summary>
    /// Enum Class for setting different Local Authentication Types
    /// </summary>
    public enum LocalAuthType
    {
        None,    //Not Supported
        Passcode,
        TouchId,
        FaceId
    }
}
