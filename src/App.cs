/*
 * Static helpers for an Android app: a local SQLite store, JSON requests to a single server
 * endpoint, location and connectivity checks, and small UI utilities. CreateDatabase must run
 * before the sync methods, because each of them reads the single AppUpdate row it inserts. Each
 * sync method builds a request with GetJson, fills its [ExtraJson] slot, posts it through SendJson
 * and upserts the returned items into one table. Each returns an empty string on success or a
 * prefixed error message. GetJobs rebuilds the Shops table and sets DriverRefreshTime, which in
 * turn gates SendLocation's periodic report. Every request GetJson builds reads the shared static
 * position, DeviceID, Version and credentials.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Android.Content;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Views.InputMethods;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace SolvoTia
{
	public partial class App
	{

		public readonly string logTag = "LocationService";
		/// <summary>
		/// Every request from SendJson is posted to this single URL; the server tells request kinds
		/// apart only by Head.DocType.
		/// </summary>
		public static string ServerUrl = "https://www.driverapp.example/api/shop/index.php";
		/// <summary>
		/// The database file sits in the app's Personal folder, and CreateDatabase checks for its
		/// presence to decide whether to build the schema.
		/// </summary>
		public static string DBPath = Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.Personal ), "EPOS_Food.db");
		/// <summary>
		/// The SQLite connection string is built once from DBPath, so changing DBPath at runtime
		/// does not change where connections point.
		/// </summary>
		public static string DBConn = String.Format("Data Source={0};Version=3;", DBPath);
		/// <summary>
		/// Sent as DeviceToken in every request body; it stays empty until something assigns it.
		/// </summary>
		public static string DeviceID = "";
		public static bool LocationStarted = false;
		/// <summary>
		/// A latitude and longitude of 0 together mean "no fix yet" to CheckLocation; both values
		/// are sent as text in every request.
		/// </summary>
		public static double Latitude = 0.00;
		public static double Longitude = 0.00;
		public static string DriverUserName = "driver@driverapp.example";
		public static string DriverPassword = "PASSWORD_PLACEHOLDER";
		/// <summary>
		/// Year 2000 marks that no job list has been fetched yet; SendLocation does nothing until
		/// GetJobs replaces it with the current time.
		/// </summary>
		public static DateTime DriverRefreshTime = new DateTime( 2000, 1, 1);
		public static bool ReloadJobs = true;
		/// <summary>
		/// Sent as both AppVer and AppPackage in the request head.
		/// </summary>
		public static string Version = "0.00";


		/// <summary>
		/// A single instance is created eagerly when the class is first used and exposed through
		/// Current; all the helpers below are static and do not touch it.
		/// </summary>
		private static App current = new App();
		public static App Current
		{
			get { return current; }
		}


		/// <summary>
		/// Builds the schema only when the database file is missing, so a table added here never
		/// reaches an install whose file already exists. Any exception is swallowed, so callers get
		/// no signal that creation failed.
		/// </summary>
		public static void CreateDatabase()
		{
			try
			{
				if( !File.Exists(DBPath) ) 
				{
					SqliteConnection.CreateFile(DBPath);
					SqliteConnection Conn = new SqliteConnection( DBConn );
					Conn.Open();

					if( Conn.State == System.Data.ConnectionState.Open)
					{
						var Cmd = Conn.CreateCommand();
						Cmd.CommandType = System.Data.CommandType.Text;

						Cmd.CommandText = "CREATE TABLE EmpLogin (EmpID INTEGER PRIMARY KEY, EmpName TEXT, UserName TEXT, Password TEXT, DeviceToken TEXT, Latitude REAL, Longitude REAL, LoginStatus INTEGER)";
						Cmd.ExecuteNonQuery();
					
						// Seeds the login table with one row keyed 0.
						Cmd.CommandText = "INSERT INTO EmpLogin (EmpID, EmpName, UserName, Password, DeviceToken, Latitude, Longitude, LoginStatus) VALUES (0, 'Driver', '', '', '', 0.0000000, 0.0000000, 0)"; 
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE AppUpdate (AppCheck INTEGER, CategoryLastUpdate DATETIME, ProductLastUpdate DATETIME, ProductPricesLastUpdate DATETIME, ProductToppingLastUpdate DATETIME)";
						Cmd.ExecuteNonQuery();
					
						// Exactly one AppUpdate row is inserted, with all last-update stamps set
						// to now. The sync methods read it with a single Read and write it back
						// with UPDATE statements that have no WHERE clause, so the table must hold
						// that one row.
						Cmd.CommandText = "INSERT INTO AppUpdate (AppCheck, CategoryLastUpdate, ProductLastUpdate, ProductPricesLastUpdate, ProductToppingLastUpdate) VALUES (0, DATETIME('NOW'), DATETIME('NOW'), DATETIME('NOW'), DATETIME('NOW'))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE ProductCategory (CategoryID INTEGER PRIMARY KEY, CategoryDesc TEXT, Sorting INTEGER, Status INTEGER, LastEdit DATETIME)";
						Cmd.ExecuteNonQuery();
					
						Cmd.CommandText = "CREATE TABLE ProductMenu (ProductID INTEGER, CategoryID INTEGER, Sizes INTEGER, ProductName TEXT, ProductDesc TEXT, SalePrice REAL, Sorting INTEGER, LastEdit DATETIME, PRIMARY KEY(ProductID, CategoryID))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE ProductPrices (ProductID INTEGER, PriceID INTEGER, ToppingID INTEGER, SizeName TEXT, SalePrice REAL, SalePrice2 REAL, Status INTEGER, PRIMARY KEY(ProductID, PriceID, ToppingID))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE ProductToppings (ProductID INTEGER, PriceID INTEGER, ToppingType INTEGER, ToppingFree INTEGER, ToppingExtra INTEGER, ToppingName DATETIME, PRIMARY KEY(ProductID, PriceID, ToppingType))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE TillDetails (ProductID INTEGER, PriceID INTEGER, ToppingType INTEGER, ToppingFree INTEGER, ToppingExtra INTEGER, ToppingName DATETIME, PRIMARY KEY(ProductID, PriceID, ToppingType))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE OrderDetails (TransID INTEGER, ProductID INTEGER, PriceID INTEGER, ToppingID INTEGER, CartDate DATETIME, Quantity INTEGER, SalePrice REAL, PRIMARY KEY(TransID, ProductID, PriceID, ToppingID))";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE Shops (ShopID INTEGER PRIMARY KEY, ShopName TEXT, Phone TEXT, PostCode TEXT, Address TEXT, Latitude REAL, Longitude REAL, Distance REAL)";
						Cmd.ExecuteNonQuery();

						Cmd.CommandText = "CREATE TABLE OrderTotal (TransID INTEGER, ProductID INTEGER, PriceID INTEGER, ToppingID INTEGER, CartDate DATETIME, Quantity INTEGER, SalePrice REAL, PRIMARY KEY(TransID, ProductID, PriceID, ToppingID))";
						Cmd.ExecuteNonQuery();

						Conn.Close();
					}
				}
			}
			catch
			{
			}
		}


		/// <summary>
		/// Syncs categories. It sends AppCheck and CategoryLastUpdate so the server can judge what
		/// to return, upserts every returned category by CategoryID, and then stamps
		/// CategoryLastUpdate with the current time. It returns "" on success or a message starting
		/// "Unable To Get Category - ".
		/// </summary>
		public static string GetCategories()
		{
			string Error = "";
			SqliteConnection Conn = null;
			SqliteCommand Cmd = null;
			SqliteDataReader Rdr = null;

			try
			{
				Conn = new SqliteConnection( DBConn );
				Conn.Open();

				Cmd = Conn.CreateCommand();
				Cmd.CommandText = "SELECT AppCheck, CategoryLastUpdate FROM AppUpdate";

				Rdr = Cmd.ExecuteReader();

				// Passing "~" for both user name and password makes GetJson use the stored driver
				// credentials.
				String PostData = GetJson( "GetCategories", "~", "~");
				Rdr.Read();

				// The inserted text ends in a comma because GetJson puts further Body fields after
				// the slot. For example, AppCheck 0 and a stamp of 2020-01-02 03:04:05 yield
				// "CheckApp": "0", "CategoryLastDate": "2020-01-02 03:04:05", followed by the
				// PostCode field.
				PostData = PostData.Replace("[ExtraJson]", "\"CheckApp\": \"" + Rdr.GetInt32(0) + "\", \"CategoryLastDate\": \"" + Rdr.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss") + "\",");
				// The AppUpdate reader is still open during the blocking HTTP call and is closed
				// only afterwards.
				PostData = SendJson( PostData );
				Rdr.Close();

				// SendJson returns "" for any exception, so this branch covers unreachable hosts,
				// timeouts and similar failures.
				if( PostData == "" )
				{
					Error = "Unable To Get Category - Can't Connect";
					return Error;
				}

				// The text after the 13-character "JSON Error - " prefix becomes the message; for
				// example, "JSON Error - Bad login" gives "Unable To Get Category - Bad login".
				if( PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
				{
					Error = "Unable To Get Category - " + PostData.Substring( PostData.IndexOf( "JSON Error - ", StringComparison.Ordinal ) + 13 );
					return Error;
				}

				// Process the results ....
				JObject Obj = JObject.Parse( PostData );

				// The server reports logical errors as a document whose Head.DocType is "Error",
				// with the reason in Body.Message.
				if( (string)Obj["Head"]["DocType"] == "Error" )
				{
					Error = "Unable To Get Category - " + (string)Obj["Body"]["Message"];
					return Error;
				}

				// The loop count comes from the server's TotalCategory field, not from the array
				// length. A mismatch makes the indexer throw, and the catch turns that into an
				// error message.
				for( int i = 0; i < (int)Obj["Body"]["TotalCategory"]; i++ )
				{
					var Item = Obj["Body"]["Category"][i];

					// Checks for an existing row by key to choose between INSERT and UPDATE; the
					// reader must be closed before the same command runs its next statement.
					Cmd.CommandText = "SELECT CategoryID FROM ProductCategory WHERE CategoryID = " + (int)Item["CategoryID"];
					Rdr = Cmd.ExecuteReader();

					if( !Rdr.HasRows )
					{
						Rdr.Close();
						// Text fields go in as parameters while numeric IDs are concatenated,
						// since the (int) casts limit them to digits.
						Cmd.Parameters.AddWithValue( "@CategoryDesc", Item["CategoryDesc"].ToString() );
						Cmd.Parameters.AddWithValue( "@LastEdit", (string)Item["LastEdit"] );
						Cmd.CommandText = "INSERT INTO ProductCategory (CategoryID, CategoryDesc, Sorting, Status, LastEdit) VALUES (" + (int)Item["CategoryID"] + ", @CategoryDesc, " + (int)Item["Sorting"] + ", " + (int)Item["Status"] + ", @LastEdit)";
						Cmd.ExecuteNonQuery();
						// Parameters are cleared after each row so the next item's SELECT and
						// write do not carry stale or duplicate parameters.
						Cmd.Parameters.Clear();
					}
					else
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@CategoryDesc", Item["CategoryDesc"].ToString() );
						Cmd.Parameters.AddWithValue( "@LastEdit", (string)Item["LastEdit"] );
						Cmd.CommandText = "UPDATE ProductCategory SET CategoryDesc = @CategoryDesc, Sorting = " + (int)Item["Sorting"] + ",  Status = " + (int)Item["Status"] + ",  LastEdit = @LastEdit WHERE CategoryID = " + (int)Item["CategoryID"];
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
				}

				// The stamp is written only after every item has succeeded. If the loop throws,
				// the old stamp stays and the next call asks from the same date again.
				Cmd.CommandText = "UPDATE AppUpdate SET CategoryLastUpdate = DATETIME('NOW')";
				Cmd.ExecuteNonQuery();
			}
			catch( Exception e )
			{
				Error = "Unable To Get Category - " + e.Message;
			}
			finally
			{
				// Close result set ...
				if( Rdr != null )
					if( !Rdr.IsClosed )
						Rdr.Close();

				// Close connection ...
				if( Conn != null )
					if( Conn.State == System.Data.ConnectionState.Open )
						Conn.Close();
			}

			// The early returns inside try also pass through finally, so the reader and connection
			// are closed on every path.
			return Error;
		}

		/// <summary>
		/// Works like GetCategories, but for ProductMenu rows keyed by ProductID and CategoryID,
		/// driven by Body.TotalProducts and Body.Product; it advances only ProductLastUpdate.
		/// </summary>
		public static string GetProducts()
		{
			string Error = "";
			SqliteConnection Conn = null;
			SqliteCommand Cmd = null;
			SqliteDataReader Rdr = null;

			try
			{
				Conn = new SqliteConnection( DBConn );
				Conn.Open();

				Cmd = Conn.CreateCommand();
				Cmd.CommandText = "SELECT AppCheck, CategoryLastUpdate, ProductLastUpdate FROM AppUpdate";

				Rdr = Cmd.ExecuteReader();

				String PostData = GetJson( "GetProducts", "~", "~");
				Rdr.Read();

				// Column index 2 is ProductLastUpdate, because this SELECT lists three columns.
				PostData = PostData.Replace("[ExtraJson]", "\"CheckApp\": \"" + Rdr.GetInt32(0) + "\", \"ProductLastDate\": \"" + Rdr.GetDateTime(2).ToString("yyyy-MM-dd HH:mm:ss") + "\",");
				PostData = SendJson( PostData );
				Rdr.Close();

				if( PostData == "" )
				{
					Error = "Unable To Get Product - Can't Connect";
					return Error;
				}

				if( PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
				{
					Error = "Unable To Get Product - " + PostData.Substring( PostData.IndexOf( "JSON Error - ", StringComparison.Ordinal ) + 13 );
					return Error;
				}

				// Process the results ....
				JObject Obj = JObject.Parse( PostData );

				if( (string)Obj["Head"]["DocType"] == "Error" )
				{
					Error = "Unable To Get Product - " + (string)Obj["Body"]["Message"];
					return Error;
				}

				for( int i = 0; i < (int)Obj["Body"]["TotalProducts"]; i++ )
				{
					var Item = Obj["Body"]["Product"][i];

					Cmd.CommandText = "SELECT ProductID FROM ProductMenu WHERE  ProductID = " + (int)Item["ProductID"] + " AND CategoryID = " + (int)Item["CategoryID"];
					Rdr = Cmd.ExecuteReader();

					if( !Rdr.HasRows )
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@ProductName", Item["ProductName"].ToString() );
						Cmd.Parameters.AddWithValue( "@ProductDesc", Item["ProductDesc"].ToString() );
						// SalePrice is passed as text into a REAL column, and SQLite's type
						// affinity stores numeric text as a number.
						Cmd.Parameters.AddWithValue( "@SalePrice", Item["SalePrice"].ToString() );
						Cmd.Parameters.AddWithValue( "@LastEdit", (string)Item["LastEdit"] );
						Cmd.CommandText = "INSERT INTO ProductMenu (ProductID, CategoryID, Sizes, ProductName, ProductDesc, SalePrice, Sorting, LastEdit) VALUES (" + (int)Item["ProductID"] + ", " + (int)Item["CategoryID"] + ", " + (int)Item["Sizes"] + ", @ProductName, @ProductDesc, @SalePrice, " + (int)Item["Sorting"] + ", @LastEdit)";
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
					else
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@ProductName", Item["ProductName"].ToString() );
						Cmd.Parameters.AddWithValue( "@ProductDesc", Item["ProductDesc"].ToString() );
						Cmd.Parameters.AddWithValue( "@SalePrice", Item["SalePrice"].ToString() );
						Cmd.Parameters.AddWithValue( "@LastEdit", (string)Item["LastEdit"] );
						Cmd.CommandText = "UPDATE ProductMenu SET Sizes= " + (int)Item["Sizes"] + ",  ProductName = @ProductName, ProductDesc = @ProductDesc,  SalePrice = @SalePrice,  Sorting = " + (int)Item["Sorting"] + ", LastEdit = @LastEdit WHERE ProductID = " + (int)Item["ProductID"] + " AND CategoryID = " + (int)Item["CategoryID"];
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
				}

				Cmd.CommandText = "UPDATE AppUpdate SET ProductLastUpdate = DATETIME('NOW')";
				Cmd.ExecuteNonQuery();
			}
			catch( Exception e )
			{
				Error = "Unable To Get Product - " + e.Message;
			}
			finally
			{
				// Close result set ...
				if( Rdr != null )
					if( !Rdr.IsClosed )
						Rdr.Close();

				// Close connection ...
				if( Conn != null )
					if( Conn.State == System.Data.ConnectionState.Open )
						Conn.Close();
			}

			return Error;
		}

		/// <summary>
		/// Works like GetCategories, but for ProductPrices rows keyed by ProductID, PriceID and
		/// ToppingID, driven by Body.TotalSizes and Body.Size; it advances only
		/// ProductPricesLastUpdate.
		/// </summary>
		public static string GetProductPrices()
		{
			string Error = "";
			SqliteConnection Conn = null;
			SqliteCommand Cmd = null;
			SqliteDataReader Rdr = null;

			try
			{
				Conn = new SqliteConnection( DBConn );
				Conn.Open();

				Cmd = Conn.CreateCommand();
				Cmd.CommandText = "SELECT AppCheck, ProductPricesLastUpdate FROM AppUpdate";

				Rdr = Cmd.ExecuteReader();

				String PostData = GetJson( "GetProductPrices", "~", "~");
				Rdr.Read();

				PostData = PostData.Replace("[ExtraJson]", "\"CheckApp\": \"" + Rdr.GetInt32(0) + "\", \"ProductPricesLastUpdate\": \"" + Rdr.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss") + "\",");
				PostData = SendJson( PostData );
				Rdr.Close();

				if( PostData == "" )
				{
					Error = "Unable To Get Product Prices - Can't Connect";
					return Error;
				}

				if( PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
				{
					Error = "Unable To Get Product Prices - " + PostData.Substring( PostData.IndexOf( "JSON Error - ", StringComparison.Ordinal ) + 13 );
					return Error;
				}

				// Process the results ....
				JObject Obj = JObject.Parse( PostData );

				if( (string)Obj["Head"]["DocType"] == "Error" )
				{
					Error = "Unable To Get Product Prices - " + (string)Obj["Body"]["Message"];
					return Error;
				}

				for( int i = 0; i < (int)Obj["Body"]["TotalSizes"]; i++ )
				{
					var Item = Obj["Body"]["Size"][i];

					Cmd.CommandText = "SELECT ProductID FROM ProductPrices WHERE  ProductID = " + (int)Item["ProductID"] + " AND PriceID = " + (int)Item["PriceID"] + " AND ToppingID = " + (int)Item["ToppingID"];
					Rdr = Cmd.ExecuteReader();

					if( !Rdr.HasRows )
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@SizeName", Item["SizeName"].ToString() );
						Cmd.Parameters.AddWithValue( "@SalePrice", (string)Item["SalePrice"] );
						Cmd.Parameters.AddWithValue( "@SalePrice2", (string)Item["SalePrice2"] );
						Cmd.CommandText = "INSERT INTO ProductPrices (ProductID, PriceID, ToppingID, SizeName, SalePrice, SalePrice2, Status) VALUES (" + (int)Item["ProductID"] + ", " + (int)Item["PriceID"] + ", " + (int)Item["ToppingID"] + ", @SizeName, @SalePrice, @SalePrice2, " + (int)Item["Status"] + ")";
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
					else
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@SizeName", Item["SizeName"].ToString() );
						Cmd.Parameters.AddWithValue( "@SalePrice", (string)Item["SalePrice"] );
						Cmd.Parameters.AddWithValue( "@SalePrice2", (string)Item["SalePrice2"] );
						Cmd.CommandText = "UPDATE ProductPrices SET SizeName = @SizeName, SalePrice = @SalePrice,  SalePrice2 = @SalePrice2,  Status = " + (int)Item["Status"] + " WHERE ProductID = " + (int)Item["ProductID"] + " AND PriceID = " + (int)Item["PriceID"] + " AND ToppingID = " + (int)Item["ToppingID"];
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
				}

				Cmd.CommandText = "UPDATE AppUpdate SET ProductPricesLastUpdate = DATETIME('NOW')";
				Cmd.ExecuteNonQuery();
			}
			catch( Exception e )
			{
				Error = "Unable To Get Product Prices - " + e.Message;
			}
			finally
			{
				// Close result set ...
				if( Rdr != null )
					if( !Rdr.IsClosed )
						Rdr.Close();

				// Close connection ...
				if( Conn != null )
					if( Conn.State == System.Data.ConnectionState.Open )
						Conn.Close();
			}

			return Error;
		}

		/// <summary>
		/// Works like GetCategories, but for ProductToppings rows keyed by ProductID, PriceID and
		/// ToppingType, driven by Body.TotalToppings and Body.Topping.
		/// </summary>
		public static string GetProductToppings()
		{
			string Error = "";
			SqliteConnection Conn = null;
			SqliteCommand Cmd = null;
			SqliteDataReader Rdr = null;

			try
			{
				Conn = new SqliteConnection( DBConn );
				Conn.Open();

				Cmd = Conn.CreateCommand();
				Cmd.CommandText = "SELECT AppCheck, ProductToppingLastUpdate FROM AppUpdate";

				Rdr = Cmd.ExecuteReader();

				String PostData = GetJson( "GetProductToppings", "~", "~");
				Rdr.Read();

				PostData = PostData.Replace("[ExtraJson]", "\"CheckApp\": \"" + Rdr.GetInt32(0) + "\", \"ProductToppingLastUpdate\": \"" + Rdr.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss") + "\",");
				PostData = SendJson( PostData );
				Rdr.Close();

				if( PostData == "" )
				{
					Error = "Unable To Get Product Toppings - Can't Connect";
					return Error;
				}

				if( PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
				{
					Error = "Unable To Get Product Toppings - " + PostData.Substring( PostData.IndexOf( "JSON Error - ", StringComparison.Ordinal ) + 13 );
					return Error;
				}

				// Process the results ....
				JObject Obj = JObject.Parse( PostData );

				if( (string)Obj["Head"]["DocType"] == "Error" )
				{
					Error = "Unable To Get Product Toppings - " + (string)Obj["Body"]["Message"];
					return Error;
				}

				for( int i = 0; i < (int)Obj["Body"]["TotalToppings"]; i++ )
				{
					var Item = Obj["Body"]["Topping"][i];

					Cmd.CommandText = "SELECT ProductID FROM ProductToppings WHERE  ProductID = " + (int)Item["ProductID"] + " AND PriceID = " + (int)Item["PriceID"] + " AND ToppingType = " + (int)Item["ToppingType"];
					Rdr = Cmd.ExecuteReader();

					if( !Rdr.HasRows )
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@ToppingName", Item["ToppingName"].ToString() );
						Cmd.CommandText = "INSERT INTO ProductToppings (ProductID, PriceID, ToppingType, ToppingFree, ToppingExtra, ToppingName) VALUES (" + (int)Item["ProductID"] + ", " + (int)Item["PriceID"] + ", " + (int)Item["ToppingType"] + ", " + (int)Item["ToppingFree"] + ", " + (int)Item["ToppingExtra"] + ", @ToppingName)";
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
					else
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@ToppingName", Item["ToppingName"].ToString() );
						Cmd.CommandText = "UPDATE ProductToppings SET ToppingFree = " + (int)Item["ToppingFree"] + ", ToppingExtra = " + (int)Item["ToppingExtra"] + ",  ToppingName = @ToppingName WHERE ProductID = " + (int)Item["ProductID"] + " AND PriceID = " + (int)Item["PriceID"] + " AND ToppingType = " + (int)Item["ToppingType"];
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
				}

				// This is the only place AppCheck is set to 1, so the CheckApp value sent by every
				// sync request stays 0 until a toppings sync completes.
				Cmd.CommandText = "UPDATE AppUpdate SET AppCheck = 1, ProductToppingLastUpdate = DATETIME('NOW')";
				Cmd.ExecuteNonQuery();
			}
			catch( Exception e )
			{
				Error = "Unable To Get Product Toppings - " + e.Message;
			}
			finally
			{
				// Close result set ...
				if( Rdr != null )
					if( !Rdr.IsClosed )
						Rdr.Close();

				// Close connection ...
				if( Conn != null )
					if( Conn.State == System.Data.ConnectionState.Open )
						Conn.Close();
			}

			return Error;
		}

		/// <summary>
		/// Reports whether Android has an active network that is connected; no active network
		/// counts as offline. It does not test whether the server can be reached.
		/// </summary>
		public static bool IsConnected(Context MyContext)
		{
			var connectivityManager = (ConnectivityManager)MyContext.GetSystemService( Context.ConnectivityService );
			var activeConnection = connectivityManager.ActiveNetworkInfo;
			return ( (activeConnection != null) && activeConnection.IsConnected );
		}

		/// <summary>
		/// Checks only the GPS provider; EnableLocation additionally requires the network provider.
		/// </summary>
		public static bool IsLocationOn(Context MyContext)
		{
			var lm = (LocationManager)MyContext.GetSystemService( Context.LocationService );
			return lm.IsProviderEnabled( LocationManager.GpsProvider );
		}

		/// <summary>
		/// Returns false while the stored position is still the 0,0 default and true once either
		/// coordinate is non-zero.
		/// </summary>
		public static bool CheckLocation()
		{
			// Both values are rounded to 7 decimals before the comparison, so a latitude of
			// 0.00000004 rounds to 0 and still counts as unset.
			if( (Math.Abs(Math.Round(Latitude, 7) - Math.Round(0d, 7)) < double.Epsilon) && (Math.Abs(Math.Round(Longitude, 7) - Math.Round(0d, 7)) < double.Epsilon) )
			{
				// Location Loading ....
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Returns false when both the GPS and network providers are enabled. Otherwise it shows a
		/// dialog and returns true, meaning the user was prompted, not that location is now on.
		/// </summary>
		public static bool EnableLocation(Context MyContext)
		{
			var location = (LocationManager)MyContext.GetSystemService(Context.LocationService);
			bool Flag;

			if( location.IsProviderEnabled( LocationManager.GpsProvider ) && location.IsProviderEnabled( LocationManager.NetworkProvider ) )
			{
				Flag = false;
			}
			else
			{
				AlertDialog.Builder Alert = new AlertDialog.Builder( MyContext );
				Alert.SetTitle( "Location Services Not Active" );
				Alert.SetMessage( "Please enable Location Services and GPS" );
				// The Enable button opens the system location settings screen; the dialog does not
				// check whether the user turned anything on.
				Alert.SetPositiveButton("Enable", (senderAlert, args) =>
				{
					Intent Intent2 = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                    MyContext.StartActivity( Intent2 );
				});

				AlertDialog Dialog = Alert.Create();
                // Touching outside the dialog does not dismiss it.
                Dialog.SetCanceledOnTouchOutside( false );
                Dialog.Show();
				Flag = true;
			}

			return Flag;
		}

		/// <summary>
		/// Builds the request envelope as a string with the Head holding doc type, time, version
		/// and credentials, and the Body holding position and device token. Callers must replace
		/// the literal [ExtraJson] token, either with "" or with fields ending in a comma, before
		/// the text is valid JSON.
		/// </summary>
		public static string GetJson(string DocType, string UserName = "~", string Password = "~")
		{
			// The stored driver credentials are used only when both arguments are "~"; if just one
			// is "~", it is sent as given.
			if( UserName == "~" && Password == "~")
			{
				UserName = DriverUserName;
				Password = DriverPassword;
			}

			// DocDate uses local device time in yyyy-MM-dd HH:mm:ss form; values are concatenated
			// straight into the JSON text.
			return "{\"Head\":{" + 
				"\"DocType\": \"" + DocType + "\"," +
				"\"DocDate\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"," +
				"\"AppVer\": \"" + Version + "\"," +
				"\"AppPackage\":\"" + Version + "\"," +
				"\"UserName\":\"" + UserName + "\"," +
				"\"Password\":\"" + Password + "\"" +
				"},\"Body\":{" +
				"[ExtraJson]" +
				"\"PostCode\": \"AB1 2CD\"," +
				"\"DeviceType\": \"1\"," +
				"\"Latitude\": \"" + Latitude.ToString() + "\"," +
				"\"Longitude\": \"" + Longitude.ToString() + "\"," +
				"\"DeviceToken\": \"" + DeviceID + "\"" +
				"}}";
		}

		/// <summary>
		/// Posts the text as UTF-8 JSON and blocks on .Result until the body is read. It returns ""
		/// on any exception, and callers treat "" as "Can't Connect".
		/// </summary>
		public static string SendJson(string PostData)
		{
			try
			{
				using( HttpClient Client = new HttpClient() )
				{
					// PostAsync does not throw on HTTP error status codes, so an error page's body
					// is returned like any other reply and is handled by the callers' text checks.
					HttpResponseMessage Reply = Client.PostAsync( ServerUrl, new StringContent( PostData, Encoding.UTF8, "application/json" ) ).Result;
					return Reply.Content.ReadAsStringAsync().Result;
				}
			}
			catch
			{
				// Can't connect ....
				return "";
			}
		}

		/// <summary>
		/// Meant to be called repeatedly; it sends at most one Refresh request (carrying the
		/// current position from GetJson) per 30 seconds, and only after GetJobs has succeeded
		/// once.
		/// </summary>
		public static void SendLocation()
		{
			// Send Driver Location ....
			if( DriverRefreshTime.Year == 2000 ) return;

			// After a failure the timestamp is set 25 seconds in the past, so the 30-second test
			// passes again 5 seconds later. For example, a failure at 12:00:00 stores 11:59:35,
			// and the next send is allowed from 12:00:05.
			if( DateTime.Now.Subtract( DriverRefreshTime ).TotalSeconds >= 30 )
			{
				// Send it ....
				try
				{
					string PostData = GetJson("Refresh");

					PostData = PostData.Replace("[ExtraJson]", "");
					PostData = SendJson( PostData );

					// An empty reply or one containing "JSON Error" counts as a failure, but a
					// server document with DocType "Error" counts as success.
					if( PostData == "" || PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
					{
						// Try again in 5 seconds ....
						DriverRefreshTime = DateTime.Now.Subtract (new TimeSpan(0, 0, 25));
					}
					else
					{
						DriverRefreshTime = DateTime.Now;
					}
				}
				catch
				{
					// Skip to try later ....
					DriverRefreshTime = DateTime.Now.Subtract (new TimeSpan(0, 0, 25));
				}
			}
		}

		/// <summary>
		/// An empty address returns the Empty argument, so callers choose whether a blank field is
		/// acceptable. Email must not be null, since Length is read first.
		/// </summary>
		public static bool CheckEmail(string Email, bool Empty)
		{
			bool result;

			if( Email.Length == 0 )
			{
				result = Empty;
			}
			else
			{
				try
				{
					// Matching is case-insensitive and limited to 250 ms; a timeout is treated as
					// an invalid address instead of being thrown.
					result = Regex.IsMatch(Email, "^(?(\")(\".+?(?<!\\\\)\"@)|(([0-9a-z]((\\.(?!\\.))|[-!#\\$%&'\\*\\+/=\\?\\^`\\{\\}\\|~\\w])*)(?<=[0-9a-z])@))(?(\\[)(\\[(\\d{1,3}\\.){3}\\d{1,3}\\])|(([0-9a-z][-\\w]*[0-9a-z]*\\.)+[a-z0-9][\\-a-z0-9]{0,22}[a-z0-9]))$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250u));
				}
				catch(RegexMatchTimeoutException)
				{
					result = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Hides the soft keyboard using the window token of the focused view; when nothing has
		/// focus it does nothing.
		/// </summary>
		public static void CloseKeyboard(Android.App.Activity MyAct)
		{
			View CurrentFocus = MyAct.CurrentFocus;
			if( CurrentFocus != null )
			{
				((InputMethodManager)MyAct.GetSystemService(Context.InputMethodService)).HideSoftInputFromWindow( CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways );
			}
		}

		/// <summary>
		/// Fetches the shop list with a "GetShops" request that has no extra fields, then replaces
		/// the Shops table with it. It returns "" on success or an error message.
		/// </summary>
		public static string GetJobs()
		{
			string Error = "";
			SqliteConnection Conn = null;
			SqliteCommand Cmd = null;
			SqliteDataReader Rdr = null;

			try
			{
				string PostData = GetJson("GetShops");

				PostData = PostData.Replace("[ExtraJson]", "");
				PostData = SendJson( PostData );

				if( PostData == "" )
				{
					Error = "Unable To Get Jobs - Can't Connect";
					return Error;
				}

				if( PostData.IndexOf( "JSON Error", StringComparison.Ordinal ) >= 0 )
				{
					Error = "Unable To Get Jobs - " + PostData.Substring( PostData.IndexOf( "JSON Error - ", StringComparison.Ordinal ) + 13 );
					return Error;
				}

				// Process the results ....
				JObject Obj = JObject.Parse( PostData );

				if( (string)Obj["Head"]["DocType"] == "Error" )
				{
					Error = "Unable To Get Jobs - " + (string)Obj["Body"]["Message"];
					return Error;
				}

				// Setting this to the current time enables SendLocation, and its first Refresh
				// follows about 30 seconds later.
				DriverRefreshTime = DateTime.Now;

				Conn = new SqliteConnection( DBConn );
				Conn.Open();

				Cmd = Conn.CreateCommand();
				// Every existing shop is deleted before the insert loop, so the table ends up
				// holding only this response's shops.
				Cmd.CommandText = "DELETE FROM Shops";
				Cmd.ExecuteNonQuery();

				for( int i = 0; i < (int)Obj["Body"]["TotalShops"]; i++ )
				{
					var Item = Obj["Body"]["Shop"][i];

					// Because the table was just emptied, this finds only shops inserted earlier
					// in this same loop, so for a repeated ShopID the first entry is kept and
					// later ones are skipped.
					Cmd.CommandText = "SELECT ShopID FROM Shops WHERE ShopID = " + (int)Item["ShopID"];
					Rdr = Cmd.ExecuteReader();

					if( !Rdr.HasRows )
					{
						Rdr.Close();
						Cmd.Parameters.AddWithValue( "@ShopName", Item["Name"].ToString() );
						Cmd.Parameters.AddWithValue( "@Phone", Item["Phone"].ToString() );
						Cmd.Parameters.AddWithValue( "@PostCode", Item["PostCode"].ToString() );
						Cmd.Parameters.AddWithValue( "@Address", Item["Address"].ToString() );
						// Coordinates and distance are passed as text into REAL columns, and
						// SQLite stores numeric text as numbers.
						Cmd.Parameters.AddWithValue( "@Latitude", Item["Latitude"].ToString() );
						Cmd.Parameters.AddWithValue( "@Longitude", Item["Longitude"].ToString() );
						Cmd.Parameters.AddWithValue( "@Distance", Item["Distance"].ToString() );
						Cmd.CommandText = "INSERT INTO Shops (ShopID, ShopName, Phone, PostCode, Address, Latitude, Longitude, Distance) VALUES (" + (int)Item["ShopID"] + ", @ShopName, @Phone, @PostCode, @Address, @Latitude, @Longitude, @Distance)";
						Cmd.ExecuteNonQuery();
						Cmd.Parameters.Clear();
					}
					else
					{
						Rdr.Close();
					}
				}
			}
			catch( Exception e )
			{
				// This catch also covers a failure in the delete, so Shops may be left empty or
				// partly filled when an error is returned.
				Error = "Unable To Get Shops - " + e.Message;
			}
			finally
			{
				// Close result set ...
				if( Rdr != null )
					if( !Rdr.IsClosed )
						Rdr.Close();

				// Close connection ...
				if( Conn != null )
					if( Conn.State == System.Data.ConnectionState.Open )
						Conn.Close();
			}

			return Error;
		}
	}
}
