using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Database;
using Android.Graphics;
using Android.Content;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Text;

using System.Reflection;
using System.Data;
using Npgsql;

using SQLite;

using AndroidHUD;

using Platform = Android.Support.V4.App;

namespace Rooms
{
    [Activity(Label = "Rooms", MainLauncher = true, Icon = "@drawable/icon", Theme="@android:style/Theme.NoTitleBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode=SoftInput.AdjustPan)]
    public class Main : FragmentActivity 
    {
        TabHost tabHost;
        ViewPager viewPager;
        private static Activity currentActivity;
        TabsAdapter tabsAdapter;
        private static List<LocalBarcode> items;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Main);

            tabHost = FindViewById<TabHost>(Android.Resource.Id.TabHost);
            tabHost.Setup();

            viewPager = FindViewById<ViewPager>(Resource.Id.pager);
            tabsAdapter = new TabsAdapter(this, tabHost, viewPager);

            TextView lblInput = new TextView(this);
            lblInput.Text = "Input";

            tabsAdapter.AddTab(tabHost.NewTabSpec("Input").SetIndicator(lblInput), Java.Lang.Class.FromType(typeof(Page1)), null);

            TextView lblList = new TextView(this);
            lblList.Text = "List";

            tabsAdapter.AddTab(tabHost.NewTabSpec("List").SetIndicator(lblList), Java.Lang.Class.FromType(typeof(Page2)), null);

            TextView lblSettings = new TextView(this);
            lblSettings.Text = "Settings";

            tabsAdapter.AddTab(tabHost.NewTabSpec("Settings").SetIndicator(lblSettings), Java.Lang.Class.FromType(typeof(Page3)), null);

            tabsAdapter.PageSelected += delegate(int page) 
            {
                    Platform.Fragment f = tabsAdapter._tabs[page].fragment;
                    if (f != null)
                    {
                        Main.currentActivity = f.Activity;
                        ((Page)f).Activate();
                    }
            };
            
            ISharedPreferences prefs = GetSharedPreferences(Page3.FileName, FileCreationMode.Private);
            Operatore = prefs.GetString("Operatore", "1");

            Server = prefs.GetString("Server", "192.168.8.215");
            DBName = prefs.GetString("DBName", "data 2006");
            UserID = prefs.GetString("UserID", "postgres");
            Password = prefs.GetString("Password", "changeme");
            MaxDelta = TimeSpan.Parse(prefs.GetString("MaxDelta", "00:59:00"));
            Offset = TimeSpan.Parse(prefs.GetString("Offset", "00:00:00"));
            SyncDelay = TimeSpan.Parse(prefs.GetString("SyncDelay", "00:00:05"));

            helper = new BarcodeDatabaseHelper(this);

            mainPtr = this;
            currentActivity = this;

            UpdateList();
        }

        public static string Operatore { get; set; }
        public static string Server { get; set; }
        public static string DBName { get; set; }
        public static string UserID { get; set; }
        public static string Password { get; set; }
        public static TimeSpan MaxDelta { get; set; }
        public static TimeSpan Offset { get; set; }
        public static TimeSpan SyncDelay { get; set; }

        static BarcodeDatabaseHelper helper = null;
        public static BarcodeDatabaseHelper DBHelper
        {
            get { return helper; }
        }

        public static List<LocalBarcode> Items
        {
            get { return items; }
        }


        public static Activity Activity
        {
            get { return Main.currentActivity; }
        }

        public void UpdateList()
        {
            using (var db = new SQLiteConnection(Main.DBHelper.WritableDatabase.Path))
            {
                var q = from s in db.Table<LocalBarcode>() select s;
                if (q.Count() > 0)
                {
                    items = q.ToList();
                }
                else
                {
                    items = new List<LocalBarcode>();
                }
            }
        }

        public static int TabPage
        {
            get { return mainPtr.tabHost.CurrentTab; }
            set { mainPtr.tabHost.CurrentTab = value; }
        }

        static Main mainPtr = null;

        protected class TabsAdapter : FragmentPagerAdapter, TabHost.IOnTabChangeListener, ViewPager.IOnPageChangeListener
        {
            public delegate void PageSelectedEvent(int page);
            public event PageSelectedEvent PageSelected;

            public class TabInfo
            {
                public TabInfo(string _tag, Java.Lang.Class _class, Bundle _args)
                {
                    tag = _tag;
                    clss = _class;
                    args = _args;
                }

                public string tag;
                public Java.Lang.Class clss;
                public Bundle args;
                public Platform.Fragment fragment { get; set; }
            }

            public class DummyTabFactory : Java.Lang.Object, TabHost.ITabContentFactory
            {
                private Context _context;

                public DummyTabFactory(Context context)
                {
                    _context = context;
                }

                public View CreateTabContent(String tag)
                {
                    View v = new View(_context);
                    v.SetMinimumWidth(0);
                    v.SetMinimumHeight(0);
                    return v;
                }
            }

            Context _context;
            TabHost _tabHost;
            ViewPager _viewPager;
            public List<TabInfo> _tabs = new List<TabInfo>();

            public TabsAdapter(FragmentActivity activity, TabHost tabHost, ViewPager pager)
                : base(activity.SupportFragmentManager)
            {
                _context = activity;
                _tabHost = tabHost;
                _viewPager = pager;
                _tabHost.SetOnTabChangedListener(this);
                _viewPager.Adapter = this;
                _viewPager.SetOnPageChangeListener(this);
            }

            public void AddTab(TabHost.TabSpec tabSpec, Java.Lang.Class clss, Bundle args)
            {
                tabSpec.SetContent(new DummyTabFactory(_context));
                string tag = tabSpec.Tag;

                TabInfo info = new TabInfo(tag, clss, args);
                _tabs.Add(info);
                _tabHost.AddTab(tabSpec);
                NotifyDataSetChanged();
            }

            public override int Count
            {
                get
                {
                    return _tabs.Count;
                }
            }

            public override Platform.Fragment GetItem(int position)
            {
                TabInfo info = _tabs[position];
                info.fragment = (Platform.Fragment)Platform.Fragment.Instantiate(_context, info.clss.Name, info.args);
                return info.fragment;
            }

            public void OnTabChanged(String tabId)
            {
                int position = _tabHost.CurrentTab;
                _viewPager.CurrentItem = position;
            }

            public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
            {
            }

            public void OnPageSelected(int position)
            {
                // When TabHost changes the current tab, it also puts focus
                // on it when not in touch mode.
                // This hack tries to prevent this from pulling focus out of our
                // ViewPager.
                TabWidget widget = _tabHost.TabWidget;
                int oldFocusability = widget.DescendantFocusability;
                widget.DescendantFocusability = DescendantFocusability.BlockDescendants;
                _tabHost.CurrentTab = position;
                widget.DescendantFocusability = oldFocusability;
                PageSelected(position);
            }

            public void OnPageScrollStateChanged(int state)
            {
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
    public class Resource
    {
        static Resource()
        {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }

        public static void UpdateIdValues()
        {
            global::AndroidHUD.Resource.Attribute.ahBarColor = global::Rooms.Resource.Attribute.ahBarColor;
            global::AndroidHUD.Resource.Attribute.ahBarLength = global::Rooms.Resource.Attribute.ahBarLength;
            global::AndroidHUD.Resource.Attribute.ahBarWidth = global::Rooms.Resource.Attribute.ahBarWidth;
            global::AndroidHUD.Resource.Attribute.ahCircleColor = global::Rooms.Resource.Attribute.ahCircleColor;
            global::AndroidHUD.Resource.Attribute.ahDelayMillis = global::Rooms.Resource.Attribute.ahDelayMillis;
            global::AndroidHUD.Resource.Attribute.ahRadius = global::Rooms.Resource.Attribute.ahRadius;
            global::AndroidHUD.Resource.Attribute.ahRimColor = global::Rooms.Resource.Attribute.ahRimColor;
            global::AndroidHUD.Resource.Attribute.ahRimWidth = global::Rooms.Resource.Attribute.ahRimWidth;
            global::AndroidHUD.Resource.Attribute.ahSpinSpeed = global::Rooms.Resource.Attribute.ahSpinSpeed;
            global::AndroidHUD.Resource.Attribute.ahText = global::Rooms.Resource.Attribute.ahText;
            global::AndroidHUD.Resource.Attribute.ahTextColor = global::Rooms.Resource.Attribute.ahTextColor;
            global::AndroidHUD.Resource.Attribute.ahTextSize = global::Rooms.Resource.Attribute.ahTextSize;
            global::AndroidHUD.Resource.Drawable.ic_errorstatus = global::Rooms.Resource.Drawable.ic_errorstatus;
            global::AndroidHUD.Resource.Drawable.ic_successstatus = global::Rooms.Resource.Drawable.ic_successstatus;
            global::AndroidHUD.Resource.Drawable.roundedbg = global::Rooms.Resource.Drawable.roundedbg;
            global::AndroidHUD.Resource.Drawable.roundedbgdark = global::Rooms.Resource.Drawable.roundedbgdark;
            global::AndroidHUD.Resource.Id.loadingImage = global::Rooms.Resource.Id.loadingImage;
            global::AndroidHUD.Resource.Id.loadingProgressBar = global::Rooms.Resource.Id.loadingProgressBar;
            global::AndroidHUD.Resource.Id.loadingProgressWheel = global::Rooms.Resource.Id.loadingProgressWheel;
            global::AndroidHUD.Resource.Id.textViewStatus = global::Rooms.Resource.Id.textViewStatus;
            global::AndroidHUD.Resource.Layout.loading = global::Rooms.Resource.Layout.loading;
            global::AndroidHUD.Resource.Layout.loadingimage = global::Rooms.Resource.Layout.loadingimage;
            global::AndroidHUD.Resource.Layout.loadingprogress = global::Rooms.Resource.Layout.loadingprogress;
            global::AndroidHUD.Resource.String.library_name = global::Rooms.Resource.String.library_name;
            global::AndroidHUD.Resource.Styleable.ProgressWheel = global::Rooms.Resource.Styleable.ProgressWheel;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahBarColor = global::Rooms.Resource.Styleable.ProgressWheel_ahBarColor;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahBarLength = global::Rooms.Resource.Styleable.ProgressWheel_ahBarLength;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahBarWidth = global::Rooms.Resource.Styleable.ProgressWheel_ahBarWidth;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahCircleColor = global::Rooms.Resource.Styleable.ProgressWheel_ahCircleColor;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahDelayMillis = global::Rooms.Resource.Styleable.ProgressWheel_ahDelayMillis;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahRadius = global::Rooms.Resource.Styleable.ProgressWheel_ahRadius;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahRimColor = global::Rooms.Resource.Styleable.ProgressWheel_ahRimColor;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahRimWidth = global::Rooms.Resource.Styleable.ProgressWheel_ahRimWidth;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahSpinSpeed = global::Rooms.Resource.Styleable.ProgressWheel_ahSpinSpeed;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahText = global::Rooms.Resource.Styleable.ProgressWheel_ahText;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahTextColor = global::Rooms.Resource.Styleable.ProgressWheel_ahTextColor;
            global::AndroidHUD.Resource.Styleable.ProgressWheel_ahTextSize = global::Rooms.Resource.Styleable.ProgressWheel_ahTextSize;
        }

        public class Attribute
        {

            // aapt resource value: 0x7F010003
            public const int ahBarColor = 2130771971;
            // aapt resource value: 0x7F01000B
            public const int ahBarLength = 2130771979;
            // aapt resource value: 0x7F01000A
            public const int ahBarWidth = 2130771978;
            // aapt resource value: 0x7F010008
            public const int ahCircleColor = 2130771976;
            // aapt resource value: 0x7F010007
            public const int ahDelayMillis = 2130771975;
            // aapt resource value: 0x7F010009
            public const int ahRadius = 2130771977;
            // aapt resource value: 0x7F010004
            public const int ahRimColor = 2130771972;
            // aapt resource value: 0x7F010005
            public const int ahRimWidth = 2130771973;
            // aapt resource value: 0x7F010006
            public const int ahSpinSpeed = 2130771974;
            // aapt resource value: 0x7F010000
            public const int ahText = 2130771968;
            // aapt resource value: 0x7F010001
            public const int ahTextColor = 2130771969;
            // aapt resource value: 0x7F010002
            public const int ahTextSize = 2130771970;

            static Attribute()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Attribute()
            {
            }
        }

        public class Drawable
        {

            // aapt resource value: 0x7F020000
            public const int BlueButton = 2130837504;

            // aapt resource value: 0x7F020001
            public const int Button = 2130837505;

            // aapt resource value: 0x7F020002
            public const int button_ok = 2130837506;

            // aapt resource value: 0x7F020003
            public const int ConfirmIcon = 2130837507;

            // aapt resource value: 0x7F020004
            public const int ConfirmIconLayer = 2130837508;

            // aapt resource value: 0x7F020005
            public const int GreenButton = 2130837509;

            // aapt resource value: 0x7F020006
            public const int ic_errorstatus = 2130837510;

            // aapt resource value: 0x7F020007
            public const int ic_questionstatus = 2130837511;

            // aapt resource value: 0x7F020008
            public const int ic_successstatus = 2130837512;

            // aapt resource value: 0x7F020009
            public const int Icon = 2130837513;

            // aapt resource value: 0x7F02000A
            public const int RedButton = 2130837514;

            // aapt resource value: 0x7F02000B
            public const int roundedbg = 2130837515;

            // aapt resource value: 0x7F02000C
            public const int roundedbgdark = 2130837516;

            static Drawable()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Drawable()
            {
            }
        }

        public class Id
        {

            // aapt resource value: 0x7F060019
            public const int button0 = 2131099673;

            // aapt resource value: 0x7F060014
            public const int button1 = 2131099668;

            // aapt resource value: 0x7F060015
            public const int button2 = 2131099669;

            // aapt resource value: 0x7F060016
            public const int button3 = 2131099670;

            // aapt resource value: 0x7F060010
            public const int button4 = 2131099664;

            // aapt resource value: 0x7F060011
            public const int button5 = 2131099665;

            // aapt resource value: 0x7F060012
            public const int button6 = 2131099666;

            // aapt resource value: 0x7F06000C
            public const int button7 = 2131099660;

            // aapt resource value: 0x7F06000D
            public const int button8 = 2131099661;

            // aapt resource value: 0x7F06000E
            public const int button9 = 2131099662;

            // aapt resource value: 0x7F06001D
            public const int buttonAdd = 2131099677;

            // aapt resource value: 0x7F060018
            public const int buttonC = 2131099672;

            // aapt resource value: 0x7F060023
            public const int buttonClear = 2131099683;

            // aapt resource value: 0x7F06001A
            public const int buttonE = 2131099674;

            // aapt resource value: 0x7F060022
            public const int buttonStop = 2131099682;

            // aapt resource value: 0x7F06001E
            public const int buttonSync = 2131099678;

            // aapt resource value: 0x7F060021
            public const int buttonUpload = 2131099681;

            // aapt resource value: 0x7F06002E
            public const int cancel = 2131099694;

            // aapt resource value: 0x7F060027
            public const int dbName = 2131099687;

            // aapt resource value: 0x7F060024
            public const int label1 = 2131099684;

            // aapt resource value: 0x7F060008
            public const int linearLayout1 = 2131099656;

            // aapt resource value: 0x7F06001B
            public const int linearLayout2 = 2131099675;

            // aapt resource value: 0x7F06001C
            public const int linearLayout3 = 2131099676;

            // aapt resource value: 0x7F06001F
            public const int list = 2131099679;

            // aapt resource value: 0x7F060000
            public const int listItem = 2131099648;

            // aapt resource value: 0x7F060005
            public const int loadingImage = 2131099653;

            // aapt resource value: 0x7F060003
            public const int loadingProgressBar = 2131099651;

            // aapt resource value: 0x7F060006
            public const int loadingProgressWheel = 2131099654;

            // aapt resource value: 0x7F06002A
            public const int maxTimeDelta = 2131099690;

            // aapt resource value: 0x7F06002B
            public const int offset = 2131099691;

            // aapt resource value: 0x7F06002D
            public const int ok = 2131099693;

            // aapt resource value: 0x7F060025
            public const int operatore = 2131099685;

            // aapt resource value: 0x7F060007
            public const int pager = 2131099655;

            // aapt resource value: 0x7F060029
            public const int password = 2131099689;

            // aapt resource value: 0x7F060026
            public const int server = 2131099686;

            // aapt resource value: 0x7F06002C
            public const int syncDelay = 2131099692;

            // aapt resource value: 0x7F06000A
            public const int tableLayout1 = 2131099658;

            // aapt resource value: 0x7F06000B
            public const int tableRow1 = 2131099659;

            // aapt resource value: 0x7F06000F
            public const int tableRow2 = 2131099663;

            // aapt resource value: 0x7F060013
            public const int tableRow3 = 2131099667;

            // aapt resource value: 0x7F060017
            public const int tableRow4 = 2131099671;

            // aapt resource value: 0x7F060001
            public const int textView1 = 2131099649;

            // aapt resource value: 0x7F060002
            public const int textView2 = 2131099650;

            // aapt resource value: 0x7F060004
            public const int textViewStatus = 2131099652;

            // aapt resource value: 0x7F060009
            public const int txtRoom = 2131099657;

            // aapt resource value: 0x7F060020
            public const int uploadProgress = 2131099680;

            // aapt resource value: 0x7F060028
            public const int userId = 2131099688;

            static Id()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Id()
            {
            }
        }

        public class Layout
        {

            // aapt resource value: 0x7F030000
            public const int ListItem = 2130903040;

            // aapt resource value: 0x7F030001
            public const int loading = 2130903041;

            // aapt resource value: 0x7F030002
            public const int loadingimage = 2130903042;

            // aapt resource value: 0x7F030003
            public const int loadingprogress = 2130903043;

            // aapt resource value: 0x7F030004
            public const int Main = 2130903044;

            // aapt resource value: 0x7F030005
            public const int Page1 = 2130903045;

            // aapt resource value: 0x7F030006
            public const int Page2 = 2130903046;

            // aapt resource value: 0x7F030007
            public const int Page3 = 2130903047;

            static Layout()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Layout()
            {
            }
        }

        public class String
        {

            // aapt resource value: 0x7F040002
            public const int ApplicationName = 2130968578;

            // aapt resource value: 0x7F040001
            public const int Hello = 2130968577;

            // aapt resource value: 0x7F040000
            public const int library_name = 2130968576;

            static String()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private String()
            {
            }
        }

        public class Style
        {

            // aapt resource value: 0x7F050000
            public const int button_text = 2131034112;

            // aapt resource value: 0x7F050001
            public const int button_text_smaller = 2131034113;

            static Style()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Style()
            {
            }
        }

        public class Styleable
        {

            public static int[] ProgressWheel = new int[] {
            2130771968,
            2130771969,
            2130771970,
            2130771971,
            2130771972,
            2130771973,
            2130771974,
            2130771975,
            2130771976,
            2130771977,
            2130771978,
            2130771979};

            // aapt resource value: 3
            public const int ProgressWheel_ahBarColor = 3;

            // aapt resource value: 11
            public const int ProgressWheel_ahBarLength = 11;

            // aapt resource value: 10
            public const int ProgressWheel_ahBarWidth = 10;

            // aapt resource value: 8
            public const int ProgressWheel_ahCircleColor = 8;

            // aapt resource value: 7
            public const int ProgressWheel_ahDelayMillis = 7;

            // aapt resource value: 9
            public const int ProgressWheel_ahRadius = 9;

            // aapt resource value: 4
            public const int ProgressWheel_ahRimColor = 4;

            // aapt resource value: 5
            public const int ProgressWheel_ahRimWidth = 5;

            // aapt resource value: 6
            public const int ProgressWheel_ahSpinSpeed = 6;

            // aapt resource value: 0
            public const int ProgressWheel_ahText = 0;

            // aapt resource value: 1
            public const int ProgressWheel_ahTextColor = 1;

            // aapt resource value: 2
            public const int ProgressWheel_ahTextSize = 2;

            static Styleable()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Styleable()
            {
            }
        }
    }

    public class LocalBarcode
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public Int64 Id { get; set; }
        public string Code { get; set; }
        public DateTime Date { get; set; }
        public bool Sync { get; set; }
        public string Operatore { get; set; }
    }

    public class BarcodeDatabaseHelper : Android.Database.Sqlite.SQLiteOpenHelper
    {
        const string DATABASE_NAME = "Barcode";
        const int DATABASE_VERSION = 3;

        public BarcodeDatabaseHelper(Context context)
            : base(context, DATABASE_NAME, null, DATABASE_VERSION)
        { }

        public override void OnCreate(Android.Database.Sqlite.SQLiteDatabase db)
        {
            db.ExecSQL(@"
                        CREATE TABLE LocalBarcode (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Code ntext NOT NULL,
                        Date datetime NOT NULL,
                        Sync boolean NOT NULL,
                        Operatore ntext NOT NULL
                        )");

        }

        public override void OnUpgrade(
            Android.Database.Sqlite.SQLiteDatabase db, int oldVersion, int newVersion)
        {
            db.ExecSQL("DROP TABLE IF EXISTS LocalBarcode");

            this.OnCreate(db);
        }
    }
    
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field, AllowMultiple = true)]
    public class IdentityAttribute : Attribute
    {
    }

    public class DB
    {
        public static bool InsertOnTable(Object objGen)
        {
            string connectionString = String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3};", Main.Server, Main.UserID, Main.Password, Main.DBName);
            NpgsqlConnection Conn = new NpgsqlConnection(connectionString);
            string sql = "";
            List<object> values = new List<object>();
            bool retVal = false;
            try
            {
                Conn.Open();

                Type type = objGen.GetType();
                PropertyInfo[] prop = type.GetProperties();
                string[] s = type.ToString().Split('.');
                string table = s[1];

                int identityIndex = -1;

                sql = "INSERT INTO \"" + table + "\" (";

                for (int i = 0; i < prop.Length; i++)
                {
                    object[] attr = prop[i].GetCustomAttributes(typeof(IdentityAttribute), true);

                    if (attr.Length > 0)
                        identityIndex = i;
                    else
                    {
                        sql += "\"" + prop[i].Name + "\"";
                        if (i < prop.Length - 1)
                            sql += ",";
                    }
                }

                sql += " ) VALUES (";

                for (int i = 0; i < prop.Length - 1; i++)
                {
                    if (i != identityIndex)
                    {
                        Object valueO = prop[i].GetValue(objGen, null);

                        s = valueO.GetType().ToString().Split('.');

                        if (s[1].Equals("String"))
                        {
                            sql += ":p" + values.Count + ",";
                            values.Add(valueO.ToString());
                        }
                        else if (s[1].Equals("DateTime"))
                        {
                            DateTime date = Convert.ToDateTime(valueO.ToString());
                            sql += ":p" + values.Count + ",";
                            values.Add(date);
                        }
                        else
                          sql += valueO.ToString() + ",";
                    }
                }

                Object value = prop[prop.Length - 1].GetValue(objGen, null);

                s = value.GetType().ToString().Split('.');

                if (s[1].Equals("String"))
                {
                    sql += ":p" + values.Count;
                    values.Add(value.ToString());
                }
                else if (s[1].Equals("DateTime"))
                {
                    DateTime date = Convert.ToDateTime(value.ToString());
                    sql += ":p" + values.Count;
                    values.Add(date);
                }
                else
                    sql += value.ToString();

                string sqlIdentity;
                if (identityIndex >= 0)
                   sqlIdentity = sql + ") RETURNING \"" + prop[identityIndex].Name + "\";";
                else
                    sqlIdentity = sql + ");";
                NpgsqlCommand command = new NpgsqlCommand(sqlIdentity, Conn);
                for (int j = 0; j < values.Count; j++)
                    command.Parameters.AddWithValue(":p" + j, values[j]);
                object newID = command.ExecuteScalar();

                if (identityIndex >= 0)
                    prop[identityIndex].SetValue(objGen, Convert.ChangeType(newID, prop[identityIndex].PropertyType));

                retVal = true;
            }
            catch (NpgsqlException ex)
            {
                if (ex.ErrorCode == 42601)
                {
                    try
                    {
                        NpgsqlCommand command = new NpgsqlCommand(sql + ");", Conn);
                        for (int j = 0; j < values.Count; j++)
                            command.Parameters.AddWithValue(":p" + j, values[j]);
                        command.ExecuteNonQuery();

                        retVal = true;
                    }
                    catch (Exception ex1)
                    {
                        Main.Activity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(Main.Activity, ex1.Message, ToastLength.Short).Show();
                        });
                    }
                }
                else
                {
                    Main.Activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(Main.Activity, ex.Message, ToastLength.Short).Show();
                    });
                }
            }
            finally
            {
                Conn.Close();
            }
            return retVal;
        }

        public static List<T> QueryOnTable<T>(string table, string filter)
        {
            List<T> l = new List<T>();

            Type type = typeof(T);
            
            try
            {
                string connectionString = String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3};", Main.Server, Main.UserID, Main.Password, Main.DBName);
                NpgsqlConnection Conn = new NpgsqlConnection(connectionString);

                string sql = "SELECT * FROM \"" + table + "\" " + filter;

                Conn.Open();
                try
                {
                    NpgsqlCommand command = new NpgsqlCommand(sql, Conn);
                    NpgsqlDataReader DataRead = command.ExecuteReader();

                    while (DataRead.Read())
                    {
                        try
                        {
                            T o = (T)System.Activator.CreateInstance(typeof(T));
                            PropertyInfo[] prop = type.GetProperties();
                            for (int i = 0; i < prop.Length; i++)
                            {
                                try
                                {
                                    int oid = DataRead.GetOrdinal(prop[i].Name);
                                    object v = DataRead.GetValue(oid);

                                    prop[i].SetValue(o, v, null);
                                }
                                catch
                                {
                                }
                            }

                            l.Add(o);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    Conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return l;
        }

        public static List<T> QueryOnTable<T>(string table, string[] paramList, string filter)
        {
            List<T> l = new List<T>();

            try
            {
                Type type = typeof(T);
                PropertyInfo[] prop = type.GetProperties();

                string sqlParam = "SELECT ";

                for (int i = 0; i < paramList.Length - 1; i++)
                {
                    for (int j = 0; j < prop.Length; j++)
                    {
                        if (prop[j].Name == paramList[i])
                        {
                            sqlParam += "\"" + paramList[i] + "\",";
                            break;
                        }
                    }
                }
                for (int j = 0; j < prop.Length; j++)
                {
                    if (prop[j].Name == paramList[paramList.Length - 1])
                    {
                        sqlParam += "\"" + paramList[paramList.Length - 1] + "\"";
                        break;
                    }
                }

                string sql = sqlParam +
                " FROM \"" + table + "\" " + filter;
                string connectionString = String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3};", Main.Server, Main.UserID, Main.Password, Main.DBName);
                NpgsqlConnection Conn = new NpgsqlConnection(connectionString);

                Conn.Open();
                try
                {
                    NpgsqlCommand command = new NpgsqlCommand(sql, Conn);
                    NpgsqlDataReader DataRead = command.ExecuteReader();

                    while (DataRead.Read())
                    {
                        try
                        {

                            T o = (T)System.Activator.CreateInstance(typeof(T));

                            for (int i = 0; i < prop.Length; i++)
                            {
                                try
                                {
                                    int oid = DataRead.GetOrdinal(prop[i].Name);
                                    prop[i].SetValue(o, DataRead.GetValue(oid), null);
                                }
                                catch
                                {
                                }
                            }

                            l.Add(o);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    Conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return l;
        }

        public static List<T> QueryOnTable<T>(string table, string filter, params object[] values)
        {
            List<T> l = new List<T>();

            Type type = typeof(T);

            try
            {
                string sql = "SELECT * FROM \"" + table + "\" " + filter;
                string connectionString = String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3};", Main.Server, Main.UserID, Main.Password, Main.DBName);
                NpgsqlConnection Conn = new NpgsqlConnection(connectionString);

                Conn.Open();
                try
                {
                    NpgsqlCommand command = new NpgsqlCommand(sql, Conn);
                    MatchCollection matches = Regex.Matches(filter, @"\:\w*\b", RegexOptions.IgnoreCase);
                    for (int i = 0; i < matches.Count && i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue(matches[i].Value, values[i]);
                    }

                    NpgsqlDataReader DataRead = command.ExecuteReader();

                    while (DataRead.Read())
                    {
                        try
                        {
                            T o = (T)System.Activator.CreateInstance(typeof(T));
                            PropertyInfo[] prop = type.GetProperties();
                            for (int i = 0; i < prop.Length; i++)
                            {
                                try
                                {
                                    int oid = DataRead.GetOrdinal(prop[i].Name);
                                    object v = DataRead.GetValue(oid);

                                    prop[i].SetValue(o, v, null);
                                }
                                catch
                                {
                                }
                            }

                            l.Add(o);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    Conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return l;
        }
    }

public class Barcode
    {

        public Barcode()
        {
            OPERATORE = "";
            DATA = DateTime.Now;
            RULLINO = 0;
            CONTATORE = 0;
            BARCODE = "";
        }

        #region Properties

        [Identity]
        public Int64 ID { get; set; }
        public string BARCODE { get; set; }
        public string OPERATORE { get; set; }
        public DateTime DATA { get; set; }
        public int RULLINO { get; set; }
        public int CONTATORE { get; set; }

        #endregion
    }
}
