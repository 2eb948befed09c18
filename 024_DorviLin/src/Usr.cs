/*
 * Keeps the cloud sign-in state of the current Windows user and persists it under HKCU. The
 * Request methods forward to RevisionControl and call save, which rewrites the stored login,
 * e-mail, region and ticket from the live session. Restore reads these back and recreates the
 * session from the stored ticket. Strings are stored as binary UTF-8 with a trailing NUL, which
 * getUtf8Bytes adds and getUtf8String removes. save does nothing while Web.ShareOnlineMirror is
 * true.
 */
using System;
using Microsoft.Win32;
using System.Text;
using vim;
using amazon.lib;
using System.Threading;


namespace DorviLin {
	public class Usr {

		public bool rememberMe {
			get {
				return _remember_me;
			}
			set {
				_remember_me = value;
			}
		}
		bool _remember_me = false;
		public string login {
			get;
			private set;
		}
		public ServerNode region {
			get;
			private set;
		}

		public static string subKey {
			get {
				return subKeyDefault;
			}
		}

		/// <summary>
		/// Answers Ok at once when already logged in. The login is lowercased and remember-me is
		/// set to true whatever the caller passes. On success the returned region is kept and saved
		/// before answer runs.
		/// </summary>
		public void RequestLogin2fa(string _login, string pwd, ServerNode _region, bool _rememberMe, Action<ServerNode, string/*key*/, string/*method*/, amazon.lib.ResultInfo> answer) {
			if (UserInfo.IsLogin) {
				answer(_region, null, null, ResultInfo.Ok);
				return;
			}
				
			login = _login.ToLowerInvariant();

			_rememberMe = true;
			this.rememberMe = _rememberMe;

			RevisionControl.RequestLogin2fa(login, pwd.ToCharArray(), _region, _rememberMe, (reg, key, method, resInfo) => {
				if (resInfo.IsOk) {
					region = reg;
					save();
				}
				answer(reg, key, method, resInfo);
			});
		}


		/// <summary>
		/// Same flow for the second factor; on success the caller's region is kept and saved.
		/// </summary>
		public void Request2fa(string _login, ServerNode _region, bool _rememberMe, string key, string code, string method, Action<ResultInfo> answer) {
			if (UserInfo.IsLogin) {
				answer(ResultInfo.Ok);
				return;
			}

			login = _login.ToLowerInvariant();

			_rememberMe = true;
			this.rememberMe = _rememberMe;

			RevisionControl.Request2fa(login, _region, _rememberMe, key, code, method, resInfo => {

				if (resInfo.IsOk) {
					region = _region;
					save();
				}
				answer(resInfo);
			});
		}

		/// <summary>
		/// Saves after the logout request whatever its result, so the stored values follow the new
		/// session state.
		/// </summary>
		public void RequestLogout(Action<ResultInfo> answer) {
			if (!UserInfo.IsLogin) {
				answer(ResultInfo.Ok);
				return;
			}

			RevisionControl.RequestLogout(res => { 
				save(); 
				answer(res);
			});
		}

		/// <summary>
		/// Stores email as the login without lowercasing and saves it, whatever the result.
		/// </summary>
		public void SsoLogedin(ServerNode reg, string email, ITicket ticket, Action<ResultInfo> answer) {
			RevisionControl.SsoLogedin(reg, email, ticket, res => {
				login = email;
				region = reg;
				rememberMe = true;
				save();
				answer(res);
			});
		}

		/// <summary>
		/// Finishes only a temporary login; without one the answer is BadArgValue.
		/// </summary>
		public void RequestLoginFinish(Action<ResultInfo> answer) {
			if (UserInfo.IsLogin) {
				answer(ResultInfo.Ok);
				return;
			}
			if (!UserInfo.IsLoginTemporaty) {
				answer(new ResultInfo(Result.BadArgValue));
				return;
			}

			RevisionControl.RequestLoginFinish(res => {
				save();
				answer(res);
			});
		}


		/// <summary>
		/// The stored remember-me flag is read, but rememberMe is set to true regardless. A region
		/// that fails to parse as JSON leaves region unchanged. Always returns true.
		/// </summary>
		public bool readRegistry() {
			getRegistryValue(keyRememberMe);
			rememberMe = true;

			byte[] bufLogin = getRegistryValue(keyCloudLastLogin) as byte[];
			if (bufLogin != null) {
				login = getUtf8String(bufLogin);
			}

			byte[] bufRegion = getRegistryValue(keyCloudLastRegion) as byte[];
			if (bufRegion != null) {
				var s = getUtf8String(bufRegion);
				try {
					region = LitJson.JsonMapper.ToObject<ServerNode>(s);
				}
				catch { }
			}
			return true;
		}

		/// <summary>
		/// Returns true only when a session exists afterwards. A stored ticket is passed to
		/// CreateTicket with the login and region. If the ticket is invalid, save rewrites the
		/// stored values from the current session.
		/// </summary>
		public bool Restore() {

			if (UserInfo.IsLogin) {
				return true;
			}

			var offline = Web.ShareOnlineMirror;
			if(offline == true) {
				return false;
			}

			if (!readRegistry())
				return false;

			

			var ticket = getRegistryValue(keyCloudLastTicket) as byte[];
			if(ticket != null) {
				RevisionControl.CreateTicket(getUtf8String(ticket), false, login, region, out var ret, true);
				if(ret.res == Result.TicketInvalid) {
					save();
				}
			}
			return UserInfo.IsLogin;
		}

