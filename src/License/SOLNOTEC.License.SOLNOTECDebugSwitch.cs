/*
 * Provides the licensing support pieces: a debug switch, a cached controller version query,
 * license flag file naming and parsing, per-device key derivation, and the shared path constants.
 * SOLNOTECDebugSwitch turns debug on from its start setting, from two flag files under the debug
 * folder (one per assembly and one for all), or from a polled caller predicate, and starts the
 * logger when it turns on. SOLNOTECLicenseFiles encodes entries as separator-joined file names and
 * parses them back. SOLNOTECLicenseKey hashes a DLL name and MAC into a dashed key. Every static
 * class reports trace text through onConsole and caught errors through onException instead of
 * throwing.
 */
using System;
using SOLNOTEC.Support;
using System.Reflection;
using Crestron.SimplSharp;
namespace SOLNOTEC.License
{
	/// <summary>
	/// Holds the debug on/off state for one assembly. Call Start after setting alsoOn and the
	/// callbacks, because Start reads alsoOn only once to decide whether to poll it.
	/// </summary>
	public class SOLNOTECDebugSwitch
	: System.IDisposable
	{
		/// <summary>
		/// Raised outside the lock with the new state, only when the state actually flips.
		/// </summary>
		public System.Action<bool> onChanged;
		public System.Action<string,Exception> onException;
		public System.Action<string> onConsole;
		public SOLNOTECLogger Logger { get { return _logger; } }
		public bool isOn { get { return _isOn; } }
		/// <summary>
		/// Optional predicate polled after Start; an exception from it counts as false and is
		/// reported through onException.
		/// </summary>
		public Func<bool> alsoOn;
		public string driverVersion { get { return _driverVersion; } }
		/// <summary>
		/// With atStart true the switch is on at once and can never turn off, since _checkIsOn ORs
		/// _atStart into every evaluation.
		/// </summary>
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			_assembly = assembly;
			_module = module;
			_atStart = atStart;
			// Placeholder until Start reads the manifest version.
			_driverVersion = "0.0";
			_logger = new SOLNOTEC.Support.SOLNOTECLogger();
			_isOn = atStart;
			if(isOn)
			{
				StartLogger();
			}
		}
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");

