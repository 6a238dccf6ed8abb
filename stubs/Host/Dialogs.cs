// Stand-in for the dialogs Android's platform and Acr.UserDialogs draw (alerts, action sheets,
// prompts, logins): the open dialogs wait here, oldest first, for the console screen to show them
// and for an answer or cancel line to close them.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    sealed class Dialog
    {
        readonly Func<string, Action> _answer; // the closing action for an answer, or null if it fits no button
        readonly Func<Action> _cancel;         // the closing action for cancel, or null if it cannot be cancelled

        public Dialog(string text, string hint, Func<string, Action> answer, Func<Action> cancel)
        {
            Text = text;
            Hint = hint;
            _answer = answer;
            _cancel = cancel;
        }

        public string Text { get; }
        public string Hint { get; }

        /// <summary>Closes the dialog with the answer and returns true, or returns false if it does not fit.</summary>
        public bool Answer(string text) => Close(_answer(text));

        public bool Cancel() => Close(_cancel());

        bool Close(Action resolve)
        {
            if (resolve == null)
                return false;
            Dialogs.Remove(this);
            resolve();
            return true;
        }
    }

    static class Dialogs
    {
        static readonly List<Dialog> Open = new List<Dialog>();

        public static Dialog Oldest { get { lock (Open) return Open.FirstOrDefault(); } }
        public static Dialog[] All { get { lock (Open) return Open.ToArray(); } }

        public static void Show(Dialog dialog) { lock (Open) Open.Add(dialog); }
        public static void Remove(Dialog dialog) { lock (Open) Open.Remove(dialog); }
        public static void Clear() { lock (Open) Open.Clear(); }

        static bool Same(string a, string b) => b != null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

        public static void Alert(AlertArguments a)
        {
            string buttons = string.Join(" / ", new[] { a.Accept, a.Cancel }.Where(b => b != null));
            Show(new Dialog($"-- Alert: {a.Title} | {a.Message} | buttons: {buttons}", "answer with one of its buttons: " + buttons,
                text => Same(text, a.Accept) ? () => a.SetResult(true) : Same(text, a.Cancel) ? () => a.SetResult(false) : null,
                () => () => a.SetResult(false)));
        }

        public static void ActionSheet(ActionSheetArguments a)
        {
            var choices = new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null).ToList();
            string text = $"-- ActionSheet: {a.Title} | choices: {string.Join(" / ", choices)}" + (a.Cancel != null ? " | cancel: " + a.Cancel : "");
            Show(new Dialog(text, "answer with one of: " + string.Join(" / ", choices.Append(a.Cancel).Where(c => c != null)),
                answer =>
                {
                    string chosen = choices.Append(a.Cancel).FirstOrDefault(c => Same(answer, c));
                    return chosen == null ? null : () => a.SetResult(chosen);
                },
                () => () => a.SetResult(a.Cancel)));
        }
    }
}
