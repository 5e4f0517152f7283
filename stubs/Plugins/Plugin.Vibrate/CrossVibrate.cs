// Stand-in for the Plugin.Vibrate package (not served): the phone's vibration motor. Each
// vibration is handed to Vibrate.Vibrated, where the phone host shows it.
using System;

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        public static IVibrate Current { get; } = new Vibrate();
    }

    public interface IVibrate
    {
        void Vibration(TimeSpan? vibrateSpan = null);
    }

    public class Vibrate : IVibrate
    {
        public static event Action<TimeSpan> Vibrated;

        public void Vibration(TimeSpan? vibrateSpan = null)
        {
            Vibrated?.Invoke(vibrateSpan ?? TimeSpan.FromMilliseconds(500));
        }
    }
}
