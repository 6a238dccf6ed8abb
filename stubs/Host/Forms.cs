// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, which needs Android):
// Forms.Init and FormsApplicationActivity.LoadApplication, doing the platform's part for Forms 5
// (platform services, idiom, system resources, the Application.Properties store) and routing the
// pages' alerts and action sheets to the console screen's dialog queue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object Subscriber = new object();

        /// <summary>The activity Init was called with; the console screen finishes it at the root's back.</summary>
        internal static Activity Activity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            Activity = activity ?? throw new ArgumentNullException(nameof(activity));
            // The thread calling Init is the main (UI) thread; work for it goes to its context.
            var main = SynchronizationContext.Current ?? new SynchronizationContext();
            Device.PlatformServices = new ConsolePlatformServices(main, Thread.CurrentThread);
            // Always the phone idiom in this stub, while Android's Forms.Init picks it from the
            // device, giving tablet on a large screen.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            string appName = activity.GetType().Assembly.GetName().Name;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), appName);
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile(Path.Combine(folder, "properties.json")));

            // As Android's platform does, the pages' dialog requests are shown by the platform.
            MessagingCenter.Unsubscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (_, a) => Dialogs.Alert(a));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (_, a) => Dialogs.ActionSheet(a));
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : Activity
    {
        protected void LoadApplication(Application application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            // As Android's platform does, the platform presents the application's modal pages.
            application.NavigationProxy.Inner = new ModalPlatform();
        }
    }

    /// <summary>
    /// The modal stack as Android's platform keeps it. A pop, like its animation, finishes on a
    /// later turn of the main thread, so a push issued right after an unawaited pop still goes
    /// through the popped page.
    /// </summary>
    sealed class ModalPlatform : INavigation
    {
        readonly List<Page> _modals = new List<Page>();

        public IReadOnlyList<Page> ModalStack => _modals;
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        /// <summary>
        /// Only records the page and completes at once, with animated ignored; Android's platform
        /// also presents the page, animated when asked, before its task completes.
        /// </summary>
        public Task PushModalAsync(Page modal, bool animated)
        {
            _modals.Add(modal);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            Page modal = _modals[_modals.Count - 1];
            _modals.RemoveAt(_modals.Count - 1);
            var popped = new TaskCompletionSource<Page>();
            Device.BeginInvokeOnMainThread(() => popped.SetResult(modal));
            return popped.Task;
        }

        public Task PushAsync(Page page) => throw Global();
        public Task PushAsync(Page page, bool animated) => throw Global();
        public Task<Page> PopAsync() => throw Global();
        public Task<Page> PopAsync(bool animated) => throw Global();
        public Task PopToRootAsync() => throw Global();
        public Task PopToRootAsync(bool animated) => throw Global();
        public void InsertPageBefore(Page page, Page before) => throw Global();
        public void RemovePage(Page page) => throw Global();

        static InvalidOperationException Global() =>
            new InvalidOperationException("Page navigation needs a NavigationPage; the platform keeps only the modal stack.");
    }

    sealed class ConsolePlatformServices : IPlatformServices
    {
        readonly SynchronizationContext _main;
        readonly Thread _mainThread;

        public ConsolePlatformServices(SynchronizationContext main, Thread mainThread)
        {
            _main = main;
            _mainThread = mainThread;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != _mainThread;
        /// <summary>
        /// Always Light here, whereas Android reports Dark while the system's night mode is on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _main.Post(_ => action(), null);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        public void QuitApplication() => Forms.Activity?.Finish();

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            throw new NotSupportedException("There is no isolated storage on the console host.");

        public void OpenUriAction(Uri uri) =>
            throw new NotSupportedException("The console host cannot open " + uri);

        /// <summary>
        /// Ticker and StartTimer throw in this stub, while Android runs them on the main thread, so
        /// Forms animations and Device.StartTimer fail on this host.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
    }

    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary here, while Android's provider fills the Device.Styles entries such
        /// as the title and body styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Keeps Application.Properties in a JSON file, so they outlive a restart as on the phone.</summary>
    sealed class PropertiesFile : IDeserializer
    {
        readonly string _path;

        public PropertiesFile(string path) => _path = path;

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var properties = new Dictionary<string, object>();
            if (!File.Exists(_path))
                return Task.FromResult<IDictionary<string, object>>(properties);
            using (var document = JsonDocument.Parse(File.ReadAllText(_path)))
            {
                foreach (JsonProperty p in document.RootElement.EnumerateObject())
                    properties[p.Name] = Read(p.Value);
            }
            return Task.FromResult<IDictionary<string, object>>(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var stream = new MemoryStream())
            {
                using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    json.WriteStartObject();
                    foreach (KeyValuePair<string, object> p in properties)
                    {
                        json.WritePropertyName(p.Key);
                        Write(json, p.Value);
                    }
                    json.WriteEndObject();
                }
                File.WriteAllBytes(_path, stream.ToArray());
            }
            return Task.CompletedTask;
        }

        static void Write(Utf8JsonWriter json, object value)
        {
            switch (value)
            {
                case null: json.WriteNullValue(); break;
                case string s: json.WriteStringValue(s); break;
                case bool b: json.WriteBooleanValue(b); break;
                case int or long or short or byte or uint or ushort or sbyte:
                    json.WriteNumberValue(Convert.ToInt64(value)); break;
                // Anything else, such as a double or a DateTime, is written as invariant text and
                // read back as a string, so 2.5 returns as "2.5"; Android's store keeps each
                // value's type.
                default: json.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
        }

        static object Read(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // A number that fits an int is read back as an int, so a long 5 saved here returns
                // as int 5, unlike Android's store.
                case JsonValueKind.Number: return value.TryGetInt32(out int i) ? i : (object)value.GetInt64();
                default: return null;
            }
        }
    }
}
