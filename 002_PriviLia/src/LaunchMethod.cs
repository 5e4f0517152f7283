using System;

namespace PriviLia
{
    /// <summary>
    /// Enum responsible for identifying how the app was launched: push(app in background), DeepLink, or MANUAL(app in foreground)
    /// </summary>
    public enum LaunchMethod
    {
        PUSH,
        DEEPLINK,
        MANUAL
    }
    
}
