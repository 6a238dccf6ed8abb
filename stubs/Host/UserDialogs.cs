// Stand-in for Acr.UserDialogs (not served here): Init, Instance.PromptAsync and LoginAsync with
// their config and result types. The dialogs open on the console screen's dialog queue and are
// answered or cancelled there.
using System;
using System.Threading.Tasks;
using Android.App;
using Xamarin.Forms.Platform.Android;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Name,
        Number,
        DecimalNumber
    }

    public class PromptConfig
    {
        public InputType InputType { get; set; }
        public bool IsCancellable { get; set; }
        public string Message { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public class LoginResult
    {
        public LoginResult(bool ok, string loginText, string password)
        {
            Ok = ok;
            LoginText = loginText;
            Password = password;
        }

        public bool Ok { get; }
        public string LoginText { get; }
        public string Password { get; }
    }

    public interface IUserDialogs
    {
        Task<PromptResult> PromptAsync(PromptConfig config);
        Task<LoginResult> LoginAsync(string title, string message);
    }

    public static class UserDialogs
    {
        static IUserDialogs _instance;

        public static void Init(Activity activity)
        {
            if (activity == null)
                throw new ArgumentNullException(nameof(activity));
            // The activity is only checked for null here; Acr.UserDialogs keeps using it to find
            // the top activity that shows its dialogs.
            _instance = new ConsoleUserDialogs();
        }

        public static IUserDialogs Instance =>
            _instance ?? throw new ArgumentException("UserDialogs.Init has not been called: call it with the first activity before using Instance.");
    }

    sealed class ConsoleUserDialogs : IUserDialogs
    {
        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var result = new TaskCompletionSource<PromptResult>();
            // A non-numeric answer to a number prompt is taken as typed: the keyboard is the only limit.
            Dialogs.Show(new Dialog("-- Prompt: " + config.Message, "answer with the text to type",
                text => () => result.SetResult(new PromptResult(true, text)),
                () => config.IsCancellable ? () => result.SetResult(new PromptResult(false, "")) : null));
            return result.Task;
        }

        public Task<LoginResult> LoginAsync(string title, string message)
        {
            var result = new TaskCompletionSource<LoginResult>();
            Dialogs.Show(new Dialog($"-- Login: {title} | {message}", "answer with: ID PASSWORD",
                text =>
                {
                    // One answer line fills both fields, split at the first space, so "user1 my
                    // pass" gives login "user1" and password "my pass", and a login cannot hold a
                    // space, unlike the library's two-field dialog.
                    string[] parts = text.Trim().Split(' ', 2);
                    return () => result.SetResult(new LoginResult(true, parts[0], parts.Length > 1 ? parts[1] : ""));
                },
                () => () => result.SetResult(new LoginResult(false, "", ""))));
            return result.Task;
        }
    }
}
