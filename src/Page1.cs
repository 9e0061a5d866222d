/*
 * Builds the room-entry keypad page. Digit buttons build a room code in memory, and Enter or Sync
 * turn it into a LocalBarcode that is stored both in SQLite and in the shared Main.Items list,
 * which Page2 uploads. The typed code lives only in the room field and is copied to txtRoom after
 * every change. AddToDB is the single path into storage for both kinds of entry. Room codes are
 * refused until Main.Items holds at least one sync entry.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using System.Collections.Generic;
using SQLite;
using AndroidHUD;
using Android.Media;

namespace Rooms
{
	public class Page1 : Page
	{
		public override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
		}
		
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{	
			View view = inflater.Inflate(Resource.Layout.Page1, container, false);
			
			helper = new BarcodeDatabaseHelper(Activity);
								
			txtRoom = view.FindViewById<TextView>(Resource.Id.txtRoom);			
			
			TableLayout roomsLayout = view.FindViewById<TableLayout>(Resource.Id.BarcodeNumbers);						
			
			// Only buttons sitting directly inside a TableRow of the table are wired. A button
			// whose text starts with a digit appends its whole text, so pressing 1, 0 and 2 gives
			// room "102".
			for(int i = 0; i < roomsLayout.ChildCount; i++)
			{
                View row = roomsLayout.GetChildAt(i);
				
				if (row is TableRow)
	            {
					TableRow tablerow = (TableRow) row;
			
					for(int j = 0; j < tablerow.ChildCount; j++)
					{
                        View cell = tablerow.GetChildAt(j);
						
						if(cell is Button)
						{
                            Button button = (Button)cell;
							
							if(button.Text.Length > 0 && char.IsDigit(button.Text[0]))
							{
								button.Click += (sender, e) =>
								{	
									room += button.Text;
									
									Activity.RunOnUiThread(()=>
								       {
								           txtRoom.Text =  room;
							           });
								};
							}
						}
					}
				}
			}
						
			view.FindViewById<Button>(Resource.Id.Remove).Click += (sender, e) =>
			{	
				// This acts as backspace: "102" becomes "10". On an empty code nothing is removed,
				// but the display is still refreshed.
				if(room.Length > 0)
				{
					room = room.Remove(room.Length - 1);
				}
				
				Activity.RunOnUiThread(()=>
								       {
								           txtRoom.Text =  room;
							           });	
			};
			
			view.FindViewById<Button>(Resource.Id.Clear).Click += (sender, e) =>
			{	
				room = "";
				
				Activity.RunOnUiThread(()=>
								       {
								           txtRoom.Text =  room;
							           });	
			};
			
			view.FindViewById<Button>(Resource.Id.Enter).Click += (sender, e) =>
			{
				if(room.Length > 0)
				{
					// A room is accepted only after a sync entry exists. Without one the error is
					// shown, and the typed code is still cleared below.
					if(!Main.Items.Exists(p=>p.Sync))
					{
						AndHUD.Shared.ShowErrorWithStatus(this.Activity, "No Sync found, you must add a sync point before adding rooms", MaskType.Black, TimeSpan.FromSeconds(10));
					}
					else
					{											
						using(SQLiteConnection connection = new SQLiteConnection(helper.WritableDatabase.Path))
						{							
							LocalBarcode barcode = new LocalBarcode() { Code = room, Date = DateTime.Now, Operatore = Main.Operatore, Sync = false };
						
							// If the insert fails, the handler returns before clearing, so the
							// typed code stays for another try.
							if(!AddToDB(barcode))
								return;
						}
					}
					
					room = "";
					
					Activity.RunOnUiThread(()=>
								       {
								           txtRoom.Text =  room;
							           });	
				}
			};
			
			view.FindViewById<Button>(Resource.Id.Sync).Click += (sender, e) =>
			{	
				// The sync entry uses the literal code "Sync". It is stored only if the user taps
				// the confirmation while it is shown, for 5 s. The second callback just dismisses.
				LocalBarcode barcode = new LocalBarcode() { Code = "Sync", Date = DateTime.Now, Operatore = Main.Operatore, Sync = true };
								
				AndHUD.Shared.ShowImage(Activity, Resource.Drawable.IcDialogAlert, 
				                        "Add a sync for operator " + Main.Operatore + " ?\nTap to confirm back to cancel", MaskType.Black, TimeSpan.FromSeconds(5),
				    ()=> 
				    {
					    if(AddToDB(barcode))
					    	Toast.MakeText(this.Activity, "Sync for operator " + Main.Operatore, ToastLength.Short).Show();
					    
					    AndHUD.Shared.Dismiss();
				    },
				    ()=>
				    {
				        AndHUD.Shared.Dismiss();
				    }
				    );
			};
						
			return view;
		}
		
		/// <summary>
		/// The entry goes into memory only after the SQLite insert succeeds; on failure the error is
		/// shown, false is returned and the list is untouched.
		/// </summary>
		private bool AddToDB(LocalBarcode barcode)
		{					
			try
			{
				using(SQLiteConnection connection = new SQLiteConnection(helper.WritableDatabase.Path))
				{
					connection.Insert(barcode);

					Main.Items.Add(barcode);							
				}
				
				return true;
			}
			catch(Exception exc)
			{
				Toast.MakeText(this.Activity, exc.Message, ToastLength.Long).Show();
			}
			
			return false;
		}
		
		private TextView txtRoom;
		/// <summary>
		/// Room code being typed. It starts empty and is reset after each stored room entry.
		/// </summary>
		private string room = "";
		private BarcodeDatabaseHelper helper;
	}
}
