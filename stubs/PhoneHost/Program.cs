// Stands in for the phone OS starting the app process: for now it only brings up the platform
// base (platform services and the main thread) and keeps the main loop running until stdin ends.
// The app start and the typed commands come with the phone host's own issue.
using System;

namespace PhoneHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Platform.Init();
            while (Console.ReadLine() != null) Platform.MainThread.WaitIdle(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30));
            return 0;
        }
    }
}
