/*
 * Launch screen that creates the local database, then on a pool thread pulls categories, products,
 * prices and toppings before opening the main screen.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;

namespace SolvoTia
{
    [Activity(Label = "@string/app_name", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/MyTheme")]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            App.CreateDatabase();
            ThreadPool.QueueUserWorkItem(o => Sync());
        }

        private void Sync()
        {
            string error = "";
            if (App.IsConnected(this))
                foreach (var sync in new Func<string>[] { App.GetCategories, App.GetProducts, App.GetProductPrices, App.GetProductToppings })
                    if (error == "")
                        error = sync();

            // Back on the UI thread, any error is shown as a toast, but the main screen still
            // opens.
            RunOnUiThread(() =>
            {
                if (error != "")
                    Toast.MakeText(this, error, ToastLength.Long).Show();
                StartActivity(typeof(MainActivity));
                Finish();
            });
        }
    }
}
