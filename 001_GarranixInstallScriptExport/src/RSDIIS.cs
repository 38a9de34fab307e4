/*
 * Exposes IIS setup to COM callers through one class whose public methods drive a single GalraFen
 * instance created in the constructor. Most public methods wrap their body in
 * ExceptionHander.Catch, run incoming strings through FilterNull and cast integer arguments to the
 * wrapper's enum types, then return a bool, string or array. The StoreCenter install methods
 * follow a fixed order: create the pool, request the default site, add applications, bind the
 * HTTPS certificate, add the SSL-only applications, refresh, then set SSL, keep-alive and cache
 * options and read them back for the log. The uninstall methods clear and remove the pool before
 * removing virtual directories and, for StoreCenter, the port 8131 site. ConfigureWebServer and
 * ConfigureIISSecurity add extensions, the SQL MIME type, WebDAV and per-path IP rules, and
 * ConfigureIISSecurity then restarts IIS.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Garranix.Classes;
using Garranix.Classes.IIS.Wrapper.Interfaces;
using Garranix.Classes.IIS.Wrapper;

namespace Garranix.InstallScript.Export
{
	/// <summary>
	/// Marked visible to COM, so the public methods take plain ints and strings where the wrapper
	/// uses enums and flags, and convert them before each call.
	/// </summary>
	[ComVisible(true)]
	public class RSDIIS : IRSDIIS
	{
		/// <summary>
		/// The single wrapper shared by the IIS methods. It is assigned only in the constructor, so
		/// it stays null when GalraFen construction does not complete, and IsIISInstalled then
		/// reports false.
		/// </summary>
		private GalraFen _galraFen;

		public RSDIIS()
		{
			// Construction runs inside ExceptionHander.Catch. If the GalraFen constructor throws,
			// the assignment never happens and the field keeps its default null.
			ExceptionHander.Catch(() => { _galraFen = new GalraFen(); });
		}

		public bool SetIPSecurityAllowOnlyLan(string sPath)
		{
			return ExceptionHander.Catch(() =>
			{
				// The path is cut at its first NUL before use, and the rule set is fixed by the
				// method rather than chosen by the caller.
				FilterNull(ref sPath);
				return _galraFen.SetIPSecurity(sPath, RuleSet.AllowOnlyLan);
			});
		}

		public bool SetIPSecurityAllowWan(string sPath)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sPath);
				return _galraFen.SetIPSecurity(sPath, RuleSet.AllowWan);
			});
		}

		public bool IsIISInstalled()
		{
			// Reports only whether the constructor created the wrapper. No IIS query is made here.
			return _galraFen != null;
		}

		public bool ConfigureWebServer()
		{
			return ExceptionHander.Catch(() =>
			{
				// ASP.NET 4.0 is registered first, before the restriction list is read and logged.
				_galraFen.InstallASPNET40InIIS();

				// LogLines returns the number of ISAPI/CGI restriction entries, or 0 for a null
				// list. Any nonzero count is taken to mean restrictions are supported. For
				// example, two entries give 2 > 0, so EnableExtentions runs.
				bool extentionsRestrictionsSupported = LogLines("Extentions", _galraFen.GetIsapiCgiRestrictions()) > 0;
				LogWebsiteLayout();

				if (extentionsRestrictionsSupported)
				{
					EnableExtentions();
				}
				else
				{
					TheLog.WriteLine("Extention Restrictions not supported.");
				}

				// Only a true result from AddMimeType produces the log line. A false result is not
				// treated as an error.
				if (_galraFen.AddMimeType(".sql", "application/octet-stream"))
				{
					TheLog.WriteLine("Added SQL Mime Type");
				}

				var defaultWebSite = _galraFen.GetDefaultWebSite();
				// Calls the one-argument overload below, which catches its own failures and
				// returns false. That result is ignored, so ConfigureWebServer still returns true
				// when WebDAV is unsupported.
				SetWebDAVAuthoring(defaultWebSite);

				return true;
			});
		}

		private void LogWebsiteLayout()
		{
			TheLog.WriteLine("Website Layout");
			TheLog.WriteLine("------------------");
			// Writes one "id: name" line per site, under a header, so the install log records
			// every site present at this point.
			foreach (KeyValuePair<long, string> webSite in _galraFen.GetWebSiteNamesIds())
			{
				TheLog.WriteLine("{0}: {1}", webSite.Key, webSite.Value);
			}
		}

		public bool ConfigureIISSecurity()
		{
			return ExceptionHander.Catch(() =>
			{
				// The default site name is lowercased before paths are built. The "Garranix Web
				// Site" path further down is used as written.
				string defaultWebsite = _galraFen.GetDefaultWebSite().ToLower();
				// OSC_Web and StoreFinance get the LAN-only rule set, and every other path listed
				// here gets the WAN rule set. The bool each call returns is not checked.
				_galraFen.SetIPSecurity(defaultWebsite + "/OSC_Web/", RuleSet.AllowOnlyLan);
				_galraFen.SetIPSecurity(defaultWebsite + "/StoreFinance/", RuleSet.AllowOnlyLan);
				_galraFen.SetIPSecurity(defaultWebsite + "/OSCUpload", RuleSet.AllowWan);
				_galraFen.SetIPSecurity(defaultWebsite + "/OSC_DC/", RuleSet.AllowWan);
				_galraFen.SetIPSecurity(defaultWebsite + "/WcfServiceQuery/", RuleSet.AllowWan);
				_galraFen.SetIPSecurity(defaultWebsite + "/Storecenter/", RuleSet.AllowWan);
				_galraFen.SetIPSecurity(defaultWebsite + "/ACAWcfPublicInterfaceSC/", RuleSet.AllowWan);
				_galraFen.SetIPSecurity(defaultWebsite + "/Garranix/", RuleSet.AllowWan);
				_galraFen.SetIPSecurity("Garranix Web Site/Garranix/", RuleSet.AllowWan);
				// IIS is restarted after all rules are written. The RestartIIS result is ignored,
				// and this method returns true.
				RestartIIS();
				return true;
			});
		}

		public bool SupportsAnonymousWebDAV()
		{
			return ExceptionHander.Catch(() => _galraFen.SupportsAnonymousWebDAV());
		}

		public bool RestartIIS()
		{
			return ExceptionHander.Catch(() =>
			{
				TheLog.WriteLine("Stopping IIS");
				// Stops the IIS Admin service, with /Y answering yes to stopping dependent
				// services. It waits for NET to exit before iisreset starts.
				ProcessStartInfo startInfo = new ProcessStartInfo("NET", "STOP IISADMIN /Y");
				startInfo.CreateNoWindow = true;
				// UseShellExecute must be false for CreateNoWindow to take effect, so neither
				// command opens a console window.
				startInfo.UseShellExecute = false;
				using (Process proc = Process.Start(startInfo))
					proc.WaitForExit();

				TheLog.WriteLine("Starting IIS");
				// iisreset then brings the services back. Neither exit code is read, and the
				// method returns true once both processes have exited.
				startInfo = new ProcessStartInfo("iisreset");
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				using (Process proc2 = Process.Start(startInfo))
					proc2.WaitForExit();

				return true;
			});
		}

		public bool UninstallSCWebSite()
		{
			return ExceptionHander.Catch(() =>
			{
				TheLog.WriteLine("Removing old website");
				TheLog.WriteLine("----------------------");

				// The pool is cleared before its removal is attempted. Each removal below goes
				// through Retry.OnResultOrEx.
				_galraFen.ClearAppPool("StoreCenter");
				Retry.OnResultOrEx(() => _galraFen.RemoveAppPool("StoreCenter"));

				string sDefaultSite = _galraFen.GetDefaultWebSite();
				// Paths are removed with the same spelling used at install, some with a trailing
				// slash and some without. Garranix is removed from both the default site and the
				// port 8131 site.
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/OSCUpload"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/OSC_DC/"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/OSC_Web/"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/WcfServiceQuery/"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/ACAWcfPublicInterfaceSC/"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/Storecenter/"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/Garranix"));
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory("Garranix Web Site/Garranix"));

				// Teardown our own custom site.
				foreach (string webSite in _galraFen.GetWebSiteNameByPort(8131))
				{
					// Every site bound to port 8131 is removed by name, so the site the install
					// methods create there is found through its port. Each lambda captures that
					// iteration's webSite, because C# foreach variables are per-iteration.
					Retry.OnResultOrEx(() => _galraFen.RemoveWebSite(webSite));
				}

				// Refresh runs once, after all removals.
				_galraFen.Refresh();
				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();
				return true;
			});
		}

		public bool InstallSCFWebSite()
		{
			return ExceptionHander.Catch(() =>
			{
				// Declared outside the inner block so it can be logged after the block's locals,
				// including defaultWebSite, go out of scope.
				bool wcfServiceQueryKeepAlive;
				{
					TheLog.WriteLine("Installing New Website");
					TheLog.WriteLine("----------------------");

					string defaultWebSite = _galraFen.GetDefaultWebSite();

					// A null default site stops the install with an exception before any pool or
					// application is created.
					if (defaultWebSite == null)
					{
						throw new Exception("No Default Site");
					}

					// The StoreCenter pool is created first because every application below is
					// assigned to it.
					Retry.OnResultOrEx(() => _galraFen.CreateAppPool("StoreCenter", AppPoolIdentity.ApplicationPoolIdentity, ManagedPipelineMode.Integrated, "4.0"));
					// The default site is requested under its own name on C:\inetpub\wwwroot\,
					// with DefaultAppPool, runtime 2.0 and a *:80: http binding, before
					// applications are added beneath it.
					Retry.OnResultOrEx(() => _galraFen.CreateWebSite(defaultWebSite, @"C:\inetpub\wwwroot\", "DefaultAppPool", "2.0", new ServerBinding("*:80:", "http", true)));

					// OSCUpload is the only application here that adds Basic to Anonymous
					// authentication and grants write access instead of script access.
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSCUpload",
						defaultWebSite + "/OSCUpload",
						@"C:\inetpub\OSCUpload",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous | AuthFlags.Basic,
						AccessFlags.AccessRead | AccessFlags.AccessWrite));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSC_DC",
						defaultWebSite + "/OSC_DC",
						@"C:\inetpub\wwwroot\OSC_DC",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSC_Web",
						defaultWebSite + "/OSC_Web",
						@"C:\inetpub\wwwroot\OSC_Web",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("WcfServiceQuery",
						defaultWebSite + "/WcfServiceQuery",
						@"C:\osc\WcfServiceQuery",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					// The HTTPS binding is created before Storecenter and Garranix are added.
					// Those two are later set to require SSL.
					InstallSSLCertificates(defaultWebSite);

					// Storecenter maps to the same OSC_Web folder as the OSC_Web application, so
					// one folder is served under two application paths.
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Storecenter",
						defaultWebSite + "/Storecenter",
						@"C:\inetpub\wwwroot\OSC_Web",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					// This Garranix application under the default site points at the wwwroot8131
					// folder that the port 8131 site's Garranix application also uses.
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Garranix",
						defaultWebSite + "/Garranix",
						@"C:\inetpub\wwwroot8131\Garranix",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					_galraFen.Refresh();

					// SSL is required only for Storecenter and Garranix. The flags are set after
					// the Refresh that follows those applications' creation.
					Retry.OnResultOrEx(() => _galraFen.SetSSLAccess(defaultWebSite + "/Storecenter/", AccessSSLFlagsEnum.Ssl));
					// Requires SSL
					Retry.OnResultOrEx(() => _galraFen.SetSSLAccess(defaultWebSite + "/Garranix/", AccessSSLFlagsEnum.Ssl));
					// Requires SSL
					_galraFen.Refresh();
					_galraFen.SetAllowKeepAlive(defaultWebSite + "/WcfServiceQuery/", false); // TURN THIS OFF AS ITS A CAUSE OF SOCKET LEAKS!!!! 11.2007
					// Keep-alive is read back after being set, so the log line reports the stored
					// value rather than the requested one.
					wcfServiceQueryKeepAlive = _galraFen.GetAllowKeepAlive(defaultWebSite + "/WcfServiceQuery/");
				}
				TheLog.WriteLine("WcfServiceQuery Keep-Alive set to " + (wcfServiceQueryKeepAlive? "True" : "False"));

				// The Garranix site on port 8131 needs multiple-site support. Without it, only the
				// /Garranix application under the default site exists.
				if (_galraFen.SupportsMultipleWebSites)
				{
					// The separate site uses C:\inetpub\wwwroot8131, the StoreCenter pool and a
					// *:8131: binding, which is the port UninstallSCWebSite searches for.
					Retry.OnResultOrEx(() => _galraFen.CreateWebSite(
											"Garranix Web Site",
											@"C:\inetpub\wwwroot8131",
											"StoreCenter",
											"4.0",
											new ServerBinding("*:8131:", "http", true)));
					// Garranix is then added under the new site, with the site name rather than
					// the default site as the path prefix.
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Garranix",
						"Garranix Web Site/Garranix",
						@"C:\inetpub\wwwroot8131\Garranix",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));
				}
				else
				{
					TheLog.WriteLine("No Multiple Website support, not deploying Garranix site.");
				}

				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();

				return true;
			});
		}

		public bool UninstallStoreFinanceWebSite()
		{
			return ExceptionHander.Catch(() =>
			{
				TheLog.WriteLine("Removing old website");
				TheLog.WriteLine("----------------------");

				// Same order as the StoreCenter uninstall: clear the pool, remove it, remove the
				// single StoreFinance directory, then refresh.
				_galraFen.ClearAppPool("StoreFinance");
				Retry.OnResultOrEx(() => _galraFen.RemoveAppPool("StoreFinance"));

				string sDefaultSite = _galraFen.GetDefaultWebSite();
				Retry.OnResultOrEx(() => _galraFen.RemoveVirtualDirectory(sDefaultSite + "/StoreFinance/"));

				_galraFen.Refresh();
				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();
				return true;
			});
		}

		public bool InstallStoreFinanceWebSite()
		{
			return ExceptionHander.Catch(() =>
			{
				TheLog.WriteLine("Installing New Website");
				TheLog.WriteLine("----------------------");

				string defaultWebSite = _galraFen.GetDefaultWebSite();

				if (defaultWebSite == null)
				{
					throw new Exception("No Default Site");
				}

				// StoreFinance gets its own pool rather than sharing StoreCenter.
				Retry.OnResultOrEx(() => _galraFen.CreateAppPool("StoreFinance", AppPoolIdentity.ApplicationPoolIdentity, ManagedPipelineMode.Integrated, "4.0"));
				Retry.OnResultOrEx(() => _galraFen.CreateWebSite(defaultWebSite, @"C:\inetpub\wwwroot\", "DefaultAppPool", "2.0", new ServerBinding("*:80:", "http", true)));

				Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("StoreFinance",
						defaultWebSite + "/StoreFinance",
						@"C:\inetpub\wwwroot\StoreFinance",
						"StoreFinance",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

				_galraFen.Refresh();

				// 86400 seconds is one day. The value is read back after being set, and the stored
				// figure goes to the log.
				_galraFen.SetCacheControlMaxAge(defaultWebSite + "/StoreFinance/", 86400);
				double storeFinanceCacheCtrlMaxAge = _galraFen.GetCacheControlMaxAge(defaultWebSite + "/StoreFinance/");
				TheLog.WriteLine("StoreFinance CacheControl MaxAge set to " + storeFinanceCacheCtrlMaxAge);


				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();
				return true;
			});
		}

		public bool InstallSCWebSite()
		{
			return ExceptionHander.Catch(() =>
			{
				// All three are declared outside the inner block so the values read back inside it
				// can be logged after it.
				double oscWebCacheCtrlMaxAge;
				double rsdWebCacheCtrlMaxAge;
				bool wcfServiceQueryKeepAlive;
				{
					TheLog.WriteLine("Installing New Website");
					TheLog.WriteLine("----------------------");

					string defaultWebSite = _galraFen.GetDefaultWebSite();

					if (defaultWebSite == null)
					{
						throw new Exception("No Default Site");
					}

					// Repeats the InstallSCFWebSite steps, and adds the ACAWcfPublicInterfaceSC
					// application and one-day cache settings for OSC_Web and Garranix.
					Retry.OnResultOrEx(() => _galraFen.CreateAppPool("StoreCenter", AppPoolIdentity.ApplicationPoolIdentity, ManagedPipelineMode.Integrated, "4.0"));
					Retry.OnResultOrEx(() => _galraFen.CreateWebSite(defaultWebSite, @"C:\inetpub\wwwroot\", "DefaultAppPool", "2.0", new ServerBinding("*:80:", "http", true)));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSCUpload",
						defaultWebSite + "/OSCUpload",
						@"C:\inetpub\OSCUpload",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous | AuthFlags.Basic,
						AccessFlags.AccessRead | AccessFlags.AccessWrite));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSC_DC",
						defaultWebSite + "/OSC_DC",
						@"C:\inetpub\wwwroot\OSC_DC",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("OSC_Web",
						defaultWebSite + "/OSC_Web",
						@"C:\inetpub\wwwroot\OSC_Web",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("WcfServiceQuery",
						defaultWebSite + "/WcfServiceQuery",
						@"C:\osc\WcfServiceQuery",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					// ACAWcfPublicInterfaceSC lives under C:\osc like WcfServiceQuery.
					// UninstallSCWebSite removes it, while InstallSCFWebSite never creates it.
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("ACAWcfPublicInterfaceSC",
						defaultWebSite + "/ACAWcfPublicInterfaceSC",
						@"C:\osc\ACAWcfPublicInterfaceSC",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					// The certificate is bound at the same point in the sequence as in
					// InstallSCFWebSite, between WcfServiceQuery and Storecenter.
					InstallSSLCertificates(defaultWebSite);

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Storecenter",
						defaultWebSite + "/Storecenter",
						@"C:\inetpub\wwwroot\OSC_Web",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Garranix",
						defaultWebSite + "/Garranix",
						@"C:\inetpub\wwwroot8131\Garranix",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));

					_galraFen.Refresh();

					Retry.OnResultOrEx(() => _galraFen.SetSSLAccess(defaultWebSite + "/Storecenter/", AccessSSLFlagsEnum.Ssl));
					Retry.OnResultOrEx(() => _galraFen.SetSSLAccess(defaultWebSite + "/Garranix/", AccessSSLFlagsEnum.Ssl)); // Requires SSL

					_galraFen.Refresh();
					_galraFen.SetAllowKeepAlive(defaultWebSite + "/WcfServiceQuery/", false); // TURN THIS OFF AS ITS A CAUSE OF SOCKET LEAKS!!!! 11.2007

					// Cache max age is set for both paths here, but read back only after the next
					// Refresh.
					_galraFen.SetCacheControlMaxAge(defaultWebSite + "/OSC_Web/", 86400);
					_galraFen.SetCacheControlMaxAge(defaultWebSite + "/Garranix/", 86400);

					_galraFen.Refresh();
					oscWebCacheCtrlMaxAge = _galraFen.GetCacheControlMaxAge(defaultWebSite + "/OSC_Web/");
					rsdWebCacheCtrlMaxAge = _galraFen.GetCacheControlMaxAge(defaultWebSite + "/Garranix/");
					wcfServiceQueryKeepAlive = _galraFen.GetAllowKeepAlive(defaultWebSite + "/WcfServiceQuery/");
				}
				TheLog.WriteLine("OSC_Web CacheControl MaxAge set to " + oscWebCacheCtrlMaxAge);
				TheLog.WriteLine("Garranix CacheControl MaxAge set to " + rsdWebCacheCtrlMaxAge);
				TheLog.WriteLine("WcfServiceQuery Keep-Alive set to " + (wcfServiceQueryKeepAlive ? "True" : "False"));

				if (_galraFen.SupportsMultipleWebSites)
				{
					Retry.OnResultOrEx(() => _galraFen.CreateWebSite(
											"Garranix Web Site",
											@"C:\inetpub\wwwroot8131",
											"StoreCenter",
											"4.0",
											new ServerBinding("*:8131:", "http", true)));
					Retry.OnResultOrEx(() =>
					_galraFen.CreateApplication("Garranix",
						"Garranix Web Site/Garranix",
						@"C:\inetpub\wwwroot8131\Garranix",
						"StoreCenter",
						"4.0",
						AuthFlags.Anonymous,
						AccessFlags.AccessRead | AccessFlags.AccessScript));
					// This Refresh follows the new application's creation and comes before its
					// cache value is set.
					_galraFen.Refresh();

					// The port 8131 copy of Garranix gets the same one-day cache. The log line
					// repeats with this site's value.
					_galraFen.SetCacheControlMaxAge("Garranix Web Site/Garranix/", 86400);

					rsdWebCacheCtrlMaxAge = _galraFen.GetCacheControlMaxAge("Garranix Web Site/Garranix/");
					TheLog.WriteLine("Garranix CacheControl MaxAge set to " + rsdWebCacheCtrlMaxAge);
				}
				else
				{
					TheLog.WriteLine("No Multiple Website support, not deploying Garranix site.");
				}

				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();

				return true;
			});
		}

		/// <summary>
		/// Looks up a certificate by a fixed thumbprint in the local machine store and binds it to
		/// port 443 of the given site. When no matching valid certificate is found, nothing is
		/// bound and no error is raised.
		/// </summary>
		private void InstallSSLCertificates(string defaultWebSite)
		{
			List<int> servingWebsitePorts = _galraFen.GetWebsitePorts(defaultWebSite).ToList();

			bool sslAlreadySetup = servingWebsitePorts.Contains(443);
			// A non-empty hash on port 443 with an empty host name counts as an existing binding,
			// and then the host-less 443 binding is not added again.
			byte[] certHash = _galraFen.GetWebsiteCertificateHash(defaultWebSite, 443, String.Empty);
			bool certAlreadyExists = certHash != null && certHash.Length>0;

			// Version 6 with a minor below 2 selects the "My" store, and every other version keeps
			// "WebHosting". For example, 6.1 gives Minor 1 < 2, so "My", while 6.2 and 10.0 keep
			// "WebHosting".
			OperatingSystem os = Environment.OSVersion;
			string storeName = "WebHosting";
			if(os.Version.Major == 6 && os.Version.Minor < 2)		// Windows 2008 doesn't require store name check
			{	// Windows 7/Vista
				storeName = "My";
			}

			var store = new X509Store(storeName, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			// Find certificate by thumbprint (~40 char hex string) - Ignore invalid/expired certs
			X509Certificate2Collection colCert = store.Certificates.Find(X509FindType.FindByThumbprint, "30c7079352f4fe67a50a51cccf96cc3b2fe43cb5",true);

			// Only the search needs the open store. The bindings below use the hash taken from the
			// returned collection.
			store.Close();

			if (colCert.Count >= 1)
			{
				// When more than one certificate matches, the first is used.
				var certificate = colCert[0];

				if(!certAlreadyExists)
					_galraFen.AddWebsiteBinding(defaultWebSite, null, false, 443, "https", certificate.GetCertHash(), storeName);

				// The two host-name bindings are added only when the wrapper reports SNI support,
				// and they are attempted whether or not the host-less binding already existed.
				if (_galraFen.SupportsSNI)
				{
					// Add bindings localhost:443 (If not already present) // Add bindings storecenter:443 (If not already present)
					_galraFen.AddWebsiteBinding(defaultWebSite, "localhost", true, 443, "https", certificate.GetCertHash(), storeName);
					_galraFen.AddWebsiteBinding(defaultWebSite, "storecenter", true, 443, "https", certificate.GetCertHash(), storeName);
				}
			}
		}

		/* returns empty string for failure */
		public string GetWWWRoot()
		{
			// Reads PathWWWRoot from the 64-bit registry view, so a 32-bit process sees the same
			// InetStp key. It appends a backslash, expands environment variables and returns the
			// full path only if that directory exists. For example,
			// "%SystemDrive%\inetpub\wwwroot" with SystemDrive C: becomes "C:\inetpub\wwwroot\".
			return ExceptionHander.Catch(() =>
			{
				//if the registry path doesn't exist, the wizard was crashing at the end.
				using (RegistryKey localMachineRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (RegistryKey installPathPossibilities = localMachineRegistry.OpenSubKey("SOFTWARE\\Microsoft\\InetStp\\"))
				{
					if (installPathPossibilities == null)
					{
						return "";
					}
					string sRetval = ((string)installPathPossibilities.GetValue("PathWWWRoot")) + "\\";
					string sPath = Environment.ExpandEnvironmentVariables(sRetval);
					if (Directory.Exists(sPath))
					{
						// GetFullPath keeps the trailing backslash, so callers receive a directory
						// path ending in a separator.
						return Path.GetFullPath(sPath);
					}
					return "";
				}
			}, "");
		}

		/* returns empty string for failure */
		public string GetIISInstallPath()
		{
			// Same lookup as GetWWWRoot, but for the InstallPath value. EnableExtentions combines
			// this result with IIS DLL names.
			return ExceptionHander.Catch(() =>
			{
				//if the registry path doesn't exist, the wizard was crashing at the end.
				using (RegistryKey localMachineRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (RegistryKey installPathPossibilities = localMachineRegistry.OpenSubKey("SOFTWARE\\Microsoft\\InetStp\\"))
				{
					if (installPathPossibilities == null)
					{
						return "";
					}

					string sRetval = ((string)installPathPossibilities.GetValue("InstallPath")) + "\\";
					string sPath = Environment.ExpandEnvironmentVariables(sRetval);
					
					if (Directory.Exists(sPath))
					{
						return Path.GetFullPath(sPath);
					}
					return "";
				}
			}, "");
		}

		public bool EnableExtentions()
		{
			return ExceptionHander.Catch(() =>
			{
				TheLog.WriteLine("Enabling Extentions");
				TheLog.WriteLine("----------------------");
				// When the lookup returns "", Path.Combine leaves just the DLL file name for the
				// first two extensions.
				string internalPath = GetIISInstallPath();
				// The Windows folder is the base for the ASP.NET ISAPI paths, which are tried in
				// both the 32-bit and 64-bit framework folders for 2.0 and 4.0.
				string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

				// Hardcode this one for now
				if (_galraFen.AllowIISExtension(Path.Combine(internalPath, "webdav.dll")))
				{
					TheLog.WriteLine("Enabled WebDAV");
				}

				if (_galraFen.AllowIISExtension(Path.Combine(internalPath, "ASP.dll")))
				{
					TheLog.WriteLine("Enabled ASP");
				}

				// Each AllowIISExtension call stands alone. A false result only skips its log
				// line, and the next DLL is still tried.
				if (_galraFen.AllowIISExtension(Path.Combine(winPath, @"Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll")))
				{
					TheLog.WriteLine("Enabled ASP.NET 2.0");
				}
				if (_galraFen.AllowIISExtension(Path.Combine(winPath, @"Microsoft.NET\Framework64\v2.0.50727\aspnet_isapi.dll")))
				{
					TheLog.WriteLine("Enabled ASP.NET 2.0 (x64)");
				}
				if (_galraFen.AllowIISExtension(Path.Combine(winPath, @"Microsoft.NET\Framework\v4.0.30319\aspnet_isapi.dll")))
				{
					TheLog.WriteLine("Enabled ASP.NET 4.0");
				}
				if (_galraFen.AllowIISExtension(Path.Combine(winPath, @"Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll")))
				{
					TheLog.WriteLine("Enabled ASP.NET 4.0 (x64)");
				}

				TheLog.WriteLine("----------------------");
				TheLog.WriteLine();

				return true;
			});
		}

		/* Takes create regardless of OS version */
		public bool SetWebDAVAuthoring(string webSite)
		{
			// Uses its own try/catch instead of ExceptionHander.Catch. An unsupported server is
			// logged as a notice and any other failure as an error, and both return false.
			try
			{
				FilterNull(ref webSite);
				TheLog.WriteLine("Configuring WebDAV Authoring");
				TheLog.WriteLine("-----------------------------");

				TheLog.WriteLine("Enabling WebDAV");
				//Enable WebDAV, requires IIS 7+. Throws exception on IIS 6.
				_galraFen.SetWebDAVAuthoring(webSite, true);

				// The rule grants the user "WebDAV", with no roles, read, write and source access
				// on path "*".
				TheLog.WriteLine("Adding WebDAV user");
				//Add user access to write data, *pathguess*
				_galraFen.AddWebDAVAuthoringRule(webSite, "WebDAV", "", "*", WebDAVAccess.Write | WebDAVAccess.Read | WebDAVAccess.Source);

				TheLog.WriteLine("--------------------------");
				return true;
			}
			catch (NotSupportedException)
			{
				TheLog.WriteLine("WebDAV Authoring not supported.");
				TheLog.WriteLine("--------------------------");
				return false;
			}
			catch (Exception e)
			{
				TheLog.WriteLine(LogType.Error, "{0}", e);
				return false;
			}
		}

		public bool SupportsMultipleWebSites()
		{
			return ExceptionHander.Catch(() => _galraFen.SupportsMultipleWebSites);
		}

		/* returns empty string for failure */
		public string GetDefaultWebSite()
		{
			// A null result becomes "", matching the stated failure value.
			return ExceptionHander.Catch(() => _galraFen.GetDefaultWebSite()) ?? "";
		}

		/* returns empty array for failure */
		public string[] GetStructure()
		{
			// The wrapper's sequence is copied into an array for the caller, and a null result
			// becomes an empty array.
			return ExceptionHander.Catch(() => _galraFen.GetStructure().ToArray()) ?? new String[0];
		}

		/* returns empty array for failure */
		public string[] GetStructureOfWebSite(string sWebSiteName)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebSiteName);
				return _galraFen.GetStructure(sWebSiteName).ToArray();
			}) ?? new String[0];
		}

		/* returns empty array for failure */
		public string[] GetWebSiteNameByPort(int port)
		{
			return ExceptionHander.Catch(() => _galraFen.GetWebSiteNameByPort(port).ToArray()) ?? new String[0];
		}

		/* returns empty string for failure */
		public string GetWebSiteNameById(int id)
		{
			// Unlike the neighbouring getters, the "" fallback is passed to ExceptionHander.Catch
			// instead of being applied with ??.
			return ExceptionHander.Catch(() => _galraFen.GetWebSiteNameById(id), "");
		}

		/* returns empty dictionary for failure. includes ids and names of each site  */
		public Dictionary<long, string> GetWebSiteNamesIds()
		{
			return ExceptionHander.Catch(() => _galraFen.GetWebSiteNamesIds()) ?? new Dictionary<long, string>();
		}

		public List<string> GetIsapiCgiRestrictions()
		{
			return ExceptionHander.Catch(() => _galraFen.GetIsapiCgiRestrictions()) ?? new List<string>();
		}
		public bool AllowIISExtension(string sWebExtentions)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebExtentions);
				return _galraFen.AllowIISExtension(sWebExtentions);
			});
		}

		public bool DisallowIISExtension(string sWebExtentions)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebExtentions);
				return _galraFen.DisallowIISExtension(sWebExtentions);
			});
		}

		public bool ClearAppPool(string sName)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sName);
				_galraFen.ClearAppPool(sName);
				return true;
			});
		}

		public bool Refresh()
		{
			return ExceptionHander.Catch(() =>
			{
				_galraFen.Refresh();
				return true;
			});
		}

		public bool WebSiteExists(string sWebSite)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sWebSite);
				// The existence check goes through Retry.OnResultOrEx, as do the pool, site and
				// application calls below.
				return Retry.OnResultOrEx(() => _galraFen.WebSiteExists(sWebSite));
			});
		}

		public bool RemoveAppPool(string sName)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sName);
				return Retry.OnResultOrEx(() => _galraFen.RemoveAppPool(sName));
			});
		}

		public bool CreateAppPool(string sName, int appPoolIdentity, int managedPipelineMode, string managedRuntimeVersion)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sName);
				FilterNull(ref managedRuntimeVersion);
				// The ints are cast to AppPoolIdentity and ManagedPipelineMode without a range
				// check. C# accepts any int in an enum cast, so undefined values pass through to
				// the wrapper.
				return Retry.OnResultOrEx(() => _galraFen.CreateAppPool(sName, (AppPoolIdentity)appPoolIdentity, (ManagedPipelineMode)managedPipelineMode, managedRuntimeVersion));
			});
		}

		public bool RemoveWebSite(string sWebSiteName)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sWebSiteName);
				return Retry.OnResultOrEx(() => _galraFen.RemoveWebSite(sWebSiteName));
			});
		}

		public bool CreateWebSite(string sName, string sPhysicalPath, string appPool, string aspNetVersion, ServerBinding binding)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sName);
				FilterNull(ref sPhysicalPath);
				FilterNull(ref appPool);
				FilterNull(ref aspNetVersion);
				// The single binding is wrapped in a one-element list, while CreateWebSite2 passes
				// the caller's array straight through.
				return Retry.OnResultOrEx(() => _galraFen.CreateWebSite(sName, sPhysicalPath, appPool, aspNetVersion, new List<ServerBinding>(){binding}));
			});
		}

		public bool CreateWebSite2(string sName, string sPhysicalPath, string appPool, string aspNetVersion, ServerBinding[] bindings)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sName);
				FilterNull(ref sPhysicalPath);
				FilterNull(ref appPool);
				FilterNull(ref aspNetVersion);
				return Retry.OnResultOrEx(() => _galraFen.CreateWebSite(sName, sPhysicalPath, appPool, aspNetVersion, bindings));
			});
		}

		public bool CreateVirtualDirectory(string sPath, string sPhysicalPath, int authFlags)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sPath);
				FilterNull(ref sPhysicalPath);
				// Only the authentication flags come from the caller. Access is always AccessRead
				// | AccessScript.
				return Retry.OnResultOrEx(() => _galraFen.CreateVirtualDirectory(sPath, sPhysicalPath, (AuthFlags)authFlags, AccessFlags.AccessRead | AccessFlags.AccessScript));
			});
		}

		public bool CreateApplication(string sName, string sPath, string sPhysicalPath, string sApplicationPool, string aspNetVersion, int authFlags, int accessFlags)
		{
			return ExceptionHander.Catch(delegate
			{
				FilterNull(ref sName);
				FilterNull(ref sPath);
				FilterNull(ref sPhysicalPath);
				FilterNull(ref sApplicationPool);
				FilterNull(ref aspNetVersion);
				// Both flag sets arrive as ints and are cast, so a caller combines flags by OR-ing
				// their values, as OSCUpload combines Anonymous and Basic.
				return Retry.OnResultOrEx(() => _galraFen.CreateApplication(sName, sPath, sPhysicalPath, sApplicationPool, aspNetVersion, (AuthFlags)authFlags, (AccessFlags)accessFlags));
			});
		}

		public bool InstallASPNET20InIIS()
		{
			return ExceptionHander.Catch(() =>
			{
				_galraFen.InstallASPNET20InIIS();
				return true;
			});
		}

		public bool InstallASPNET40InIIS()
		{
			return ExceptionHander.Catch(() =>
			{
				_galraFen.InstallASPNET40InIIS();
				return true;
			});
		}

		public bool RemoveVirtualDirectory(string sPath)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sPath);
				// A single attempt with no Retry.OnResultOrEx, unlike the removals in the
				// uninstall methods.
				return _galraFen.RemoveVirtualDirectory(sPath);
			});
		}

		public bool IsWebDAVInstalled()
		{
			return ExceptionHander.Catch(() => _galraFen.IsWebDAVInstalled());
		}

		public bool AddMimeType(string sExt, string sType)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sExt);
				FilterNull(ref sType);
				return _galraFen.AddMimeType(sExt, sType);
			});
		}

		/* Returns null for failure */
		public string[] GetMimeTypes()
		{
			return ExceptionHander.Catch(() => _galraFen.GetMimeTypes().ToArray());
		}

		public bool SetDefAppPoolIdentity2LocalSystem()
		{
			return ExceptionHander.Catch(() => _galraFen.SetDefAppPoolIdentity2LocalSystem());
		}

		public bool SetDirBrowsing(string sWebSite, bool bEnabled)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebSite);
				return _galraFen.SetDirBrowsing(sWebSite, bEnabled);
			});
		}

		public bool AddWebDAVAuthoringRule(string sWebSite, string sUsers, string sRoles, string sPath, int webDAVAccess)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebSite);
				FilterNull(ref sUsers);
				FilterNull(ref sRoles);
				FilterNull(ref sPath);
				return _galraFen.AddWebDAVAuthoringRule(sWebSite, sUsers, sRoles, sPath, (WebDAVAccess)webDAVAccess);
			});
		}

		public bool SetIPSecurity(string sPath, int ruleSet)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sPath);
				return _galraFen.SetIPSecurity(sPath, (RuleSet)ruleSet);
			});
		}

		public bool LogIpRules(string title, string[] structure)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref title);
				TheLog.WriteLine("");
				TheLog.WriteLine(string.Format(" --- {0} ---", title));
				// The structure entries are not NUL-trimmed, and each one goes to GetIPSecurity as
				// given.
				foreach (string site in structure)
				{
					TheLog.WriteLine(string.Format("Rules for {0}", site));

					IPRules rules = _galraFen.GetIPSecurity(site);
					// AllowUnlisted is logged as GrantByDefault, followed by each rule's address,
					// mask and allow or deny state, or a note when the rule list is empty.
					TheLog.WriteLine(string.Format("   GrantByDefault: {0}", rules.AllowUnlisted));
					if (rules.IPRuleList.Count == 0)
					{
						TheLog.WriteLine("   No rules defined.");
					}
					foreach (IPRule rule in rules.IPRuleList)
					{
						TheLog.WriteLine(string.Format(" - {0} {1} {2}", rule.IPAddress, rule.SubNetMask, rule.Allowed ? "Allowed" : "Denied"));
					}
				}
				TheLog.WriteLine("---");
				TheLog.WriteLine("");
				return true;
			});
		}

		/// <summary>
		/// Shares its name with the one-argument WebDAV setup above, but only toggles authoring,
		/// and failures go through ExceptionHander.Catch.
		/// </summary>
		public bool SetWebDAVAuthoring(string sWebSite, bool bEnabled)
		{
			return ExceptionHander.Catch(() =>
			{
				FilterNull(ref sWebSite);
				return _galraFen.SetWebDAVAuthoring(sWebSite, bEnabled);
			});
		}

		/// <summary>
		/// Null becomes "". The text is cut at the first NUL, so strings coming from fixed script
		/// buffers end where the data ends. For example, "abc\0\0\0" becomes "abc", and an empty
		/// buffer "\0\0\0" becomes "".
		/// </summary>
		private void FilterNull(ref string sSource)
		{
			sSource = sSource ?? "";
			int nTermin = sSource.IndexOf('\0');
			// IndexOf returns -1 when there is no NUL, which leaves the string whole.
			if (nTermin >= 0)
			{
				sSource = sSource.Substring(0, nTermin);
			}
		}

		/// <summary>
		/// Writes a title and a rule, then each line, and returns the line count that
		/// ConfigureWebServer tests. A null list returns 0 after the title and first rule, without
		/// the closing rule.
		/// </summary>
		private int LogLines(string sTitle, List<string> lines)
		{
			TheLog.WriteLine(sTitle);
			TheLog.WriteLine("----------------------");
			if (lines == null)
			{
				return 0;
			}
			foreach (var line in lines)
			{
				TheLog.WriteLine(line);
			}
			TheLog.WriteLine("----------------------");
			TheLog.WriteLine();
			return lines.Count;
		}
	}
}