		/// <summary>
		/// Runs Restore on a thread-pool thread, so answer is called there; it gets false on any
		/// exception.
		/// </summary>
		public void RequestRestore(Action<bool> answer) {
			ThreadPool.QueueUserWorkItem(_state => {
				try {
					answer(Restore() == true);
				}
				catch (Exception e) {
					SLog.Write(e.ToString());
					answer(false);
				}
			});
		}

		/// <summary>
		/// With remember-me off, only the login and ticket are removed; the e-mail and region stay.
		/// </summary>
		public void save() {
			var offline = Web.ShareOnlineMirror;
			if (offline == true) {
				return;
			}
			setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);
			if (rememberMe) {
				if (!string.IsNullOrEmpty(login)) {
					setRegistryValue(keyCloudLastLogin, login);
				}
				else {
					deleteRegistryValue(keyCloudLastLogin);
				}

				var email = UserInfo.CurrentUserEMail;
				if (!string.IsNullOrEmpty(email)) {
					setRegistryValue(keyCloudLastEmail, email);
				}
				else {
					deleteRegistryValue(keyCloudLastEmail);
				}

				if (region != null) {
					var s = LitJson.JsonMapper.ToJson(region);
					setRegistryValue(keyCloudLastRegion, s);
				}
				else {
					deleteRegistryValue(keyCloudLastRegion);
				}

				var ti = UserInfo.CurrentTicket;
				// A ticket is stored only when it is permanent, non-empty and belongs to a user
				// who is not pending.
				if (ti != null && !string.IsNullOrEmpty(ti.Value) && !ti.Temporary && UserInfo.CurrentUser != null && UserInfo.CurrentUser.pending == false) {
					setRegistryValue(keyCloudLastTicket, ti.Value);
				}
				else {
					deleteRegistryValue(keyCloudLastTicket);
				}
			}
			else {
				deleteRegistryValue(keyCloudLastLogin);
				deleteRegistryValue(keyCloudLastTicket);
			}
		}

		/// <summary>
		/// Returns null when the subkey or value is missing or the read throws.
		/// </summary>
		public static object getRegistryValue(string keyName) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey)) {
					if (key != null) {
						return key.GetValue(keyName);
					}
				}
			}
			catch (Exception e) {
				Log.Write("{0}", e.ToString());
			}
			return null;
		}

		public static object getRegistryValue(string _subKey, string keyName) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_subKey)) {
					if (key != null) {
						return key.GetValue(keyName);
					}
				}
			}
			catch (Exception e) {
				Log.Write("{0}", e.ToString());
			}
			return null;
		}

		/// <summary>
		/// Drops one trailing NUL if present, so bytes 61 62 00 give "ab".
		/// </summary>
		public static string getUtf8String(byte[] buf) {
			string str = Encoding.UTF8.GetString(buf);
			if (string.IsNullOrEmpty(str))
				return str;
			if (str[str.Length - 1] == '\0')
				str = str.Substring(0, str.Length - 1);
			return str;
		}

		/// <summary>
		/// Appends one NUL, so "ab" becomes 61 62 00, the inverse of getUtf8String.
		/// </summary>
		public static byte[] getUtf8Bytes(string buf) {
			var bufStr = Encoding.UTF8.GetBytes(buf);

			var buffWithNull = new byte[bufStr.Length + 1];
			Array.Copy(bufStr, buffWithNull, bufStr.Length);
			buffWithNull[buffWithNull.Length - 1] = 0;
			return buffWithNull;
		}

		/// <summary>
		/// Opens the subkey for writing but does not create it; if it is missing, nothing is
		/// written.
		/// </summary>
		public static void setRegistryValue(string valueName, string value) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true)) {
					if (key != null) {
						key.SetValue(valueName, getUtf8Bytes(value), RegistryValueKind.Binary);
					}
				}
			}
			catch (Exception e) {
				Log.Write("{0}", e.ToString());
			}
		}

		void setRegistryValue(string valueName, int value) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true)) {
					if (key != null) {
						key.SetValue(valueName, value, RegistryValueKind.DWord);
					}
				}
			}
			catch (Exception e) {
				Log.Write("{0}", e.ToString());
			}
		}

		/// <summary>
		/// DeleteValue throws when the value does not exist, and the exception is logged.
		/// </summary>
		void deleteRegistryValue(string valueName) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true)) {
					if (key != null) {
						key.DeleteValue(valueName);
					}
				}
			}
			catch (Exception e) {
				Log.Write("{0}", e.ToString());
			}
		}

		public const string subKeyDefault = "Software\\Daltalia\\Beldelin";
		public const string keyCloudLastLogin = "cloud.last.login_h3620003901";
		public const string keyCloudLastEmail = "cloud.last.email_h3637004914";
		public const string keyCloudLastRegion = "cloud.last.region_h3391946374";
		public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742";
		public const string keyRememberMe = "cloud.remember.me_h1233859995";
		public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";
		public const string keyLanguage = "CurrentLanguage_h413354046";
	}
}
