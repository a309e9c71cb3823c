// Resource ids, kept by hand as Xamarin projects keep Resource.designer.cs; they match the files under Resources/.
namespace SolvoTia
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int icon_menu = 0x7f020000;
			public const int slide1 = 0x7f020001;
			public const int slide2 = 0x7f020002;
			public const int slide3 = 0x7f020003;
			public const int slide4 = 0x7f020004;
		}

		public partial class Id
		{
			public const int drawerLayout = 0x7f050000;
			public const int toolbar = 0x7f050001;
			public const int pager = 0x7f050002;
			public const int indicator = 0x7f050003;
			public const int placeorder = 0x7f050004;
			public const int navigationView = 0x7f050005;
			public const int categoryList = 0x7f050006;
			public const int cart = 0x7f050007;
			public const int via = 0x7f050008;
			public const int selectall = 0x7f050009;
			public const int address = 0x7f05000a;
			public const int details = 0x7f05000b;
			public const int exit = 0x7f05000c;
		}

		public partial class Layout
		{
			public const int category = 0x7f030000;
			public const int main = 0x7f030001;
		}

		public partial class Menu
		{
			public const int drawer_menu = 0x7f0b0000;
			public const int main_menu = 0x7f0b0001;
		}

		public partial class String
		{
			public const int app_name = 0x7f060000;
			public const int ApplicationName = 0x7f060001;
			public const int drawerOpen = 0x7f060002;
			public const int drawerClose = 0x7f060003;
		}
	}
}
