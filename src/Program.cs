/*
 * Configures log4net from the application config and creates the storage folder before FormMain
 * needs it. It then runs FormMain on the STA main thread until the form closes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using log4net.Config;
using SignageWin.Persistences;

namespace SignageWin
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			XmlConfigurator.Configure();
			// DBファイルはこのフォルダに作成される
			Directory.CreateDirectory( Storage.SignageExeRoot );

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault( false );
			Application.Run( new FormMain() );
		}
	}
}
