using System;
using Microsoft.SharePoint;

namespace Tools.Sharepoint.Spome
{
	public class WebConnector
	{



		/// <summary>
		/// The site is left open, because disposing it would close the web opened from it too; the
		/// returned web and its site stay open for as long as the caller uses the web.
		/// </summary>
		public static SPWeb Connect(string url)
		{
			SPWeb web;
			try
			{
				Console.WriteLine("Opening site '{0}'...", url);
				SPSite site = new SPSite(url);
				Console.WriteLine("Site opened!");
				Console.WriteLine("Opening web...");
				web = site.OpenWeb();
				Console.WriteLine("Web opened!");
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
				throw (new Exception(" Unable to open Web. Please Check url."));
			}

			return web;
		}
	}
}
