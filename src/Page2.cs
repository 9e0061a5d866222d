/*
 * Shows the stored entries and uploads them on a background thread. Each sync entry is matched to
 * a remote photo near its time, and the gap between the two becomes a clock offset. Each following
 * room entry, up to the next sync, gets a Barcode row for every photo of that roll taken before
 * its shifted time. Entries that received rows are then deleted locally. All remaining entries are
 * sent as unprocessed rows and deleted. The upload flag guards the delete buttons and stops the
 * thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SQLite;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Npgsql;
using AndroidHUD;

using NpgsqlDbType = NpgsqlTypes.NpgsqlDbType;

namespace Rooms
{
	public class Page2 : Page
	{
		/// <summary>
		/// Roll number written on entries sent without a photo link, so they can be told apart in
		/// the remote table.
		/// </summary>
		private const int unprocessedBarcode = -4;
		private const int syncBarcode = 0;
		private const int normalBarcode = 1;
		private const int endBarcode = 2;
		private const int openSyncBarcode = 3;
						
		/// <summary>
		/// Set while an upload runs. Clearing it, from the stop button or the HUD cancel callback,
		/// makes the thread leave its retry and copy loops at the next check.
		/// </summary>
		bool upload = false;
		Thread uploader;
		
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
			View view = inflater.Inflate(Resource.Layout.Page2, container, false);
			
			view.FindViewById<Button>(Resource.Id.ButtonStop).Click += (sender, e) =>
			{	
				// Join blocks the caller until the thread sees the cleared flag, which can wait
				// for its current sleep or remote call to return.
				upload = false;
				
				if(uploader != null)
					uploader.Join();
					
				uploader = null;
				
				Toast.MakeText(Activity, "Upload interrupted", ToastLength.Short).Show();
			};
			
			// A long press deletes every entry from memory and SQLite, front to back. A short
			// press, below, deletes only the newest entry. Both are ignored during an upload.
			view.FindViewById<Button>(Resource.Id.ButtonDelete).LongClick += (sender, e) =>
			{
				if(!upload)
				{
					using(SQLiteConnection connection = new SQLiteConnection(Main.DBHelper.WritableDatabase.Path))
					{											
						while(Main.Items.Count > 0)
						{
							LocalBarcode barcode = Main.Items[0];
							
							Main.Items.Remove(barcode);
							
							connection.Delete(barcode);
						}
					}
					
					ListView listView = Activity.FindViewById<ListView>(Resource.Id.listView);	
					
					listView.Adapter = new CustomListAdapter(Activity, Main.Items);
				}
			};
			
			view.FindViewById<Button>(Resource.Id.ButtonDelete).Click += (sender, e) =>
			{
				if(!upload)
				{
					using(SQLiteConnection connection = new SQLiteConnection(Main.DBHelper.WritableDatabase.Path))
					{
						if(Main.Items.Count > 0)
						{
							LocalBarcode barcode = Main.Items.Last();
						
							Main.Items.Remove(barcode);
							
							connection.Delete(barcode);
						}
					}
					
					ListView listView = Activity.FindViewById<ListView>(Resource.Id.listView);	
					
					listView.Adapter = new CustomListAdapter(Activity, Main.Items);
				}
			};
			
			view.FindViewById<Button>(Resource.Id.ButtonUpload).Click += (sender, e) =>
			{
				if(!upload)
				{
					upload = true;
					
					// The list view shows a copy while the upload thread changes the list.
					Activity.FindViewById<ListView>(Resource.Id.listView).Adapter = new CustomListAdapter(Activity, new List<LocalBarcode>(Main.Items));
					
					uploader = new Thread(()=>
	 				{						    
						// Entries that got at least one photo row. The finishing step deletes them
						// locally instead of sending them again.
						List<LocalBarcode> unlinkedBarcodes = new List<LocalBarcode>();
												
						int index = 0;
						
						float progress = 0;
						
						// Progress grows by this step for each photo row and each leftover entry
						// sent. With 4 entries, the step is 25.
						float step = 100f/Main.Items.Count;
						
						// Cancelling the HUD only clears the flag; the thread stops at its next
						// check.
						AndHUD.Shared.Show(Activity, "Uploading... " + progress + "%", (int)progress, MaskType.Clear , null, null, true, ()=>
						    {
								upload = false;
							});
						
						while(upload)
						{
							try
							{
								// Linking always starts from a sync entry; room codes before the
								// first sync are skipped here and only sent in the unlinked pass.
								// With no sync left, the linking ends and the remaining entries are
								// finished below.
								while(index < Main.Items.Count && !Main.Items[index].Sync)
									index++;
												
								if(index >= Main.Items.Count)
									goto Finish;
								
								LocalBarcode barcode = Main.Items[index];
								
								string query = @"where ""OPERATORE""= :OPERATORE AND ""DATA"">= :START_DATE AND ""DATA""<= :END_DATE AND ""NOME_FILE""<>''";
								
								// Searches photos by the same operator, upper-cased, within
								// MaxDelta on either side of the sync time. For example, with
								// MaxDelta 00:05:00, a sync at 10:00 searches from 09:55 to 10:05.
								List<Fotografie> fotos = DB.QueryOnTable<Fotografie>("Fotografie", query, 
								                                                     barcode.Operatore.ToUpper(), barcode.Date - Main.MaxDelta, barcode.Date + Main.MaxDelta);
									
								if(fotos.Count > 0)
								{
									
									// The closest photo in time is taken. If it is not frame 1 of
									// its roll, the earliest photo of that roll in the same window
									// becomes the reference instead.
									Fotografie foto = fotos.OrderBy(o => (o.DATA - barcode.Date).Duration()).First();
																		
									if(foto.CONTATORE != 1)
									{								
										query = @"where ""OPERATORE""= :OPERATORE AND ""DATA"">= :START_DATE AND ""DATA""<= :END_DATE AND ""RULLINO""= :RULLINO AND ""NOME_FILE""<>''";
								
										fotos = DB.QueryOnTable<Fotografie>("Fotografie", query, barcode.Operatore.ToUpper(), barcode.Date - Main.MaxDelta, barcode.Date + Main.MaxDelta, foto.RULLINO);

										foto = fotos.OrderBy(o=>o.DATA).First();
									}
									
									// Offset from the phone clock to the camera clock. For
									// example, a sync at 10:00:00, a reference photo at 10:02:00
									// and SyncDelay 00:00:10 give 00:02:10. The group is linked
									// only if this offset stays under MaxDelta.
									TimeSpan timeOffset = foto.DATA - barcode.Date + Main.SyncDelay;
									
									if(timeOffset.Duration() < Main.MaxDelta)
								    {										    
									    // All photos of the reference roll from the reference time
									    // onward, in time order, form the pool shared by this
									    // group's entries.
									    query = @"where ""OPERATORE"" = :OPERATORE AND ""RULLINO"" = :RULLINO AND ""DATA"">= :DATA AND ""NOME_FILE""<>'' ORDER BY ""DATA""";
										    
								    		List<Fotografie> fotosToUpload = DB.QueryOnTable<Fotografie>("Fotografie", query, 
								                                                                             foto.OPERATORE, foto.RULLINO, foto.DATA);
									
									    int fotoIndex = 0;
									
									    int startOffsetIndex = 0;
									
									    // The sync entry itself is handled first, so photos before
									    // its shifted time carry its code. Each following entry
									    // continues in the pool where the previous one stopped and
									    // takes every photo taken before its own time plus the
									    // offset. For example, with offset 00:02:10, a room
									    // entered at 10:15:00 takes the remaining photos before
									    // 10:17:10.
									    while(upload && index < Main.Items.Count)
								        {										    
									    		bool itemOpen = false;
										
										    fotoIndex = startOffsetIndex;										    									    										    
										    										    
										    while(upload && fotoIndex < fotosToUpload.Count && fotosToUpload[fotoIndex].DATA < Main.Items[index].Date + timeOffset)
										    {
											    Barcode item = new Barcode();
												
												item.BARCODE = Main.Items[index].Code;
												item.OPERATORE = fotosToUpload[fotoIndex].OPERATORE;
												item.RULLINO = fotosToUpload[fotoIndex].RULLINO;
												item.CONTATORE = fotosToUpload[fotoIndex].CONTATORE;
												item.DATA = fotosToUpload[fotoIndex].DATA;
												
												// Each row insert is retried every 500 ms until it
												// succeeds or the upload is stopped.
												while(upload && !DB.InsertOnTable(item))
								                {										    
										            Thread.Sleep(500);
								                }								                												
												
												fotoIndex++;
												
												progress += step;
											
												AndHUD.Shared.Show(Activity, "Uploading... " + (int)progress + "%", (int)progress, MaskType.Clear);
												
												// The entry counts as linked only if a row went up
												// while the upload was still running.
												if(upload)
													itemOpen = true;
										    }	
												
										if(itemOpen)
										{												
											unlinkedBarcodes.Add(Main.Items[index]);																		   																					
										}
										
										index++;

										// A following sync ends the group. Otherwise the next
										// entry starts in the pool where this entry's photos
										// ended.
										if(index < Main.Items.Count)
										{
											if(Main.Items[index].Sync)
												break;
											else
											{
												startOffsetIndex = fotoIndex;
											}
										}
									}														
								    }
									else
									{
										// The offset is too large, so the sync entry is passed
										// over and the rest of its group is left for the leftover
										// step.
										index++;
									}
								}
								else
								{
									// No photo is near the sync time, so this group is also left
									// for the leftover step.
									index++;
								}
								
								// The next sync starts another group in the next pass.
								if(index < Main.Items.Count)
									continue;
								
								Finish:
								if(upload)
								{
									string doneMessage;
									
									using(SQLiteConnection connection = new SQLiteConnection(Main.DBHelper.WritableDatabase.Path))
							        {
									    // Linked entries leave both the memory list and SQLite
									    // without being sent again.
									    foreach(var item in unlinkedBarcodes)
									    {
										    Main.Items.Remove(item);
																		
										    connection.Delete(item);
									    }
										
										// The message is chosen before the leftovers are sent, so
										// it reflects whether any entry stayed unlinked.
										doneMessage = Main.Items.Count > 0 ? "Upload completed, some codes where not linked but uploaded for further processing" : "Upload completed";
									    
									    while(upload && Main.Items.Count > 0)
									    {
										    LocalBarcode item = Main.Items[0];
										    
										    // Each leftover goes up with roll unprocessedBarcode,
										    // its own time and code, and counter 0 for a sync
										    // entry or 1 for a room. Leftovers include sync
										    // entries and the rooms of unmatched groups.
										    Barcode newItem = new Barcode(){
											    RULLINO = unprocessedBarcode, 
											    OPERATORE = item.Operatore, 
											    DATA = item.Date, 
											    BARCODE = item.Code, 
											    CONTATORE = item.Sync ? 0 : 1 };
											
										    while(upload && !DB.InsertOnTable(newItem))
											{
												Thread.Sleep(500);
											}
										    
											// An entry is removed only after its insert succeeded,
											// so stopping keeps every unsent entry stored.
											if(upload)
											{
												Main.Items.Remove(item);
												connection.Delete(item);
												
												progress += step;
						        				AndHUD.Shared.Show(Activity, "Uploading... " + (int)progress + "%", (int)progress, MaskType.Clear);
											}
									    }
									}
									
									// After the upload the list view is bound to the live list
									// again, on the UI thread.
									Activity.RunOnUiThread(() => { ListView listView = Activity.FindViewById<ListView>(Resource.Id.listView);
									
			 						listView.Adapter = new CustomListAdapter(Activity, Main.Items); });
									
									if(upload)
										AndHUD.Shared.ShowSuccessWithStatus(Activity, doneMessage, MaskType.Clear, TimeSpan.FromSeconds(5), ()=> {AndHUD.Shared.Dismiss();});
								}
								
								// The finishing pass ends the whole upload; a pass repeats after an
								// exception, retrying after a 2 s pause.
								upload = false;
							}
							catch(Exception exc)
							{
								// index, progress and the collected entries persist across the
								// pause, so the next pass continues from the current index rather
								// than from the start.
								Activity.RunOnUiThread( () => 
				                {
						            Toast.MakeText(Activity, exc.Message, ToastLength.Short).Show();
					            });
															    
							    Thread.Sleep(2000);
							}
						}
	 				});
				
					uploader.Start();
				}
									
			};
			
			return view;
		}
		
		public override void Activate ()
		{
			// While an upload runs, the list view gets a copy, so the adapter never reads the list
			// the thread is changing.
			ListView listView = Activity.FindViewById<ListView>(Resource.Id.listView);	
				
			listView.Adapter = new CustomListAdapter(Activity, upload ? new List<LocalBarcode>(Main.Items) : Main.Items);
		}
	}
	
	/// <summary>
	/// Shows each LocalBarcode as its date and code on a grey row. It reads the given list
	/// directly, so callers pass a copy whenever another thread edits Main.Items.
	/// </summary>
	public class CustomListAdapter : BaseAdapter
	{
		Activity context;
        public List<LocalBarcode> items;

		public CustomListAdapter(Activity context, List<LocalBarcode> items)
		{
			this.context = context;
            this.items = items;
		}

		public override int Count
		{
			get { return items.Count; }
		}

		/// <summary>
		/// Returns the position itself, converted to a Java object. Callers that need the entry use
		/// GetItemAtPosition.
		/// </summary>
		public override Java.Lang.Object GetItem(int position)
		{		
			return position;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
            var item = items[position];
            // A recycled row is reused when offered. Otherwise a new BarcodeListItem row is
            // inflated.
            var view = (convertView ?? this.context.LayoutInflater.Inflate(Resource.Layout.BarcodeListItem, parent, false)) as LinearLayout;
			
			TextView date = view.FindViewById<TextView>(Resource.Id.BarcodeDate);
			TextView barcode = view.FindViewById<TextView>(Resource.Id.BarcodeName);
			
			date.SetBackgroundColor(Android.Graphics.Color.LightGray);
			barcode.SetBackgroundColor(Android.Graphics.Color.LightGray);
			
			date.SetText(item.Date.ToString(), TextView.BufferType.Normal); 
			barcode.SetText(item.Code, TextView.BufferType.Normal); 
			
			return view;
		}
		
		public LocalBarcode GetItemAtPosition(int position)
		{
            return items[position];
		}
	}
}
