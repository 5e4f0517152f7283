// Stands in for the phone's alert windows: Xamarin.Forms' alerts and action sheets of the app's
// pages, and the device's own prompts, stay open until the person answers one of their buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public class Dialogs
    {
        public class Dialog
        {
            public string Title, Message;
            public string[] Buttons;
            public Action<string> Answer;
        }

        readonly List<Dialog> open = new List<Dialog>();

        public Dialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
                Open(alert.Title, alert.Message, new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToArray(), button => alert.SetResult(button == alert.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) =>
                Open(sheet.Title, null, sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null).ToArray(), sheet.SetResult));
        }

        /// <summary>Stops taking the app's alerts (the phone is put away).</summary>
        public void Close()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        public IReadOnlyList<Dialog> Open() { lock (open) return open.ToList(); }

        public void Open(string title, string message, string[] buttons, Action<string> answer)
        {
            lock (open) open.Add(new Dialog { Title = title, Message = message, Buttons = buttons, Answer = answer });
        }

        /// <summary>Answers the newest open dialog that has this button; false when none has it.</summary>
        public bool Answer(string button)
        {
            Dialog dialog;
            lock (open)
            {
                dialog = open.LastOrDefault(d => d.Buttons.Contains(button, StringComparer.OrdinalIgnoreCase));
                if (dialog == null) return false;
                open.Remove(dialog);
            }
            dialog.Answer(dialog.Buttons.First(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase)));
            return true;
        }
    }
}
