/*
 * Keeps the signed-in account's login, region and remember-me flag, and stores them under a
 * per-user registry key so a later session can restore them. The login, two-factor, SSO, finish
 * and logout requests each forward to RevisionControl. When a request completes, it calls save(),
 * which writes or deletes each stored value based on the current UserInfo state. Restore reads the
 * stored login, region and ticket back and recreates the ticket, and RequestRestore runs it on a
 * thread-pool thread. Strings are stored as UTF-8 binary values with a trailing zero byte, and
 * registry failures are logged and swallowed rather than thrown.
 */
using System;
using System.Text;
using amazon.lib;
using vim;

namespace DorviLin
{
  public class Usr
  {
    public bool rememberMe { get { return _remember_me; } set { _remember_me = value; } }
    private bool _remember_me = false;
    public string login { get; private set; }

    public ServerNode region { get; private set; }

    /// <summary>
    /// When already logged in, this answers Ok with a null key and method. Otherwise it keeps the
    /// lowercased login, and the server callback stores the returned region and saves only on
    /// success. The answer always receives the server's node, key, method and result, so the caller
    /// can pass the key and method on to Request2fa.
    /// </summary>
    public void RequestLogin2fa(string _login, string pwd, ServerNode _region, bool _rememberMe, Action<ServerNode, string, string, ResultInfo> answer)
    {
      if (UserInfo.IsLogin)
      {
        answer(_region, null, null, amazon.lib.ResultInfo.Ok);
      }
      else
      {
        login = _login.ToLowerInvariant();
        _rememberMe = true;
        rememberMe = _rememberMe;
        RevisionControl.RequestLogin2fa(login, pwd.ToCharArray(), _region, _rememberMe, delegate (ServerNode reg, string key, string method, ResultInfo resInfo)
        {
          if (resInfo.IsOk)
          {
            region = reg;
            save();
          }
          answer(reg, key, method, resInfo);
        });
      }
    }

    /// <summary>
    /// Second step after RequestLogin2fa: sends the code together with the key and method that step
    /// returned. On success it stores the region passed in here, not one returned by the server,
    /// before calling save().
    /// </summary>
    public void Request2fa(string _login, ServerNode _region, bool _rememberMe, string key, string code, string method, Action<ResultInfo> answer)
    {
      if (UserInfo.IsLogin)
      {
        answer(amazon.lib.ResultInfo.Ok);
      }
      else
      {
        login = _login.ToLowerInvariant();
        _rememberMe = true;
        rememberMe = _rememberMe;
        RevisionControl.Request2fa(login, _region, _rememberMe, key, code, method, delegate (ResultInfo resInfo)
        {
          if (resInfo.IsOk)
          {
            region = _region;
            save();
          }
          answer(resInfo);
        });
      }
    }

    /// <summary>
    /// When not logged in, this reports Ok without contacting the server. Otherwise save() runs
    /// after the logout answer whatever its result, so the stored values follow whatever UserInfo
    /// holds after logout.
    /// </summary>
    public void RequestLogout(Action<ResultInfo> answer)
    {
      if (!UserInfo.IsLogin)
      {
        answer(amazon.lib.ResultInfo.Ok);
      }
      else
      {
        RevisionControl.RequestLogout(delegate (ResultInfo res)
        {
          save();
          answer(res);
        });
      }
    }

    /// <summary>
    /// Unlike the other requests, this sets and saves the login, region and remember-me flag in the
    /// callback regardless of the result.
    /// </summary>
    public void SsoLogedin(ServerNode reg, string email, ITicket ticket, Action<ResultInfo> answer)
    {
      RevisionControl.SsoLogedin(reg, email, ticket, delegate (ResultInfo res)
      {
        login = email;
        region = reg;
        rememberMe = true;
        save();
        answer(res);
      });
    }

