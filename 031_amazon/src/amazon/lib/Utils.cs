/*
 * Helpers for authentication tickets and stream data. CreateTicket turns a JSON login response
 * into a Ticket whose value packs user fields separated by '&'. ExtractUserNameAndToken and
 * GetUserName split that value back, reading its first field as the user name and its second as
 * the token. Copy and GetStreamBytes move stream contents into another stream or a byte array.
 * RequestProjectCacheSize measures a project's cache folder on a worker task and reports the size
 * through the main-thread action queue.
 */
using LitJson;
using System;
using System.Globalization;
using System.IO;

namespace amazon.lib
{
  public static class Utils
  {
    private const string VimedVersionKey = "vimed_version";
    private static string VimedVersionStr
    {
      get
      {
        return 43.ToString();
      }
    }
    public static ITicket CreateTicket(string value, bool temporary)
    {
      return new Ticket(value, temporary);
    }
    /// <summary>
    /// With temporary set, only authTicket is needed: a value abc gives the ticket
    /// "&amp;abc&amp;&amp;&amp;&amp;", which is an empty user name followed by the token. A missing
    /// authTicket or token yields BAD_AUTH_DATA, with ticket left null and email empty.
    /// </summary>
    static internal ResultInfo CreateTicket(JsonData data, bool temporary, out ITicket ticket, out string email)
    {
      ticket = null;
      email = string.Empty;
      if (temporary)
      {
        string ticket1;
        if (!data.TryGetValue("authTicket", out ticket1))
          return new ResultInfo(Result.BAD_AUTH_DATA, null, null);
        ticket = new Ticket("&" + ticket1 + "&&&&", true);
      }
      else
      {
        // expiration is read from the outer object before data is replaced by its token member;
        // when it is missing or empty, the expires value is used for both dates.
        string str1 = null;
        data.TryGetValue("expiration", out str1);
        if (!data.TryGetValue("token", out data))
          return new ResultInfo(Result.BAD_AUTH_DATA, null, null);
        string str2 = null;
        data.TryGetValue("expires", out str2);
        if (string.IsNullOrEmpty(str1))
          str1 = str2;
        DateTime result1 = DateTime.MinValue;
        // A missing or unparseable date leaves DateTime.MinValue, so its ticks field becomes 0.
        DateTime.TryParse(str2, CultureInfo.InvariantCulture, DateTimeStyles.None, out result1);
        long ticks1 = result1.Ticks;
        DateTime result2 = DateTime.MinValue;
        DateTime.TryParse(str1, CultureInfo.InvariantCulture, DateTimeStyles.None, out result2);
        long ticks2 = result2.Ticks;
        string str3 = string.Empty;
        data.TryGetValue("key", out str3);
        // User fields come from token.user when it is present, otherwise from the token object
        // itself.
        if (!data.TryGetValue("user", out JsonData o1))
          o1 = data;
        string role;
        o1.TryGetValue("role", out role);
        string str4 = string.Empty;
        // A pending role ends here with BAD_AUTHORIZE_STATUS, while any exception while reading id
        // is swallowed and leaves the id field empty.
        try
        {
          if (role == "pending")
            return new ResultInfo(Result.BAD_AUTHORIZE_STATUS, null, null);
          str4 = o1["id"].ToString();
        }
        catch
        {
        }
        string fullName = User.GetFullName(o1);
        // '&' in the name becomes '_' so the name cannot split into extra fields.
        string str5 = fullName.Replace('&', '_');
        if (!o1.TryGetValue("email", out email))
          email = "unknown";
        string str6 = string.Empty;
        o1.TryGetValue("avatar", out str6);
        string str7 = string.Empty;
        o1.TryGetValue("uuid", out str7);
        // Field order is name, key, avatar, id, expires ticks, expiration ticks, uuid; the first
        // two are what ExtractUserNameAndToken returns as user name and token.
        string str8 = str5 + "&" + str3 + "&" + str6 + "&" + str4 + "&" + ticks1.ToString() + "&" + ticks2.ToString() + "&" + str7;
        ticket = new Ticket(str8, false);
      }
      return ResultInfo.Ok;
    }

    internal static bool ExtractUserNameAndToken(string ticketString, out string userName, out string token, out string errMsg)
    {
      // Only the first two fields are used and the rest are ignored, while a string with no '&'
      // fails with an error message.
      string[] strArray = ticketString.Split('&');
      userName = token = null;
      errMsg = "";
      if (strArray.Length < 2)
      {
        errMsg = "invalid ticket format";
        return false;
      }
      else
      {
        userName = strArray[0];
        token = strArray[1];
        return true;
      }
    }

    static internal string GetUserName(ITicket ticket)
    {
      // Other ITicket implementations yield null, as does a value with fewer than two fields.
      if (!(ticket is Ticket))
        return null;
      string[] strArray = ticket.Value.Split('&');
      if (strArray.Length < 2)
        return null;
      else
        return strArray[0];
    }

    public static void Copy(Stream source, Stream destination, byte[] buffer)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (destination == null)
        throw new ArgumentNullException("destination");
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (buffer.Length < 128)
        throw new ArgumentException("Buffer is too small", "buffer");
      bool reading = true;
      // Reads until Read returns 0, writing only the bytes actually read each time, then flushes
      // the destination once at the end.
      while (reading)
      {
        int count = source.Read(buffer, 0, buffer.Length);
        if (count > 0)
          destination.Write(buffer, 0, count);
        else
        {
          destination.Flush();
          reading = false;
        }
      }
    }


    public static byte[] GetStreamBytes(Stream s1)
    {
      // Seekable streams are read from the current position to the end. Streams without a Length
      // throw NotSupportedException and are copied in 16 KB chunks instead.
      try
      {
        byte[] buffer = new byte[s1.Length - s1.Position];
        int total = 0;
        int read;
        // Read may return fewer bytes than asked, so it loops; for example, Length 100 at Position
        // 40 gives a 60-byte buffer filled over one or more reads.
        while (total < buffer.Length && (read = s1.Read(buffer, total, buffer.Length - total)) > 0)
          total += read;
        // Shrinks the array if the stream ended before its reported length.
        if (total < buffer.Length)
          Array.Resize(ref buffer, total);
        return buffer;
      }
      catch (NotSupportedException)
      {
        byte[] buffer = new byte[16384];
        using (MemoryStream destination = new MemoryStream())
        {
          Utils.Copy(s1, destination, buffer);
          return destination.ToArray();
        }
      }
    }

    /// <summary>
    /// The bytes a project's local cache takes (its project folder with everything in it),
    /// counted off the calling thread and answered on the main thread; 0 when it has none.
    /// </summary>
    public static void RequestProjectCacheSize(ralveto.ProjectReference reference, Action<ralveto.ProjectReference, long> answer)
    {
      System.Threading.Tasks.Task.Run(() =>
      {
        long size = 0;
        try
        {
          // A null reference or an empty folder name skips the scan and reports 0.
          if (reference != null && !string.IsNullOrEmpty(reference.FolderName))
            size = ralveto.Utils.DirectorySize(ralveto.ProjectReference.MakeProjectDir(reference.FolderName));
        }
        catch (Exception e)
        {
          // Errors while sizing are only logged, and the answer is still delivered, with size 0.
          Log.Write("RequestProjectCacheSize: {0}", e.Message);
        }
        // The callback is queued for the main thread rather than called on the worker, and a null
        // answer is skipped.
        vim.MainThreadActions.Add(() => answer?.Invoke(reference, size));
      });
    }
  }
}
