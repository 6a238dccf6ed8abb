// Stand-in for the phone's screen and Android's main (UI) thread (no renderer is rebuilt): after each
// step it prints the visible page's named controls and the open dialogs, then reads one line of
// input (set, tap, select, back, scan, answer, cancel). It keeps the Forms pages platform-enabled,
// calls their Appearing/Disappearing when the visible page changes, and has the back button.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace Xamarin.Forms.Platform.Android
{
    public class ConsoleScreen
    {
        readonly TextReader _input;
        readonly TextWriter _output;
        readonly bool _echo;
        MainThread _mainThread;
        List<Page> _shown = new List<Page>(); // the visible chain, outermost page first
        bool _ended;

        public ConsoleScreen(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
            // Typed lines show on a terminal already; piped ones are echoed so the transcript reads.
            _echo = input != Console.In || Console.IsInputRedirected;
        }

        /// <summary>The page on screen: the innermost page of the last modal, else of the main page.</summary>
        public Page VisiblePage => _shown.LastOrDefault();

        public void Run(Action start)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            _mainThread = new MainThread();
            SynchronizationContext.SetSynchronizationContext(_mainThread);
            try
            {
                Dialogs.Clear();
                start();
                Application.Current?.SendStart();
                while (true)
                {
                    Settle();
                    if (_ended || Forms.Activity?.IsFinishing == true)
                        break;
                    Print();
                    string line = _input.ReadLine();
                    if (line == null)
                    {
                        _output.WriteLine();
                        break;
                    }
                    if (_echo)
                        _output.WriteLine(line);
                    Handle(line.TrimEnd('\r'));
                }
                // The activity stops: the application goes to sleep, which saves its properties.
                Application.Current?.SendSleep();
                _mainThread.RunPending();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Runs the queued work, then brings the pages' platform state and Appearing in line with the
        // stacks, until nothing changes.
        void Settle()
        {
            while (true)
            {
                _mainThread.RunPending();
                Application app = Application.Current;
                if (app?.MainPage == null)
                    return;
                foreach (Page page in app.MainPage.Navigation.ModalStack.Prepend(app.MainPage))
                    Enable(page);
                if (_mainThread.HasPending)
                    continue;
                IReadOnlyList<Page> modals = app.MainPage.Navigation.ModalStack;

                var chain = new List<Page> { modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage };
                while (chain[chain.Count - 1] is IPageContainer<Page> container && container.CurrentPage != null)
                    chain.Add(container.CurrentPage);
                if (chain.SequenceEqual(_shown))
                    return;
                List<Page> old = _shown;
                _shown = chain;
                foreach (Page page in old.Where(p => !chain.Contains(p)))
                    page.SendDisappearing();
                foreach (Page page in chain.Where(p => !old.Contains(p)))
                    page.SendAppearing();
            }
        }

        // As a renderer would: a page with a platform shows its pending and later dialogs.
        static void Enable(Page page)
        {
            page.IsPlatformEnabled = true;
            foreach (Page child in ((IElementController)page).LogicalChildren.OfType<Page>())
                Enable(child);
        }

        void Print()
        {
            Page page = VisiblePage;
            _output.WriteLine($"== {page?.GetType().Name} ==");
            if (page != null)
            {
                foreach ((string name, Element element) in Controls(page))
                    PrintControl(name, element);
            }
            foreach (Dialog dialog in Dialogs.All)
                _output.WriteLine(dialog.Text);
            _output.Write("> ");
            _output.Flush();
        }

        void PrintControl(string name, Element element)
        {
            // Only Label, InputView, Switch, Button, Picker and ListView are printed. A named
            // control of any other kind, such as an Image, shows on a phone's screen but prints
            // nothing here.
            switch (element)
            {
                case Label label:
                    _output.WriteLine($"{name}: {label.Text}");
                    break;
                case InputView input:
                    _output.WriteLine($"{name}: [{input.Text}]");
                    break;
                case Switch toggle:
                    _output.WriteLine($"{name}: {(toggle.IsToggled ? "on" : "off")}");
                    break;
                case Button button:
                    _output.WriteLine($"{name} (button){(button.IsEnabled ? "" : " disabled")}");
                    break;
                case Picker picker:
                    int selected = picker.SelectedIndex;
                    _output.WriteLine($"{name}: selected={(selected >= 0 && selected < picker.Items.Count ? picker.Items[selected] : "none")}");
                    for (int i = 0; i < picker.Items.Count; i++)
                        _output.WriteLine($"  ({i}) {picker.Items[i]}");
                    break;
                case ListView list:
                    _output.WriteLine($"{name}:");
                    List<object> items = Items(list);
                    for (int i = 0; i < items.Count; i++)
                        _output.WriteLine($"  [{i}] {Describe(items[i])}");
                    break;
            }
        }

        static List<object> Items(ListView list) => list.ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        // An item's public readable properties in declaration order, without the null ones.
        static string Describe(object item)
        {
            return string.Join(", ", item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => (p.Name, Value: p.GetValue(item)))
                .Where(p => p.Value != null)
                .Select(p => p.Name + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
        }

        // The visible named controls in visual-tree order. Names are the x:Name fields the XAML
        // generator adds to the page (and to any XAML view of the project's own inside it).
        static List<(string, Element)> Controls(Page page)
        {
            var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
            var found = new List<(string, Element)>();
            void Walk(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                    return;
                AddNames(element, names);
                if (names.TryGetValue(element, out string name))
                    found.Add((name, element));
                if (element is ContentPage content)
                {
                    if (content.Content != null)
                        Walk(content.Content);
                }
                else if (element is Layout layout)
                {
                    foreach (Element child in ((ILayoutController)layout).Children)
                        Walk(child);
                }
            }
            Walk(page);
            return found;
        }

        static void AddNames(Element element, Dictionary<Element, string> names)
        {
            Assembly forms = typeof(Element).Assembly;
            for (Type type = element.GetType(); type != null && type.Assembly != forms; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(element) is Element value && value != element)
                        names.TryAdd(value, field.Name);
                }
            }
        }

        void Error(string message) => _output.WriteLine("!! " + message);

        void Handle(string line)
        {
            string trimmed = line.TrimStart();
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                return;
            string[] parts = trimmed.Split(' ', 2);
            string command = parts[0].ToLowerInvariant();
            string rest = parts.Length > 1 ? parts[1] : "";

            Dialog dialog = Dialogs.Oldest;
            if (command == "answer" || command == "cancel")
            {
                if (dialog == null)
                    Error("no dialog is open");
                else if (command == "answer" && !dialog.Answer(rest))
                    Error(dialog.Hint);
                else if (command == "cancel" && !dialog.Cancel())
                    Error("this dialog cannot be cancelled");
                return;
            }
            if (dialog != null)
            {
                Error("a dialog is open: answer or cancel it");
                return;
            }

            string[] target = rest.Split(' ', 2);
            string name = target[0];
            string value = target.Length > 1 ? target[1] : "";
            switch (command)
            {
                case "set": Set(name, value); break;
                case "tap": Tap(name); break;
                case "select": Select(name, value.Trim()); break;
                case "back": Back(); break;
                case "scan": Scan(rest.Trim()); break;
                default: Error("unknown command: " + trimmed); break;
            }
        }

        Element Find(string name)
        {
            Element element = VisiblePage == null ? null : Controls(VisiblePage).FirstOrDefault(c => c.Item1 == name).Item2;
            if (element == null)
                Error($"no control named '{name}' on {VisiblePage?.GetType().Name}");
            else if (element is VisualElement visual && !visual.IsEnabled)
            {
                Error(name + " is disabled");
                return null;
            }
            return element;
        }

        void Set(string name, string value)
        {
            switch (Find(name))
            {
                case null:
                    break;
                case InputView input:
                    input.Text = value;
                    break;
                case Switch toggle:
                    string v = value.Trim().ToLowerInvariant();
                    if (v == "on" || v == "true")
                        toggle.IsToggled = true;
                    else if (v == "off" || v == "false")
                        toggle.IsToggled = false;
                    else
                        Error("a switch takes on/off or true/false");
                    break;
                case Picker picker:
                    int index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, value.Trim(), StringComparison.OrdinalIgnoreCase)));
                    if (index < 0 && int.TryParse(value.Trim(), out int n) && n >= 0 && n < picker.Items.Count)
                        index = n;
                    if (index < 0)
                        Error($"{name} has no item '{value}'");
                    else
                        picker.SelectedIndex = index;
                    break;
                default:
                    Error(name + " cannot be set");
                    break;
            }
        }

        void Tap(string name)
        {
            switch (Find(name))
            {
                case null:
                    break;
                // Raises Clicked and runs the button's Command only; a touch on Android's button
                // also raises Pressed and Released, which never happen here.
                case Button button:
                    ((IButtonController)button).SendClicked();
                    break;
                default:
                    Error(name + " cannot be tapped");
                    break;
            }
        }

        void Select(string name, string value)
        {
            Element element = Find(name);
            if (element == null)
                return;
            if (!(element is ListView list))
            {
                Error(name + " is not a list");
                return;
            }
            List<object> items = Items(list);
            // Setting SelectedItem raises ItemSelected only; a tap on a row on Android also raises
            // ItemTapped.
            if (int.TryParse(value, out int index) && index >= 0 && index < items.Count)
                list.SelectedItem = items[index];
            else
                Error($"{name} has no row '{value}'");
        }

        // Android's back button: the top page handles it (a NavigationPage pops, a modal page pops
        // itself); at the root nothing handles it and the activity finishes.
        void Back()
        {
            Application app = Application.Current;
            if (app?.MainPage == null)
                return;
            IReadOnlyList<Page> modals = app.MainPage.Navigation.ModalStack;
            Page root = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
            if (root.SendBackButtonPressed())
                return;
            if (modals.Count > 0)
                app.MainPage.Navigation.PopModalAsync();
            else
            {
                Forms.Activity?.Finish();
                _ended = true;
            }
        }

        void Scan(string code)
        {
            if (!(VisiblePage is ZXingScannerPage scanner))
            {
                Error("no scanner is open");
                return;
            }
            if (code.Length == 0)
            {
                Error("scan takes the code read");
                return;
            }
            // The camera's reader reports from its own thread; the app posts back to the main thread.
            Task.Run(() => scanner.RaiseScanResult(new Result(code, null, null, BarcodeFormat.CODE_128))).GetAwaiter().GetResult();
        }

        /// <summary>The main thread's message queue: awaits' continuations and posted work run here, in order.</summary>
        sealed class MainThread : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            /// <summary>
            /// Posted work runs only when RunPending is called between input lines, whereas
            /// Android's main thread runs it as soon as the thread is free.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => _queue.Enqueue((callback, state));

            public override SynchronizationContext CreateCopy() => this;

            public bool HasPending => !_queue.IsEmpty;

            public void RunPending()
            {
                while (_queue.TryDequeue(out (SendOrPostCallback callback, object state) work))
                    work.callback(work.state);
            }
        }
    }
}
