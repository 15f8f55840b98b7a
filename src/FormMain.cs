/*
 * Hosts the signage page in a WebBrowser and shapes the window around it. The constructor
 * publishes the form as Instance and watches display changes. Load navigates to the local index
 * page and exposes Facade to its scripts. It then migrates the SQLite database, seeds it when it
 * has no Content rows, and sizes the form. Each completed document is zoomed to fit, and the first
 * one also subclasses the browser's inner window so WindowProc can drop WM_GESTURE. User close
 * requests are cancelled and handed to the page's app.closeApplicationWindow.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using log4net;
using System.Configuration;
using System.Data.SQLite;
using System.IO;

using SignageWin.BrowserInterface;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;

namespace SignageWin
{
	[ComVisible( true )]
	public partial class FormMain : Form
	{
		private static readonly ILog logger = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Created in Load and set as ObjectForScripting, so page scripts call into it.
		/// </summary>
		private Facade facade;

		public static Form Instance { get; set; }

		[DllImport( "user32.dll", EntryPoint = "FindWindowExA" )]
		private static extern IntPtr FindWindowEx( IntPtr hwnd, IntPtr hWnd2,
												   string lpsz1, string lpsz2 );

		// メンバ
		private static IntPtr GWL_WNDPROC = ( IntPtr )( -4 );
		private static IntPtr WM_GESTURE = ( IntPtr )( 0x0119 );

		[DllImport( "user32.dll", EntryPoint = "GetWindowLongA" )]
		static extern IntPtr GetWindowLong( IntPtr hwnd, IntPtr nIndex );
		[DllImport( "user32.dll", EntryPoint = "SetWindowLongA" )]
		static extern IntPtr SetWindowLong( IntPtr hwnd, IntPtr nIndex, IntPtr dwNewLong );
		[DllImport( "user32.dll", EntryPoint = "SetWindowLongA" )]
		static extern IntPtr SetWindowLong( IntPtr hwnd, IntPtr nIndex, WindowProcDelegate dwNewLong );
		[DllImport( "user32.dll", EntryPoint = "CallWindowProcA" )]
		static extern IntPtr CallWindowProc( IntPtr lpPrevWndFunc,
													IntPtr hwnd, IntPtr msg, IntPtr wParam, IntPtr lParam );
		public delegate IntPtr WindowProcDelegate( IntPtr hwnd, IntPtr msg, IntPtr wParam, IntPtr lParam );
		/// <summary>
		/// Previous window procedure returned by SetWindowLong; WindowProc forwards every message
		/// it doesn't drop to it.
		/// </summary>
		public IntPtr m_wndprcNext;
		/// <summary>
		/// Held in a field for the form's lifetime because native code keeps a pointer to it after
		/// SetWindowLong; a delegate reachable only from a local could be garbage-collected while
		/// still in use.
		/// </summary>
		WindowProcDelegate winProc = null;

		private double gZoom = 1;
		/// <summary>
		/// Makes DocumentCompleted hook the browser window only on its first fully loaded,
		/// non-blank document.
		/// </summary>
		private bool isFirst = true;
		/// <summary>
		/// -1 marks that no browser window has been hooked.
		/// </summary>
		private IntPtr targethandle = ( IntPtr )( -1 );

		private Rectangle currentScreenBound;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FormMain()
		{
			logger.Info( "Start SignageWin" );
			WebBrowserVersionController.RegistKey();

			InitializeComponent();
			Instance = this;

			SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingChanged;

			winProc = new WindowProcDelegate( this.WindowProc );

			// Bounds of the screen holding point (0,0); SystemEvents_DisplaySettingChanged
			// compares against them to skip notifications that leave the size unchanged.
			currentScreenBound = Screen.GetBounds( new Point( 0, 0 ) );
		}

		private void SystemEvents_DisplaySettingChanged( object sender, EventArgs e )
		{
			var newScreenBound = Screen.GetBounds( new Point( 0, 0 ) );

			if ( !currentScreenBound.Equals( newScreenBound ) )
			{
				currentScreenBound = newScreenBound;
				// Full screen bounds are used here, while Resize fits to the working area without
				// the taskbar.
				FormFitToDisplay( currentScreenBound.Width, currentScreenBound.Height );
			}
		}

		private void FormMain_Load( object sender, EventArgs e )
		{
			var indexUrl = Path.Combine( Storage.ContentInstallRootPath, "html", "index.html" );
			logger.InfoFormat( "Navigate URL : {0}", indexUrl );

			this.webBrowser1.Navigate( indexUrl );

			this.facade = new Facade( this.webBrowser1 );
			this.webBrowser1.ObjectForScripting = this.facade;

			// DBをマイグレーション
			var connectinStringBuilder = new SQLiteConnectionStringBuilder( ConfigurationManager.ConnectionStrings[ "SignageContext" ].ConnectionString );
			var databaseFile = connectinStringBuilder.DataSource;
			// The DataSource from the SignageContext connection string is resolved against the
			// executable's root.
			var dbPath = Path.Combine( Storage.SignageExeRoot, databaseFile );

			int targetVersion;
			// A missing or non-numeric DbSchemaVersion setting falls back to the version compiled
			// into SignageContext.
			if ( !Int32.TryParse( ConfigurationManager.AppSettings[ "DbSchemaVersion" ], out targetVersion ) )
			{
				targetVersion = SignageContext.DbSchemaVersion;
			}

			var migrator = new Migration( _force: true );
			migrator.Execute( filePath: dbPath, Targetversion: targetVersion );

			// DBに一件もコンテンツ情報がないなら，初期データをインサート
			var factory = new RegContentFactory();
			var repogitoryContent = factory.CreateRepository( typeof( Content ) ) as IRepository<Content>;
			// Seeding happens only when the Content table is empty, so restarts keep existing
			// content.
			if ( repogitoryContent.Count() == 0 )
			{
				InitialData.Insert( factory, 0 );
				InitialData.Deploy( 0 );
			}

			// Sizing runs last, against the working area of the screen holding the form.
			FormFitToDisplay();
		}

		private void webBrowser1_PreviewKeyDown( object sender, PreviewKeyDownEventArgs e )
		{
			// F5ボタンを押下してもリロードされないようにする。
			if ( e.KeyCode == Keys.F5 )
			{
				e.IsInputKey = true;
			}
		}

		private void FormMain_FormClosing( object sender, FormClosingEventArgs e )
		{
			if ( e.CloseReason == CloseReason.UserClosing )
			{
				// Only user-initiated closes are held back so the page decides when to close;
				// other close reasons pass through.
				e.Cancel = true;   //フォームを閉じるキャンセル

				// フォームを閉じる指示をJavaScriptへ送信
				var script = new JavaScript( this.webBrowser1 );
				script.Invoke( method: "app.closeApplicationWindow" );
			}
		}

		private void FormMain_Resize( object sender, EventArgs e )
		{
			FormFitToDisplay();
		}

		// タスクバーを除く画面にフィットするようにフォーム倍率を設定する
		private void FormFitToDisplay()
		{
			var h = Screen.GetWorkingArea( this ).Height;
			var w = Screen.GetWorkingArea( this ).Width;

			FormFitToDisplay( w, h );
			return;
		}

		// 特定サイズの画面にフィットするようにフォーム倍率を設定する
		private void FormFitToDisplay( int w, int h )
		{
			var basew = 1360; // ブラウザ表示域含む幅
			var baseh = 730;  // ブラウザ表示域含む高さ

			// Shrinks only when the base size doesn't fit. For example, 1280x720 gives r1 =
			// 1280/1360 ≈ 0.941 and height (int)(730*0.941) = 687 ≤ 720, so Size becomes 1280x687.
			// Larger screens leave the size untouched.
			if ( basew > w || baseh > h )
			{
				// 横幅をリサイズ。
				double r1 = ( double )w / ( double )basew;
				int resizeHeight = ( int )( baseh * r1 );

				if ( resizeHeight <= h )
				{
					Size = new Size( w, resizeHeight );  // autoscaleがフォームサイズを調整
				}
				else {
					// 縦幅をリサイズ
					r1 = ( double )h / ( double )baseh;
					int resizeWidth = ( int )( basew * r1 );

					Size = new Size( resizeWidth, h );  // autoscaleがフォームサイズを調整
				}

				// Pins the shrunk form to the top-left corner instead of the designer's
				// CenterScreen placement.
				this.StartPosition = FormStartPosition.Manual;
				this.Left = 0;
				this.Top = 0;

				gZoom = r1;
			}
		}

		//コントロール初期化の時に縮尺をかける
		//多言語化が反映された後にコントロールのサイズをかける
		private void webBrowser1_DocumentCompleted( object sender, WebBrowserDocumentCompletedEventArgs e )
		{
			if ( webBrowser1.ReadyState != WebBrowserReadyState.Complete )
			{
				return;
			}

			if ( e.Url.AbsolutePath == "about:blank" )
			{
				return;
			}

			int w = webBrowser1.Size.Width;
			int h = webBrowser1.Size.Height;

			int basew = 1344; // 基準となるブラウザのサイズ
			int baseh = 692;  // 基準となるブラウザのサイズ

			// For example, a 1024x768 browser gives r1 = 1024/1344 ≈ 0.762 and height 527 ≤ 768,
			// so the width ratio is kept. The control becomes 780x585 and the body zoom 76%.
			if ( w < basew || h < baseh )
			{
				// 横幅をリサイズ。
				double r1 = ( double )w / ( double )basew;
				int resizeHeight = ( int )( baseh * r1 );

				if ( resizeHeight > h )
				{
					// 縦幅をリサイズ
					double r2 = ( double )h / ( double )baseh;
					r1 = r2;
				}

				//ブラウザのサイズ変更
				webBrowser1.Size = new Size( ( int )( w * r1 ), ( int )( h * r1 ) );

				//htmlのBodyタグのStyleにZoom値入れて、htmlの要素の大きさを縮尺
				if ( webBrowser1.Document.Body.Style != "-ms-zoom: " + ( ( int )( r1 * 100 ) ).ToString() + "%;" )
				{
					webBrowser1.Document.Body.Style = "Zoom:" + ( ( int )( r1 * 100 ) ).ToString() + "%";
				}
			}

			if ( isFirst )
			{
				// Walks the WebBrowser's child windows by class name down to its innermost
				// Internet Explorer_Server window; any missing level leaves targethandle
				// non-positive.
				IntPtr hw1 = FindWindowEx( webBrowser1.Handle, IntPtr.Zero, "Shell Embedding", "" );
				IntPtr hw2 = FindWindowEx( hw1, IntPtr.Zero, "Shell DocObject View", "" );
				targethandle = FindWindowEx( hw2, IntPtr.Zero, "internet Explorer_Server", "" );

				if ( ( int )targethandle > 0 )
				{
					// Installs winProc and keeps the old procedure for chaining.
					m_wndprcNext = SetWindowLong( targethandle, GWL_WNDPROC, winProc );
				}
				else {
					targethandle = ( IntPtr )( -1 );
				}

				isFirst = false;
			}
		}

		private IntPtr WindowProc( IntPtr hwnd, IntPtr msg, IntPtr wParam, IntPtr lParam )
		{
			// 右クリックで戻る・進むを繰り返し押下すると誤動作する問題への対処
			if ( msg == WM_GESTURE ) return ( IntPtr )0;

			// All other messages go on to the browser's original procedure, so its normal handling
			// is kept.
			return CallWindowProc( m_wndprcNext, hwnd, msg, wParam, lParam );
		}
	}
}
