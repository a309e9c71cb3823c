/*
 * Fills the category screen's list from the local SQLite database with the descriptions of active
 * product categories, in their stored sort order. Each row becomes one plain text item.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Mono.Data.Sqlite;

namespace SolvoTia
{
    [Activity(Label = "Category", ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/MyTheme")]
    public class Category : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.category);

            var categories = new List<string>();
            using (var conn = new SqliteConnection(App.DBConn))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Only rows with Status 1 are shown. An empty table leaves the list empty rather
                // than failing.
                cmd.CommandText = "SELECT CategoryDesc FROM ProductCategory WHERE Status = 1 ORDER BY Sorting";
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        categories.Add(rdr.GetString(0));
            }

            FindViewById<ListView>(Resource.Id.categoryList).Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, categories);
        }
    }
}
