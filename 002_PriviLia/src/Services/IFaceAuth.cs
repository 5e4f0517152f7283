using System;

namespace PriviLia.Services
{
    /// <summary>
    ///  Services that Manages FaceAuth
    /// </summary>
    public interface IFaceAuth
    {
        //Prompts User to Unlock FaceAuth to continue with Authentication
        void Authneticate(Action successAction, Action denyAction);
        //Checks if Face Auth is usable with current device
        bool GetAviability();
    }
}
