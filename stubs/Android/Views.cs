// Stand-in for Mono.Android's views and widgets and for the Android Support libraries' (AppCompat, Design, V4) that SolvoTia calls.
// A view shows itself on the stand-in device's text screen as its ToString(); "" shows nothing.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public virtual int Id { get; set; }
        public IBinder WindowToken => (Context as Activity)?.Token;
        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public T FindViewById<T>(int id) where T : View => (T)Tree().FirstOrDefault(view => view.Id == id);
        internal virtual IEnumerable<View> Tree() => new[] { this };
        internal virtual void OnInflate(Func<string, string> attribute) { }
        public override string ToString() => "";
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        /// <summary>
        /// No parent is tracked, so a view can be added twice. Android throws IllegalStateException
        /// when a child already has a parent.
        /// </summary>
        public void AddView(View child) => children.Add(child);
        public void RemoveView(View view) => children.Remove(view);
        internal override IEnumerable<View> Tree() => base.Tree().Concat(children.SelectMany(child => child.Tree()));
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
    }

    class Menu : IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem FindItem(int id) => Items.Find(item => item.ItemId == id);
        public override string ToString() => string.Join(" | ", Items.Where(item => item.Visible).Select(item => item.Name));
    }

    class MenuItem : IMenuItem
    {
        internal string Name;
        internal bool Visible = true;
        public int ItemId { get; set; }

        public IMenuItem SetVisible(bool visible)
        {
            Visible = visible;
            return this;
        }
    }

    public class MenuInflater
    {
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Device.Xml("Menu", menuRes).Elements())
            {
                // Every top-level item must have an id, or First throws. Android's MenuInflater
                // allows items without an id and also reads titles and submenus.
                var name = Device.Reference(item.Attributes().First(a => a.Name.LocalName == "id").Value);
                ((Menu)menu).Items.Add(new MenuItem { Name = name, ItemId = Device.Id("Id", name) });
            }
        }
    }
}

namespace Android.Widget
{
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        int image;
        public ImageView(Context context) : base(context) { }
        public void SetImageResource(int resId) => image = resId;

        public override string ToString() => Device.Name("Drawable", image) ?? "";
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public override string ToString() => "[button]";
    }

    public interface IListAdapter { }

    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        readonly IList<T> objects;
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) { this.objects = objects; }
        public override string ToString() => string.Join(" | ", objects);
    }

    public class ListView : View
    {
        public ListView(Context context) : base(context) { }
        public IListAdapter Adapter { get; set; }
        public override string ToString() => Adapter?.ToString() ?? "";
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        string text;
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() => Device.Show("toast: " + text);
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }
        public void SetSupportActionBar(Widget.Toolbar toolbar) => SupportActionBar = new ActionBar(this);
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity activity;
        internal ActionBar(Activity activity) { this.activity = activity; }
        public void SetTitle(int resId) => activity.Title = Device.String("@string/" + Device.Name("String", resId));
        public void SetIcon(int resId) => activity.Icon = Device.Name("Drawable", resId);
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes) { }
        public void SyncState() { }
    }

    public class AlertDialog : Java.Lang.Object
    {
        internal string Title, Message, Button;
        internal EventHandler<DialogClickEventArgs> Handler;

        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void Show() => Device.Dialog = this;
        internal void Click() => Handler?.Invoke(this, new DialogClickEventArgs(-1));
        public override string ToString() => Title + ": " + Message + " [" + Button + "]";

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Button = text; dialog.Handler = handler; return this; }
            /// <summary>
            /// Create returns the same dialog on every call, whereas Android's builder makes a new
            /// one each time.
            /// </summary>
            public AlertDialog Create() => dialog;
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public void SetTitleTextColor(int color) { }
    }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public interface IDrawerListener { }
        public DrawerLayout(Context context) : base(context) { }
        public void SetDrawerListener(IDrawerListener listener) { }
        public void CloseDrawers() => Device.Show("drawer closed");
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract bool IsViewFromObject(Views.View view, Java.Lang.Object @object);
        /// <summary>
        /// Android's PagerAdapter throws UnsupportedOperationException when InstantiateItem or
        /// DestroyItem is not overridden. In this stub, these defaults return null or do nothing.
        /// </summary>
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => null;
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) { }
    }

    public class ViewPager : ViewGroup
    {
        PagerAdapter adapter;
        Java.Lang.Object page;

        public ViewPager(Context context) : base(context) { }
        public event EventHandler<PageSelectedEventArgs> PageSelected;
        public int CurrentItem { get; private set; }

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                // Only the current page is built, and a null adapter throws here. Android's
                // ViewPager also builds the neighboring offscreen pages and accepts a null
                // adapter.
                page = adapter.InstantiateItem(this, CurrentItem);
            }
        }

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            // The item is not clamped to the adapter's range and smoothScroll is ignored, unlike
            // Android, which clamps the item to 0 through Count-1.
            if (item == CurrentItem)
                return;
            adapter.DestroyItem(this, CurrentItem, page);
            page = adapter.InstantiateItem(this, CurrentItem = item);
            PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
        }

        public override string ToString() => "page " + (CurrentItem + 1) + " of " + adapter?.Count;

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }
}

namespace Android.Support.Design.Widget
{
    public class NavigationView : View
    {
        internal readonly Menu Menu = new Menu();
        public NavigationView(Context context) : base(context) { }
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
        internal override void OnInflate(Func<string, string> attribute) => new MenuInflater().Inflate(Device.Id("Menu", Device.Reference(attribute("menu"))), Menu);
        internal void Select(IMenuItem item) => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(item));
        public override string ToString() => Menu.ToString();

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(IMenuItem menuItem) { MenuItem = menuItem; }
            public IMenuItem MenuItem { get; }
        }
    }
}
