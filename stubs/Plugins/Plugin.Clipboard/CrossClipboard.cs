// Stand-in for the Plugin.Clipboard package (not served): the phone's clipboard. The text lives
// in Clipboard.Text, where the phone host reads and sets it.
namespace Plugin.Clipboard
{
    public static class CrossClipboard
    {
        public static IClipboard Current { get; } = new Clipboard();
    }

    public interface IClipboard
    {
        void SetText(string text);
    }

    public class Clipboard : IClipboard
    {
        static readonly object Gate = new object();
        static string _text;

        public static string Text
        {
            get { lock (Gate) return _text; }
            set { lock (Gate) _text = value; }
        }

        public void SetText(string text) => Text = text;
    }
}
