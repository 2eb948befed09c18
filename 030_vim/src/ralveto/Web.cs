/*
 * Widens the process-wide TLS setting once, and only on the PC runtime: the Tls11 and Tls12 flags
 * are OR-ed into what ServicePointManager already allows. If the platform rejects them with
 * NotSupportedException, the previous value is restored and a warning is logged.
 */
using System;
using System.Net;
using System.Web;
using amazon.lib;

namespace ralveto {
  public class Web {
    private const SecurityProtocolType Tls11 = (SecurityProtocolType)0x300;
    private const SecurityProtocolType Tls12 = (SecurityProtocolType)0xc00;
    private const SecurityProtocolType SupportedTls = Tls11 | Tls12;
    /// <summary>
    /// Zero, so a current setting of zero is left as it is rather than replaced by an explicit
    /// list.
    /// </summary>
    private const SecurityProtocolType SystemDefault = 0;

    static bool _securetyProtocolUpdate = false;
    public static void SecuretyProtocolUpdate() {
      if(_securetyProtocolUpdate)
        return; // Only need to do this once
      if(vim.HostApp.runtime == vim.HostApp.Runtime.PC) {
        // Verify if further update is actually needed
        if(ServicePointManager.SecurityProtocol != SystemDefault) {
          // Save current setting to allow rollback
          SecurityProtocolType oldProtocol = ServicePointManager.SecurityProtocol;
          try {
            ServicePointManager.SecurityProtocol |= SupportedTls;
          }
          catch(NotSupportedException) {
            // Rollback Changes
            ServicePointManager.SecurityProtocol = oldProtocol;
            Log.Write(
                "TLS version 1.1 or 1.2 are not supported on this system. Some AWS services will " +
                "refuse traffic. Please consider updating to a system that supports newer security " +
                "protocols.");
          }
        }
      }
      // Set on every path, including a non-PC runtime and a failed update, so later calls never
      // try again.
      _securetyProtocolUpdate = true;
    }

  }
}