    /// <summary>
    /// Only a temporary login can be finished; with neither a full nor a temporary login the caller
    /// gets Result.unknown.
    /// </summary>
    public void RequestLoginFinish(Action<ResultInfo> answer)
    {
      if (UserInfo.IsLogin)
      {
        answer(amazon.lib.ResultInfo.Ok);
      }
      else if (!UserInfo.IsLoginTemporaty)
      {
        answer(new ResultInfo(Result.unknown, null, null));
      }
      else
      {
        RevisionControl.RequestLoginFinish(delegate (ResultInfo res)
        {
          save();
          answer(res);
        });
      }
    }

    /// <summary>
    /// Fills login and region from the registry. Absent values leave the current ones unchanged,
    /// and a region string that fails to parse as JSON is ignored. It always returns true, so the
    /// check in Restore never stops it.
    /// </summary>
    public bool readRegistry()
    {
      getRegistryValue(keyRememberMe);
      rememberMe = true;

      byte[] buffer;
      if ((buffer = getRegistryValue(keyCloudLastLogin) as byte[]) != null)
      {
        this.login = getUtf8String(buffer);
      }

      if ((buffer = getRegistryValue(keyCloudLastRegion) as byte[]) != null)
      {
        string str = getUtf8String(buffer);
        try
        {
          this.region = LitJson.JsonMapper.ToObject<ServerNode>(str);
        }
        catch
        {
        }
      }
      return true;
    }

    /// <summary>
    /// Returns true at once if already logged in, and false without touching the registry when
    /// Web.ShareOnlineMirror is set. Otherwise it passes a stored ticket to
    /// RevisionControl.CreateTicket with the restored login and region, and the result is whatever
    /// UserInfo.IsLogin reports afterwards. When ticket creation reports wsanysVersionInvalid,
    /// save() rewrites the stored values from the current state.
    /// </summary>
    public bool Restore()
    {
      if (UserInfo.IsLogin)
      {
        return true;
      }

      if (Web.ShareOnlineMirror == true)
      {
        return false;
      }

      if (!readRegistry())
      {
        return false;
      }

      byte[] buffer;
      if ((buffer = getRegistryValue(keyCloudLastTicket) as byte[]) != null)
      {
        ResultInfo res = default(ResultInfo);
        RevisionControl.CreateTicket(getUtf8String(buffer), false, login, region, out res, true);
        if (res.res == Result.wsanysVersionInvalid)
        {
          save();
        }
      }

      return UserInfo.IsLogin;
    }

    /// <summary>
    /// Runs Restore off the calling thread. The answer is called on the thread-pool thread, with
    /// false if Restore throws, so callers that touch UI must marshal back themselves.
    /// </summary>
    public void RequestRestore(Action<bool> answer)
    {
      System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
      {
        try
        {
          answer(Restore());
        }
        catch (Exception e)
        {
          SLog.Write(e.ToString());
          answer(false);
        }
      });
    }

    /// <summary>
    /// Writes nothing when Web.ShareOnlineMirror is set. With remember-me on, each stored value is
    /// rewritten from the current state, or deleted when it is empty. With remember-me off, login
    /// and ticket are removed but email and region are left in place.
    /// </summary>
    public void save()
    {
      if (Web.ShareOnlineMirror == true)
      {
        return;
      }

      setRegistryValue(keyRememberMe, this.rememberMe ? 1 : 0);

      if (this.rememberMe)
      {
        if (!string.IsNullOrEmpty(login))
          setRegistryValue(keyCloudLastLogin, login);
        else
          deleteRegistryValue(keyCloudLastLogin);

        string email = UserInfo.CurrentUserEMail;
        if (!string.IsNullOrEmpty(email))
          setRegistryValue(keyCloudLastEmail, email);
        else
          deleteRegistryValue(keyCloudLastEmail);

        if (region != null)
        {
          var buffer = LitJson.JsonMapper.ToJson(region);
          setRegistryValue(keyCloudLastRegion, buffer);
        }
        else
          deleteRegistryValue(keyCloudLastRegion);

        // Only a non-empty, non-temporary ticket whose user is not pending is stored; otherwise
        // any stored ticket is deleted.
        ITicket ticket = UserInfo.CurrentTicket;
        if (ticket != null && !string.IsNullOrEmpty(ticket.Value) && !ticket.Temporary &&
          UserInfo.CurrentUser != null && !UserInfo.CurrentUser.pending)
        {
          setRegistryValue(keyCloudLastTicket, ticket.Value);
        }
        else
        {
          deleteRegistryValue(keyCloudLastTicket);
        }
      }
      else
      {
        deleteRegistryValue(keyCloudLastLogin);
        deleteRegistryValue(keyCloudLastTicket);
      }
    }

