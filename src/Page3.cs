/*
 * Settings page that edits the operator name, the remote database connection values and the three
 * time spans used by the upload. It keeps them in the private preferences file Rooms.xml and in
 * the static Main fields. LoadControls fills the fields from the file, using the current Main
 * values as defaults for keys not yet saved. Save copies each field into Main and into a
 * preference editor, and commits only after every value has been read. Cancel reloads the fields
 * from the file, discarding edits.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using AndroidHUD;

namespace Rooms
{
	public class Page3 : Page
	{
		public const string FileName = "Rooms.xml";

		public override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
		}
		
		public override void OnActivityCreated (Bundle p0)
		{			
			base.OnActivityCreated (p0);
		}
		
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.Page3, container, false);
			
			LoadControls(view);
			
			view.FindViewById<Button>(Resource.Id.ButtonSave).Click += (sender, e) =>
			{
				try
				{
					ISharedPreferencesEditor editor = 
						Activity.GetSharedPreferences(FileName, FileCreationMode.Private).Edit();
					
					// Keys are cleared first and rewritten below. Nothing reaches the file before
					// Commit.
					editor.Remove("Operatore");
					editor.Remove("Server");
					editor.Remove("DBName");
					editor.Remove("UserID");
					editor.Remove("Password");
					editor.Remove("MaxDelta");
					editor.Remove("Offset");
					editor.Remove("SyncDelay");
					
					Main.Operatore = view.FindViewById<EditText>(Resource.Id.TxtOperatore).Text;
					
					editor.PutString("Operatore", Main.Operatore);
					
					Main.Server = view.FindViewById<EditText>(Resource.Id.TxtServer).Text;
					
					editor.PutString("Server", Main.Server);
					
					Main.DBName = view.FindViewById<EditText>(Resource.Id.TxtDBName).Text;
					
					editor.PutString("DBName", Main.DBName);
					
					Main.UserID = view.FindViewById<EditText>(Resource.Id.TxtUserId).Text;
					
					editor.PutString("UserID", Main.UserID);
					
					Main.Password = view.FindViewById<EditText>(Resource.Id.TxtPassword).Text;
					
					editor.PutString("Password", Main.Password);
					
					// Time spans use TimeSpan text such as 00:05:00 for five minutes, which
					// ToString writes back in the same form. An unparsable value throws into the
					// catch. Commit is then skipped, but the Main fields set above already hold
					// their new values.
					Main.MaxDelta = TimeSpan.Parse(view.FindViewById<EditText>(Resource.Id.TxtMaxDelta).Text);
					
					editor.PutString("MaxDelta", Main.MaxDelta.ToString());
					
					Main.Offset = TimeSpan.Parse(view.FindViewById<EditText>(Resource.Id.TxtOffset).Text);
					
					editor.PutString("Offset", Main.Offset.ToString());
					
					Main.SyncDelay = TimeSpan.Parse(view.FindViewById<EditText>(Resource.Id.TxtSyncDelay).Text);
					
					editor.PutString("SyncDelay", Main.SyncDelay.ToString());
					
					editor.Commit();
					
					// Reached only when every value parsed and the editor committed.
					Main.TabPage = 0;
				}
				catch(Exception)
				{
					AndHUD.Shared.ShowErrorWithStatus(Activity, 
					                                  "Invalid parameters, verify supplied data", 
					                                  MaskType.Black, 
					                                  TimeSpan.FromSeconds(3));
				}
			};
			
			view.FindViewById<Button>(Resource.Id.BtnCancel).Click += (sender, e) =>
			{
				// Cancel restores the saved values, not the Main ones. The two can differ after a
				// failed save.
				LoadControls(view);	
				Main.TabPage = 0;
			};
			
			return view;
		}
		
		private void LoadControls(View view)
		{
			// Stored values win. A missing key falls back to the current Main value.
			ISharedPreferences prefs = Activity.GetSharedPreferences(FileName, FileCreationMode.Private);
			
			view.FindViewById<EditText>(Resource.Id.TxtOperatore).Text = prefs.GetString("Operatore", Main.Operatore);
			view.FindViewById<EditText>(Resource.Id.TxtServer).Text = prefs.GetString("Server", Main.Server);
			view.FindViewById<EditText>(Resource.Id.TxtDBName).Text = prefs.GetString("DBName", Main.DBName);
			view.FindViewById<EditText>(Resource.Id.TxtUserId).Text = prefs.GetString("UserID", Main.UserID);
			view.FindViewById<EditText>(Resource.Id.TxtPassword).Text = prefs.GetString("Password", Main.Password);
			view.FindViewById<EditText>(Resource.Id.TxtMaxDelta).Text = prefs.GetString("MaxDelta", Main.MaxDelta.ToString());
			view.FindViewById<EditText>(Resource.Id.TxtOffset).Text = prefs.GetString("Offset", Main.Offset.ToString());
			view.FindViewById<EditText>(Resource.Id.TxtSyncDelay).Text = prefs.GetString("SyncDelay", Main.SyncDelay.ToString());
		}
	}
}