			// Set first so flag or poll callbacks that arrive during teardown return early in
			// _pollAlsoOn and _checkIsOn.
			_isDisposed = true;
			_polling?.Dispose();
			_debugFlag?.Dispose();
			_debugAllFlag?.Dispose();
			Logger?.Stop();
		}
		public void Start()
		{
			var assemblyName = _assembly.GetName().Name;
			// An empty result means there is no manifest or no Version line, so "0.0" is kept as
			// the printed version.
			_driverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);
			if(_driverVersion == string.Empty)
			{ _driverVersion = "0.0"; }
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start added=" + assemblyName + "");
			if(_atStart)
			{
				CrestronConsole.PrintLine(_module + " " + driverVersion + " debug");
			}
			// Two watchers on the debug folder: one for a file named after this assembly and one
			// for the shared ALL file; either being set turns debug on.
			_debugFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, assemblyName);
			_debugAllFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
			foreach(var flag in new SOLNOTECFileFlag[] { _debugFlag, _debugAllFlag })
			{
				flag.onException = _onFlagException;
				flag.onChanged = _onFlagChanged;
				flag.Start();
			}
			// With no predicate, no polling is created and only the flags and atStart decide the
			// state.
			if(alsoOn == null) { return; }
			_polling = new SOLNOTECPolling();
			_polling.lowPriority = false;
			_polling.onException = _onPollingException;
			_polling.onTimedout = _pollAlsoOn;
			// Polling starts before the first manual call so later changes keep being picked up;
			// the direct call below sets the initial value without waiting for the first timeout.
			_polling.Start(30);
			_pollAlsoOn();
		}
		/// <summary>
		/// Re-evaluates only when the predicate's result differs from the last one seen, so
		/// unchanged polls cost no console output or lock.
		/// </summary>
		void _pollAlsoOn()
		{
			if(_isDisposed) { return; }
			var also = false;
			try { also = alsoOn?.Invoke() ?? false; }
			catch(Exception ex) { onException?.Invoke("SOLNOTECDebugSwitch._pollAlsoOn", ex); }
			if(also == _alsoOn) { return; }
			_alsoOn = also;
			_checkIsOn();
		}
		public void Log(string message)
		{
			Logger.Log(message);
		}
		/// <summary>
		/// Recomputes the state from every source; called by flag changes and by polling, so it can
		/// run from different callbacks, and the lock keeps the compare-and-set of _isOn
		/// consistent.
		/// </summary>
		void _checkIsOn()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch._checkIsOn");
			if(_isDisposed)
			{ return; }
			bool isOn;
			lock(_syncObj)
			{
				isOn = (_atStart || _alsoOn)
					|| (_debugFlag?.isSet == true)
					|| (_debugAllFlag?.isSet == true);
				// No print and no onChanged when the computed state equals the current one.
				if(isOn == this.isOn) { return; }
				CrestronConsole.PrintLine(
					_module + " "
					+ driverVersion
					+ " debug "
					+ (isOn ? "on" : "off"));
				_isOn = isOn;
				// Turning off leaves the logger running; the logger is stopped only by Dispose.
				if(isOn)
				{ StartLogger(); }
			}
			onChanged?.Invoke(isOn);
		}
		/// <summary>
		/// Keeps a displayMessage the caller already set and only installs the console printer when
		/// none exists.
		/// </summary>
		void StartLogger()
		{
			Logger.Start();
			if(Logger.displayMessage == null)
			{
				Logger.displayMessage = _displayMessage;
			}
		}
		void _onFlagException(string where, Exception thrown)
		{ onException?.Invoke(where, thrown); }
		void _onFlagChanged(bool isSet)
		{ _checkIsOn(); }
		void _onPollingException(string where,Exception thrown)
		{ onException?.Invoke(where, thrown); }
		void _displayMessage(string message)
		{
			CrestronConsole.PrintLine(
				_module
				+ " "
				+ message);
		}
		private SOLNOTECLogger _logger;
		private bool _isOn;
		private string _driverVersion;
		private Assembly _assembly;
		private string _module;
		private bool _atStart;
		private SOLNOTECFileFlag _debugFlag;
		private SOLNOTECFileFlag _debugAllFlag;
		private SOLNOTECPolling _polling;
		/// <summary>
		/// Last value returned by alsoOn; false until the first poll.
		/// </summary>
		private bool _alsoOn;
		private bool _isDisposed;
		private readonly object _syncObj = new object();
	}
	/// <summary>
	/// Asks the control system for its version once, caches it, and answers version comparisons;
	/// all access goes through _syncObj.
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		public static System.Action<string> onConsole;
		public static System.Action<string,Exception> onException;
		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version");
			// Returns an empty string while the version is still unknown.
			lock(_syncObj) { _askHomeOnce(); return _version; }
		}
		/// <summary>
		/// Compares major first, then minor: with a cached 2.7, atLeast(2,5) and atLeast(1,9) are
		/// true and atLeast(3,0) and atLeast(2,8) are false. Returns the unknown argument if no
		/// version could be read.
		/// </summary>
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.atLeast major=" + major + " minor=" + minor + "");
			lock(_syncObj)
			{
				_askHomeOnce();
				if(_version == string.Empty) { return unknown; }
				return (_major > major)
					|| ((_major == major) && (_minor >= minor));
			}
		}
		/// <summary>
		/// Retry limiter: the first three attempts run on every call; after that an attempt runs
		/// only once 60000 ms have passed since the last one. Once a version is cached it never
		/// asks again.
		/// </summary>
		static void _askHomeOnce()
		{
			if(_version != string.Empty)
			{ return; }
			if((_askCount >= 3) && ((Environment.TickCount - _askTimer) < 60000))
			{ return; }
			++_askCount;
			_askTimer = Environment.TickCount;
			onConsole?.Invoke("SOLNOTECHomeVersion._askHomeOnce try#" + _askCount + "");
			try
			{
				string reply = string.Empty;
				var ok = CrestronConsole.SendControlSystemCommand("version", ref reply);
				var match = _matchHome(reply);
				onConsole?.Invoke("SOLNOTECHomeVersion._askHomeOnce ok="
					+ ok + " match.Success=" + match.Success + "");
				if(!match.Success)
				{ return; }
				// Both numbers are parsed before _version is assigned, so a parse failure such as
				// an overflowing digit string leaves the cache empty and the call is retried
				// later.
				_major = Int32.Parse(match.Groups[2].Value);
				_minor = Int32.Parse(match.Groups[3].Value);
				_version = match.Groups[1].Value;
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECHomeVersion._askHomeOnce", ex); }
		}
		/// <summary>
		/// Tries each known prefix in order and returns the first match: group 1 is the whole
		/// "major.minor", groups 2 and 3 the two numbers, so a reply containing the prefix followed
		/// by "v3.12" yields "3.12", 3 and 12.
		/// </summary>
		static System.Text.RegularExpressions.Match _matchHome(string home)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion._matchHome");
			var M = System.Text.RegularExpressions.Match.Empty;
			var tries = new string[] { SOLNOTEC.Support.SOLNOTECVersions.cController, SOLNOTEC.Support.SOLNOTECVersions.cDevice };
			foreach(var search in tries)
			{
				M = System.Text.RegularExpressions.Regex.Match(home ?? string.Empty, System.Text.RegularExpressions.Regex.Escape(search) + @"v((\d+)[.](\d+))");
				if(M.Success) { break; }
			}
			return M;
		}
		static private readonly object _syncObj = new object();
		static private string _version = string.Empty;
		static private int _major = 0;
		static private int _minor = 0;
		static private int _askCount = 0;
		static private int _askTimer = 0;
	}
	/// <summary>
	/// Builds, parses and manages license flag files whose names carry key, sku, id, version and
	/// bundle joined by cSep.
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		public static System.Action<string> onConsole;
		public static System.Action<string,Exception> onException;
		public static void ensureDirs()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
			try
			{
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", ex); }
		}
		/// <summary>
		/// Deletes only names containing the separator, i.e. entry-shaped names; other files in the
		/// folder stay. A failed single delete is reported and the loop continues.
		/// </summary>
		public static void clearFolder(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder folder=" + folder + "");
			try
			{
				string[] flags = SOLNOTECFile.List(folder, "*" + SOLNOTECLicensePaths.cSep + "*");
				foreach(var name in flags)
				{ delete(folder, name); }
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", ex); }
		}
		public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.entryName sku=" + sku + " " + id + " " + version + " " + bundle);
			return _entryName(fileKey(key), sku, id, version, bundle);
		}
		static private string _entryName(
			string fileKey, string sku, string id, string version, string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles._entryName sku=" + sku + " " + id + " " + version + " " + bundle);
			// Trailing parts are included only as far as the last non-empty one, with empty parts
			// kept in between: key K, sku S, no id and version "1.0" give "K~S~~1.0", which parse
			// reads back with an empty id.
			string entry = fileKey + SOLNOTECLicensePaths.cSep + sku;
			string hex = fileId(id);
			string aos = fileVersion(version);
			// A bundle that is not in cBundles is dropped rather than written into the name.
			string solnotec = isBundle(bundle) ? bundle : string.Empty;
			if(solnotec != string.Empty)
			{ return entry + SOLNOTECLicensePaths.cSep + hex + SOLNOTECLicensePaths.cSep + aos + SOLNOTECLicensePaths.cSep + solnotec; }
			if(aos != string.Empty)
			{ return entry + SOLNOTECLicensePaths.cSep + hex + SOLNOTECLicensePaths.cSep + aos; }
			if(hex != string.Empty)
			{ return entry + SOLNOTECLicensePaths.cSep + hex; }
			return entry;
		}
		/// <summary>
		/// Keeps only digits and dots, capped at 16 characters: " v1.2.3-beta " becomes "1.2.3".
		/// </summary>
		public static string fileVersion(string version)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
			string hex = string.Empty;
			string src = (version ?? string.Empty).Trim();
			for(int at = 0; at < src.Length; ++at)
			{
				char ch = src[at];
				if(hex.Length >= 16)
				{ break; }
				if((ch == '.') || ((ch >= '0') && (ch <= '9')))
				{ hex += ch; }
			}
			return hex;
		}
		/// <summary>
		/// Keeps only ASCII letters and digits, capped at 32 characters: "ab:12-CD" becomes
		/// "ab12CD".
		/// </summary>
		public static string fileId(string id)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
			string hex = string.Empty;
			string src = (id ?? string.Empty).Trim();
			for(int at = 0; at < src.Length; ++at)
			{
				char ch = src[at];
				if(hex.Length >= 32)
				{ break; }
				if((ch >= '0') && (ch <= '9')
					|| (ch >= 'A') && (ch <= 'Z')
					|| (ch >= 'a') && (ch <= 'z'))
				{ hex += ch; }
			}
			return hex;
		}
		/// <summary>
		/// Normalises to trimmed upper case; empty maps to cNoKey, over 64 characters or any
		/// character other than hex digits and '-' maps to cBadKey. Example: " ab-12 " becomes
		/// "AB-12", "AB-XY" becomes cBadKey.
		/// </summary>
		public static string fileKey(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
			string file = (key ?? string.Empty).Trim().ToUpper();
			if(file == string.Empty) return SOLNOTECLicensePaths.cNoKey;
			if(file.Length > 64) return SOLNOTECLicensePaths.cBadKey;
			foreach(char ch in file)
			{
				if(ch == '-') { continue; }
				if((ch >= '0') && (ch <= '9')) { continue; }
				if((ch >= 'A') && (ch <= 'F')) { continue; }
				return SOLNOTECLicensePaths.cBadKey;
			}
			return file;
		}
		public static string freeName(string sku, string id = "", string version = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.freeName sku=" + sku + " " + id + " " + version);
			// cFreeKey is used as the key part directly, bypassing fileKey, so isFree can match it
			// exactly.
			return _entryName(
				SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
		}
		static public bool isFree(SkuKey sk)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isFree sku=" + sk.sku + "");
			return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey);
		}
		public static string siteName(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
			return entryName(SOLNOTECLicensePaths.cSiteSku, key);
		}
		public static bool isBundle(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle bundle=" + bundle + "");
			return !string.IsNullOrEmpty(bundle)
				&& (Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0);
		}
		public static string bundleSku(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku bundle=" + bundle + "");
			return isBundle(bundle)
				? SOLNOTECLicensePaths.cBundlePrefix + bundle
				: string.Empty;
		}
		/// <summary>
		/// Reverses bundleSku: "SOLNOTEC.SOLNOTEC.Onvif" gives "Onvif"; any other sku gives an
		/// empty string.
		/// </summary>
		public static string bundleOfSku(string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku sku=" + sku + "");
			foreach(string device in SOLNOTECLicensePaths.cBundles)
			{ if(string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + device)) { return device; } }
			return string.Empty;
		}
		public static string bundleName(string bundle, string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName bundle=" + bundle + "");
			return entryName(bundleSku(bundle), key);
		}
		public static void writeFlag(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag folder=" + folder + " " + name);
			_writeFlag(folder, name);
		}
		static void _writeFlag(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles._writeFlag folder=" + folder + " " + name);
			try
			{
				// An existing file is left untouched, so repeated writes are no-ops.
				if(SOLNOTECFile.Exists(folder, name))
				{
					return;
				}
				SOLNOTECFile.WriteAtomic(folder, name, string.Empty); }
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles._writeFlag" , ex); }
		}
		public static void delete(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.delete folder=" + folder + " " + name);
			try
			{
				SOLNOTECFile.Delete(folder, name);
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.delete" , ex); }
		}
		/// <summary>
		/// Names with 2 to 5 separator parts are entries; anything else is returned with the whole
		/// name as sku and isEntry false. A cNoKey key part is mapped back to an empty key, undoing
		/// fileKey's empty case.
		/// </summary>
		static public SOLNOTEC.License.SkuKey parse(string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.parse name=" + name + "");
			var parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
			bool isEntry = (parts.Length >= 2) && (parts.Length <= 5);
			return new SkuKey()
			{
				sku = isEntry ? parts[1] : (name ?? string.Empty),
				key = (isEntry && (parts[0] != SOLNOTECLicensePaths.cNoKey)) ? parts[0] : string.Empty,
				id = (isEntry && (parts.Length >= 3)) ? parts[2] : string.Empty,
				version = (isEntry && (parts.Length >= 4)) ? parts[3] : string.Empty,
				bundle = (isEntry && (parts.Length == 5)) ? parts[4] : string.Empty,
				isEntry = isEntry
			};
		}
		/// <summary>
		/// Returns every entry-shaped name parsed; on a listing error it reports the error and
		/// returns an empty list.
		/// </summary>
		static public System.Collections.Generic.List<SOLNOTEC.License.SkuKey> list(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.list folder=" + folder + "");
			var list = new System.Collections.Generic.List<SOLNOTEC.License.SkuKey>();
			try
			{
				string[] flags = SOLNOTECFile.List(folder, "*" + SOLNOTECLicensePaths.cSep + "*");
				foreach(var name in flags)
				{ list.Add(parse(name)); }
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.list", ex); }
			return list;
		}
		static public string driverVersion(System.Reflection.Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
			// The value is the text on the line after "Version=", up to the next newline
			// characters; empty when the line or manifest is missing.
			var M = System.Text.RegularExpressions.Regex.Match(_safeManifest(assembly), "Version=" + System.Environment.NewLine + "([^" + System.Environment.NewLine + "]*)");
			return M.Success ? M.Groups[1].Value : string.Empty;
		}
		static public bool? licenseRequired(System.Reflection.Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
			var manifest = _safeManifest(assembly);
			var M = System.Text.RegularExpressions.Regex.Match(manifest, "License_Required=" + System.Environment.NewLine + "([^" + System.Environment.NewLine + "]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			// True only for "Y" in any case, false for any other value, null when the manifest has
			// no such line.
			return M.Success
				? string.Equals(M.Groups[1].Value, "Y", StringComparison.OrdinalIgnoreCase)
				: (bool?) null;
		}
		/// <summary>
		/// Reads the first manifest resource whose name ends with "&lt;assembly
		/// name&gt;_ManifestInfo.txt", ignoring case; returns empty when there is none or reading
		/// fails.
		/// </summary>
		static private string _safeManifest(System.Reflection.Assembly A)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles._safeManifest");
			try
			{
				var file = A.GetName().Name + "_ManifestInfo.txt";
				foreach(var res in A.GetManifestResourceNames())
				{
					if(res.EndsWith(file, StringComparison.OrdinalIgnoreCase))
					{ using(var stream = A.GetManifestResourceStream(res)) using(var reader = new System.IO.StreamReader(stream)) { return reader.ReadToEnd(); } }
				}
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles._safeManifest", ex); }
			return string.Empty;
		}
		public static bool isDevelopment()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
			try { return SOLNOTECFile.Exists(
					SOLNOTECLicensePaths.cRoot,
					SOLNOTECLicensePaths.cDevelopment); }
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", ex); }
			return false;
		}
		/// <summary>
		/// True if either a file named after the sku or the shared cAll file exists in the folder.
		/// </summary>
		public static bool flagExists(string folder, string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists folder=" + folder + " " + sku);
			try
			{
				if(SOLNOTECFile.Exists(folder, sku)) { return true; }
				if(SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll)) { return true; }
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.flagExists", ex); }
			return false;
		}
	}
	public static class SOLNOTECLicenseKey
	{
		public static System.Action<string> onConsole;
		public static System.Action<string,Exception> onException;
		/// <summary>
		/// Reads the MAC of adapter 0, trimmed and upper-cased; returns empty on a null value or
		/// any error.
		/// </summary>
		public static string MAC()
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.MAC");
			try
			{
				string mac
					= (
						CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0)
						?? string.Empty
					).Trim().ToUpperInvariant();
				if(mac == string.Empty)
				{ onConsole?.Invoke("SOLNOTECLicenseKey.MAC nothing"); }
				return mac;
			}
			catch(Exception ex)
			{
				onException?.Invoke("SOLNOTECLicenseKey.MAC", ex);
				return string.Empty;
			}
		}
		/// <summary>
		/// Returns an empty string if hashing fails or the hex is shorter than 28 characters, since
		/// _fourShortText then indexes past its end.
		/// </summary>
		public static string getKey(string dll, string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.getKey dll=" + dll + "");
			try
			{
				return _fourShortText(_hexOfDllMac(dll, mac));
			}
			catch(Exception ex)
			{ onException?.Invoke("SOLNOTECLicenseKey.getKey", ex); }
			return string.Empty;
		}
		static private string _hexOfDllMac(string dll, string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey._hexOfDllMac dll=" + dll + "");
			// Upper-casing both inputs makes the key independent of the caller's casing; the
			// newline keeps the two parts separated in the hashed text.
			string source
				= dll.ToUpperInvariant()
				+ System.Environment.NewLine
				+ mac.ToUpperInvariant();
			System.Text.Encoder enc
				= System.Text.Encoding.Unicode.GetEncoder();
			// Encoding.Unicode writes two bytes per UTF-16 code unit, so this buffer exactly fits
			// the encoded source.
			byte[] raw = new byte[(source.Length * 2)];
			enc.GetBytes(source.ToCharArray(), 0, source.Length, raw, 0, true);
			return CPLLCMD5.computeHex(raw, true);
		}
		/// <summary>
		/// Takes the first 28 hex characters as seven groups of four joined by '-', giving a
		/// 34-character key; the break at 28 stops a dash being added after the last group.
		/// </summary>
		static private string _fourShortText(string hex)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey._fourShortText");
			var T = new System.Text.StringBuilder();
			for(int o = 0; o < 28; o += 4)
			{
				int i;
				for(i = o; i < (4 + o); ++i)
				{ T.Append(hex[i]); }
				if(i == 28) { break; }
				T.Append('-');
			}
			return T.ToString();
		}
	}
	public static class SOLNOTECLicensePaths
	{
		public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
		public const string cToolkit = "Toolkit";
		public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";
		public const string cExtensions = cRoot + "/extensions";
		public const string cForce = cRoot + "/force";
		public const string cDebug = cRoot + "/debug";
		public const string cDevelopment = "SOLNOTEC.Development.flag";
		public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
		public const string cAll = "ALL";
		/// <summary>
		/// Joins the parts of entry file names; fileKey, fileId and fileVersion never let this
		/// character through, so parse splits names back correctly.
		/// </summary>
		public const char cSep = '~';
		public const string cBadKey = "INVALID-KEY";
		public const string cNoKey = "NO-KEY";
		public const string cFreeKey = "FREE";
		public static readonly string[] cBundles = new string[]
		{
			"Onvif"
		};
	}
}