    /// <summary>
    /// Registry value names read and written under subKey in HKEY_CURRENT_USER. Renaming one makes
    /// previously stored values invisible to readRegistry and Restore.
    /// </summary>
    public const string subKeyDefault = @"Software\Daltalia\Beldelin";
    public const string keyCloudLastLogin = @"cloud.last.login_h3620003901";
    public const string keyCloudLastEmail = @"cloud.last.email_h3637004914";
    public const string keyCloudLastRegion = @"cloud.last.region_h3391946374";
    public const string keyCloudLastTicket = @"cloud.last.ticket.v.4.0_h2572516742";
    public const string keyRememberMe = @"cloud.remember.me_h1233859995";
    public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";
    public const string keyLanguage = "CurrentLanguage_h413354046";

    public static string subKey
    {
      get
      {
        return subKeyDefault;
      }
    }

    /// <summary>
    /// Returns the raw value, or null when the key or value is missing or the read fails. Callers
    /// cast the result to byte[] for strings written by setRegistryValue.
    /// </summary>
    public static Object getRegistryValue(string keyName)
    {
      try
      {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
        if (key != null)
        {
          var res = key.GetValue(keyName);
          key.Close();
          return res;
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
      return null;
    }

    /// <summary>
    /// Same lookup as above, but under a caller-supplied subkey of HKEY_CURRENT_USER.
    /// </summary>
    public static Object getRegistryValue(string _subKey, string keyName)
    {
      try
      {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_subKey);
        if (key != null)
        {
          var res = key.GetValue(keyName);
          key.Close();
          return res;
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
      return null;
    }

    /// <summary>
    /// Reverses getUtf8Bytes by dropping one trailing NUL character. For example, bytes 61 62 00
    /// decode to "ab\0" and come back as "ab"; only one terminator is removed.
    /// </summary>
    public static string getUtf8String(byte[] buf)
    {
      string res = System.Text.Encoding.UTF8.GetString(buf);
      if (string.IsNullOrEmpty(res))
      {
        return res;
      }
      else if (res[res.Length - 1] == 0)
      {
        return res.Substring(0, res.Length - 1);
      }
      return res;
    }

    /// <summary>
    /// Appends a single zero byte after the UTF-8 encoding, so "ab" becomes the three bytes 61 62
    /// 00.
    /// </summary>
    public static byte[] getUtf8Bytes(string buf)
    {
      byte[] buffer = System.Text.Encoding.UTF8.GetBytes(buf);
      byte[] res = new byte[buffer.Length + 1];
      System.Array.Copy(buffer, res, buffer.Length);
      res[res.Length - 1] = 0;
      return res;
    }

    /// <summary>
    /// Opens subKey for writing and stores the string as binary. If subKey does not exist,
    /// OpenSubKey returns null and nothing is written, since the key is never created here.
    /// </summary>
    public static void setRegistryValue(string valueName, string value)
    {
      try
      {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
        if (key != null)
        {
          key.SetValue(valueName, getUtf8Bytes(value), Microsoft.Win32.RegistryValueKind.Binary);
          key.Close();
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
    }

    /// <summary>
    /// Stores an int as a DWORD; save() uses it for the remember-me flag as 1 or 0.
    /// </summary>
    private void setRegistryValue(string valueName, int value)
    {
      try
      {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
        if (key != null)
        {
          key.SetValue(valueName, value, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
    }

    /// <summary>
    /// DeleteValue throws for a value that is absent; the exception is caught and logged here, so
    /// callers delete unconditionally.
    /// </summary>
    private void deleteRegistryValue(string valueName)
    {
      try
      {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true);
        if (key != null)
        {
          key.DeleteValue(valueName);
          key.Close();
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
    }
  }


}
