// Stand-in for Mono.Android: the Android framework classes that SolvoTia calls, in Xamarin.Android's own names.
// Activities, services and intents are served by the stand-in device in Device.cs.
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Java.Lang
{
    public class Object { }
}

namespace Android
{
    public sealed partial class Resource
    {
        public sealed partial class Id { public const int Home = 16908332; }
        public sealed partial class Layout { public const int SimpleListItem1 = 17367043; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public string Theme { get; set; }
    }

    public class Activity : Context
    {
        internal View Content, Focus;
        internal readonly Views.Menu OptionsMenu = new Views.Menu();
        internal readonly IBinder Token = new OS.Binder();
        internal string Icon;
        bool finishing;

        public string Title { get; set; }
        public View CurrentFocus => Focus;
        public MenuInflater MenuInflater => new MenuInflater();

        internal void Create()
        {
            // OnCreateOptionsMenu runs synchronously right after OnCreate here, and no OnStart or
            // OnResume is ever called, unlike Android's activity lifecycle.
            Title = Device.String(GetType().GetCustomAttribute<ActivityAttribute>()?.Label);
            OnCreate(null);
            OnCreateOptionsMenu(OptionsMenu);
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnDestroy() { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();
        public void SetContentView(int layoutResID) => Content = Device.Inflate(this, Device.Xml("Layout", layoutResID));
        public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);
        public void RunOnUiThread(Action action) => Device.RunOnUiThread(action);

        public void Finish()
        {
            if (!finishing)
            {
                finishing = true;
                Device.Post(() =>
                {
                    Device.Activities.Remove(this);
                    // Finishing only removes the activity and calls OnDestroy. OnPause and OnStop,
                    // which Android calls first, don't exist in this stub.
                    OnDestroy();
                });
            }
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity", LocationService = "location", InputMethodService = "input_method";

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            ConnectivityService => new Net.ConnectivityManager(),
            LocationService => new Locations.LocationManager(),
            InputMethodService => new Views.InputMethods.InputMethodManager(),
            _ => null,
        };

        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public void StartActivity(Intent intent)
        {
            if (intent.Component != null)
                Device.Post(() => Device.Launch(intent.Component));
            else
                Device.Show("opened " + intent.Action);
        }
    }

    public class Intent : Java.Lang.Object
    {
        internal Type Component;
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }
        public string Action { get; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }
}

namespace Android.Provider
{
    public class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Device.NetworkConnected ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => Device.NetworkConnected;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps", NetworkProvider = "network";
        public bool IsProviderEnabled(string provider) => provider == GpsProvider ? Device.GpsEnabled : Device.NetworkLocationEnabled;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        Color(int argb) { this.argb = argb; }
        /// <summary>
        /// Only '#RRGGBB' and '#AARRGGBB' are handled, with six digits getting an opaque alpha.
        /// Android's ParseColor also accepts color names such as 'red' and throws
        /// IllegalArgumentException on bad input, whereas here a name gives a FormatException.
        /// </summary>
        public static Color ParseColor(string colorString) => new Color(Convert.ToInt32(colorString.Substring(1), 16) | (colorString.Length == 7 ? unchecked((int)0xFF000000) : 0));
        public static implicit operator int(Color color) => color.argb;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { NotAlways = 2 }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (!Device.KeyboardShown || windowToken != Device.Current?.CurrentFocus?.WindowToken)
                return false;
            Device.KeyboardShown = false;
            return true;
        }
    }
}
