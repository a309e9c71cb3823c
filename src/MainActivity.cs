/*
 * Shows the home screen: a toolbar with a navigation drawer, and an image pager with a circle
 * indicator that advances on its own. OnCreate builds the views, then starts a thread-pool loop
 * that changes the pager page every ten seconds through RunOnUiThread. The volatile Continue flag,
 * cleared in OnDestroy, ends that loop. The order button and the cart menu item both close this
 * activity and open Category.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using System;
using System.Threading;
using Android.Graphics;
using Android.Support.V7.Widget;
using Newtonsoft.Json;


namespace SolvoTia
{
    [Activity(Label = "@string/app_name", MainLauncher = false, ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/MyTheme")]

    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Index of the page the auto-advance loop shows next; after OnCreate only the background
        /// loop writes it.
        /// </summary>
        int imageValue;
        private DrawerLayout drawerLayout;
        public ViewPager mPager;
        private ImageButton Placeorder;
        public PageIndicator mIndicator;
 
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.main);


            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);

            Placeorder = FindViewById<ImageButton>(Resource.Id.placeorder);

     

             Placeorder.Click += Placeorder_Click;
       


            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            toolbar.SetTitleTextColor(Color.ParseColor("#000000"));
            SetSupportActionBar(toolbar);
            SupportActionBar.SetTitle(Resource.String.ApplicationName);
            SupportActionBar.SetIcon(Resource.Drawable.icon_menu);

         
            var navigationView = FindViewById<NavigationView>(Resource.Id.navigationView);
            navigationView.NavigationItemSelected += NavigationView_NavigationItemSelected;

            var drawerToggle = new ActionBarDrawerToggle(this, drawerLayout, toolbar, Resource.String.drawerOpen, Resource.String.drawerClose);
            drawerLayout.SetDrawerListener(drawerToggle);
            // Makes the toolbar's drawer icon match the drawer's current open or closed state.
            drawerToggle.SyncState();

        

            mPager = FindViewById<ViewPager>(Resource.Id.pager);
            mPager.Adapter = new ImageAdapter(this);
            imageValue = 0;

            // The indicator follows the same pager, so its dots track both swipes and the
            // automatic page changes.
            mIndicator = FindViewById<CirclePageIndicator>(Resource.Id.indicator);
            mIndicator.SetViewPager(mPager);

       

            // The rotation loop sleeps, so it runs on a pool thread to keep the UI thread free.
            ThreadPool.QueueUserWorkItem(o => RunSlowMethod());



        }

        private void Placeorder_Click(object sender, EventArgs e)
        {
           // Finishing first removes this screen from the back stack, so Back from Category does
           // not return here.
           this.Finish();
           StartActivity(typeof(Category));
        }


        private void NavigationView_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.address:

                    Toast.MakeText(this, "Home selected!", Android.Widget.ToastLength.Short).Show();
                    break;
                case Resource.Id.details:

                    Toast.MakeText(this, "Message selected!", Android.Widget.ToastLength.Short).Show();
                    break;
                // Exit has no action of its own; like every item, it only closes the drawer below.
                case Resource.Id.exit:
                 
                    break;
            }

            drawerLayout.CloseDrawers();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {

            this.MenuInflater.Inflate(Resource.Menu.main_menu, menu);

            // Only the cart icon is shown on this screen; via and selectall stay hidden.
            if (menu != null)
            {
                menu.FindItem(Resource.Id.cart).SetVisible(true);
                menu.FindItem(Resource.Id.via).SetVisible(false);
                menu.FindItem(Resource.Id.selectall).SetVisible(false);
            }

            return base.OnCreateOptionsMenu(menu);

        }





        public override bool OnOptionsItemSelected(IMenuItem item)
        {

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:

                    // The drawer toggle's home button counts as handled here; unknown items return
                    // false.
                    return true;

                case Resource.Id.cart:
                    this.Finish();
                    StartActivity(typeof(Category));
                    return true;
                default:
                    return false;
            }
        }



        public override void OnBackPressed()
        {

            // Back closes the activity directly, without calling the base handler.
            this.Finish();
        }

        protected override void OnDestroy()
        {
            Continue = false;
            base.OnDestroy();
        }

        /// <summary>
        /// Volatile so the pool thread sees the change OnDestroy makes.
        /// </summary>
        private volatile bool Continue = true;

        private void RunSlowMethod()
        {
            // The flag is checked once per pass, so the loop can still post one page change up to
            // ten seconds after OnDestroy.
            while (Continue) { 
            imageValue++;
            // Starting from 0, the pages shown are 1, 2, 3, then 4 wraps to 0, so the pager cycles
            // through four pages.
            if (imageValue > 3)   // if last image, we  set imageValue back from the start
            {
                imageValue = 0;
                Console.WriteLine("Compute reset : t" + imageValue);
            }

                Thread.Sleep(10000);

                // Copied into a local so the UI-thread lambda uses this pass's value, even if the
                // field changes before it runs.
                int page = imageValue;
                RunOnUiThread(() => {
                    mPager.SetCurrentItem(page, true);
                });

            }

        }
    }
}
