// Stand-in for the Android device and runtime that load SolvoTia: it starts the MainLauncher activity, runs the one UI thread,
// inflates the app's layout and menu files, reads commands (tap NAME, back, an empty line) and shows the screen as text.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Views;

namespace Android
{
    public static class Device
    {
        public static bool NetworkConnected = true, GpsEnabled = true, NetworkLocationEnabled = true, KeyboardShown;
        public static readonly List<Activity> Activities = new List<Activity>();
        internal static AlertDialog Dialog;
        static readonly List<string> shown = new List<string>();
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly ManualResetEventSlim quit = new ManualResetEventSlim();
        static TextWriter output;
        static Thread ui;
        static int pending;
        static bool changed;
        static Type resource;

        public static Activity Current => Activities.LastOrDefault();

        // Finishes what runs, turns the network and location on, and launches the MainLauncher activity.
        public static void Start()
        {
            Run(() => Activities.ForEach(activity => activity.Finish()));
            Run(() =>
            {
                shown.Clear();
                Dialog = null;
                NetworkConnected = GpsEnabled = NetworkLocationEnabled = true;
                KeyboardShown = false;
                quit.Reset();
                var launcher = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file)))
                    .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "Mono.Android"))
                    .SelectMany(a => a.GetTypes()).First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                resource = launcher.Assembly.GetTypes().First(t => t.Name == "Resource");
                Launch(launcher);
            });
        }

        // Starts the app and runs the commands of input until it ends or the last activity finishes.
        public static void Run(TextReader input, TextWriter output)
        {
            Device.output = output;
            Start();
            new Thread(() =>
            {
                for (var line = input.ReadLine(); line != null; line = input.ReadLine())
                    Command(line);
                quit.Set();
            }) { IsBackground = true }.Start();
            quit.Wait();
        }

        public static void Command(string line) => Run(() =>
        {
            changed = true;
            if (line == "back")
                Current?.OnBackPressed();
            else if (line.StartsWith("tap "))
                Tap(line.Substring(4));
        });

        static void Tap(string name)
        {
            var activity = Current;
            var views = activity?.Content?.Tree() ?? Enumerable.Empty<View>();
            var view = views.FirstOrDefault(v => Name("Id", v.Id) == name);
            var drawer = views.OfType<NavigationView>().FirstOrDefault(v => v.Menu.Items.Any(item => item.Name == name));
            var option = activity?.OptionsMenu.Items.FirstOrDefault(item => item.Visible && item.Name == name);
            if (Dialog != null && Dialog.Button == name)
            {
                var dialog = Dialog;
                Dialog = null;
                dialog.Click();
            }
            else if (view != null)
            {
                activity.Focus = view;
                view.PerformClick();
            }
            else if (option != null)
                activity.OnOptionsItemSelected(option);
            else if (drawer != null)
                drawer.Select(drawer.Menu.Items.First(item => item.Name == name));
            else
                Show("nothing to tap called " + name);
        }

        public static string Screen()
        {
            var text = new StringBuilder();
            var activity = Current;
            if (activity != null)
            {
                text.AppendLine("== " + activity.GetType().Name + ": " + activity.Title + (activity.Icon == null ? "" : " [" + activity.Icon + "]") + " ==");
                foreach (var view in activity.Content?.Tree() ?? Enumerable.Empty<View>())
                    if (view.ToString() != "")
                        text.AppendLine((Name("Id", view.Id) ?? view.GetType().Name) + ": " + view);
                if (activity.OptionsMenu.ToString() != "")
                    text.AppendLine("menu: " + activity.OptionsMenu);
            }
            if (Dialog != null)
                text.AppendLine("dialog: " + Dialog);
            lock (shown)
            {
                shown.ForEach(line => text.AppendLine(line));
                shown.Clear();
            }
            if (KeyboardShown)
                text.AppendLine("keyboard shown");
            return text.ToString();
        }

        internal static void Show(string line)
        {
            lock (shown)
                shown.Add(line);
            changed = true;
        }

        internal static void Launch(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            Activities.Add(activity);
            changed = true;
            activity.Create();
        }

        // Runs the action on the UI thread and waits until that thread has nothing left to do.
        public static void Run(Action action)
        {
            Post(action);
            lock (queue)
                while (pending > 0)
                    Monitor.Wait(queue);
        }

        internal static void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == ui)
                action();
            else
                Post(action);
        }

        internal static void Post(Action action)
        {
            lock (queue)
            {
                pending++;
                if (ui == null)
                {
                    ui = new Thread(Loop) { IsBackground = true };
                    ui.Start();
                }
            }
            queue.Add(action);
        }

        static void Loop()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception thrown on the UI thread is printed and clears every activity,
                    // which ends the run. On Android, an uncaught exception kills the app's
                    // process instead.
                    Show("FATAL EXCEPTION: " + e);
                    Activities.Clear();
                }
                lock (queue)
                {
                    if (--pending > 0)
                        continue;
                    if (changed)
                        output?.Write(Screen() + "> ");
                    changed = false;
                    if (Activities.Count == 0)
                        quit.Set();
                    Monitor.PulseAll(queue);
                }
            }
        }

        // The app's resources: ids from its Resource class, files from the Resources folder beside it.
        static Dictionary<string, int> Ids(string kind) => resource.GetNestedType(kind).GetFields().ToDictionary(f => f.Name, f => (int)f.GetValue(null));
        internal static int Id(string kind, string name) => Ids(kind)[name];
        internal static string Name(string kind, int id) => Ids(kind).FirstOrDefault(pair => pair.Value == id).Key;
        internal static string Reference(string reference) => reference?.Substring(reference.IndexOf('/') + 1);

        internal static XElement Xml(string kind, int id) =>
            XElement.Load(Path.Combine(AppContext.BaseDirectory, "Resources", kind.ToLowerInvariant(), Name(kind, id) + ".xml"));

        /// <summary>
        /// Strings are looked up only in values/strings.xml, without Android's locale or
        /// configuration qualifiers.
        /// </summary>
        internal static string String(string value) => value?.StartsWith("@string/") == true
            ? XElement.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "strings.xml")).Elements().First(e => (string)e.Attribute("name") == Reference(value)).Value
            : value;

        internal static View Inflate(Context context, XElement element)
        {
            string Attribute(string name) => element.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
            var tag = element.Name.LocalName;
            var names = tag.Contains('.')
                ? new[] { tag, string.Join(".", tag.Split('.').Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1))) }
                : new[] { "Android.Widget." + tag, "Android.Views." + tag };
            var type = names.SelectMany(name => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name))).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("Binary XML file: Error inflating class " + tag);
            var view = (View)Activator.CreateInstance(type, context);
            if (Attribute("id") != null)
                view.Id = Id("Id", Reference(Attribute("id")));
            view.OnInflate(Attribute);
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Inflate(context, child));
            return view;
        }
    }
}
