/*
 * Base fragment for the app's pages: Activate is an empty hook a page can override, as Page2 does
 * to rebind its list.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Text;
using Android.Text.Method;
using SQLite;
using AndroidHUD;
using Npgsql;

namespace Rooms
{
	public class Page : Android.Support.V4.App.Fragment {	
		public virtual void Activate() {
		}
	}
}
