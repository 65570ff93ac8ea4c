using System;
using Microsoft.SharePoint;

namespace Tools.Sharepoint.Spome
{
	public class WebConnector
	{



		/// <summary>
		/// The site is disposed when the using block ends, but the returned web is still open and
		/// must be disposed by the caller.
		/// </summary>
		public static SPWeb Connect(string url)
		{
			SPWeb web;
			try
			{
				Console.WriteLine("Opening site '{0}'...", url);
				using (SPSite site = new SPSite(url))
				{
					Console.WriteLine("Site opened!");
					Console.WriteLine("Opening web...");
					web = site.OpenWeb();
					Console.WriteLine("Web opened!");
				}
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
