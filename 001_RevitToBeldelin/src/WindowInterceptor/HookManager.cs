/*
 * Installs per-thread Win32 WH_CALLWNDPROCRET hooks so that dialogs of the current thread are
 * answered without a user. One hook is created only when m_force_suppress_enabled is set during a
 * night export. On WM_SHOWWINDOW it clicks OK, Close or Yes in dialogs whose caption matches a
 * fixed list. The other hook handles WM_INITDIALOG of a print save dialog: it writes m_print_file
 * into the edit box and presses Save. Hook handles are kept in static Win32.Hooking fields, and a
 * hook is installed only while its stored handle is zero. Both callbacks find controls with one
 * recursive search over children and siblings.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using static Win32.Hooking;

namespace RevitToBeldelin.WindowInterceptor
{
    public class HookManager : IDisposable
    {
        /// <summary>
        /// The delegates handed to SetWindowsHookEx are held in fields so they stay referenced
        /// while native code may call them.
        /// </summary>
        private HookHandlerDelegate activeDelegate;
        private HookHandlerDelegate activeDelegate_print;
        /// <summary>
        /// This is static and is set before the install check. A print hook that is already
        /// installed therefore uses the newest file name.
        /// </summary>
        private static string m_print_file;
        static private IntPtr owner_window = IntPtr.Zero;
        // Might false block dialog boxes in live connect, so only enable in night exporter
        public static bool m_force_suppress_enabled = false;
        public HookManager()
        {
            if (m_force_suppress_enabled && CommonUtils.IsNightExport  && Win32.Hooking.hookId == IntPtr.Zero)    // it could crash preview connect
            {
                using (Process curProcess = Process.GetCurrentProcess())
                {
                    UnHook(); // Force disable any dialogs

                    Log.Write("Hook dialog suppressor");
                    HookFired = HookCallback;
                    // The instance callback is stored in HookFired. The native hook itself is
                    // registered with Win32.Hooking.HookCallback.
                    activeDelegate = new HookHandlerDelegate(Win32.Hooking.HookCallback);

                    owner_window = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    
                    // A null module together with the current thread id limits the hook to this
                    // thread. It sees each message after the window procedure has returned.
                    Win32.Hooking.hookId = SetWindowsHookEx(WH_CALLWNDPROCRET, activeDelegate, IntPtr.Zero, GetCurrentThreadId());


                    Win32Exception LastError = new Win32Exception(Marshal.GetLastWin32Error());
                    string Message = LastError.Message;
                    if(!String.IsNullOrEmpty(Message))
                    {
                        Log.Write("Hook dialog suppressor has error message: {0}", Message);
                    }
                    else
                    {
                        Log.Write("Hook dialog suppressor was setuped");
                    }
                }
            }
        }

        /// <summary>
        /// The indent pushed here is popped in UnHookPrint. This pairs the "{" and "}" log lines
        /// around everything logged while the hook is active.
        /// </summary>
        public HookManager(string print_fileName)
        {
            m_print_file = print_fileName;
            if (Win32.Hooking.hookId_print == IntPtr.Zero)    // it could crash preview connect
            {
                using (Process curProcess = Process.GetCurrentProcess())
                {
                    UnHookPrint(); // Force disable any dialogs

                    Log.Write(@"Hook print dialog suppressor {");
                    Log.PushIndent(2);
                    HookFired_print = HookCallback_Print;
                    activeDelegate_print = new HookHandlerDelegate(Win32.Hooking.HookCallback_print);

                    owner_window = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    
                    Win32.Hooking.hookId_print = SetWindowsHookEx(WH_CALLWNDPROCRET, activeDelegate_print, IntPtr.Zero, GetCurrentThreadId());

                    int lastError = Marshal.GetLastWin32Error();
                    // A zero error code skips the message lookup. A nonzero code with a message
                    // logs it and returns early, and the handle from SetWindowsHookEx stays
                    // stored.
                    if (lastError != 0)
                    {
                        Win32Exception LastError = new Win32Exception(lastError);
                        string Message = LastError.Message;
                        if (!String.IsNullOrEmpty(Message))
                        {
                            Log.Write("Hook dialog  printsuppressor: {0}", Message);
                            return;
                        }
                    }
                    Log.Write("Hook dialog print suppressor was setuped");
                }
            }
        }

        public void UnHookPrint()
        {
            try
            {
                // Errors are logged rather than thrown. Resetting the handle to zero lets a later
                // constructor install a new print hook.
                if (Win32.Hooking.hookId_print != IntPtr.Zero)
                {
                    Log.Write(@"} Unhook print dialog suppressor");
                    UnhookWindowsHookEx(Win32.Hooking.hookId_print);
                    Win32.Hooking.hookId_print = IntPtr.Zero;
                    Log.PopIndent();
                }
            }
            catch (Exception e)
            {
                Log.Write("Unhook print exception: '{0}'", e.ToString());
            }

        }

        public void UnHook()
        {
            try
            {
                if (Win32.Hooking.hookId != IntPtr.Zero)
                {
                    Log.Write("Unhook dialog suppressor");
                    UnhookWindowsHookEx(Win32.Hooking.hookId);
                    Win32.Hooking.hookId = IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                Log.Write("Unhook exception: '{0}'", e.ToString());
            }
           
        }
        /// <summary>
        /// Runs for each message that returns inside this thread. Messages with a negative code are
        /// not inspected, and every message is passed on to the next hook.
        /// </summary>
        IntPtr HookCallback_Print(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                Win32.CWPRETSTRUCT msg = (Win32.CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.CWPRETSTRUCT));


                if (msg.message == 0x0110) // WM_INITDIALOG
                {
                   
                    GetWindow(msg.hwnd, 4);
                    StringBuilder caption = new StringBuilder(255);
                    GetWindowText(msg.hwnd, caption, 255);


                    // Detect Print dialog
                    if (caption.ToString() == "Save Print Output As" || caption.ToString().Contains("CutePDF"))
                    {
                        IntPtr hDlg = msg.hwnd;

                        Log.Write("Hook is checking printer dialog....");

                        int ihwnd = GetWindow(hDlg, 5);
                        // The edit box is searched from the dialog's first child. Save is pressed
                        // only after a path was written, and its search starts at the dialog
                        // handle.
                        if (EnterPath(ihwnd, m_print_file))
                        {
                            const string button = "&Save";
                            PressButton(msg.hwnd.ToInt32(), button);
                        }
                        
                    }

                }
                
            }
            return CallNextHookEx(Win32.Hooking.HookId_print, nCode, wParam, lParam);
        }
        /// <summary>
        /// Reacts to WM_SHOWWINDOW and logs the caption of every window that is shown. It acts only
        /// on the listed captions, which are compared in lower case except for the exact "Revit".
        /// </summary>
        IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                Win32.CWPRETSTRUCT msg = (Win32.CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.CWPRETSTRUCT));


                if (msg.message == WM_SHOWWINDOW)
                {
                    GetWindow(msg.hwnd, 4);
                    StringBuilder caption = new StringBuilder(255);
                    GetWindowText(msg.hwnd, caption, 255);

                    Log.Write("Dialog appeared: {0}", caption);

                    if (caption.ToString() == "Revit"  
                        || caption.ToString().ToLower().Contains("connector is not")  // connector is not running, wait.
                        || caption.ToString().ToLower().Contains("some numerical data") // Some numerical data 0.000000
                        || (caption.ToString().ToLower().Contains("connector isn't running")) // connector is not running, wait.
                        || caption.ToString().ToLower().Contains("autodesk desktop connector isn't installed")
                        || caption.ToString().ToLower().Contains("requested service not")
                        || caption.ToString().ToLower().Contains("elements lost on import") // Import warning
                        || caption.ToString().ToLower().Contains("load error") // Load as a group, textures not found
                        || caption.ToString().ToLower().Contains("le service demandé est")
                        )
                    {
                        IntPtr hDlg = msg.hwnd;


                        Log.Write("Hook is checking dialog....");

                        // Only the first child's text is checked. The button search below also
                        // starts from that child.
                        int ihwnd = GetWindow(hDlg, (int)GW_CHILD);

                        StringBuilder text = new StringBuilder(255);
                        GetWindowText(new IntPtr(ihwnd), text, 255);

                        if (text.Length == 0) // Otherwise it's message, OK button or other stuff
                        {
                            const string button = "OK";
                            // The buttons are tried in order OK, &Close, &Yes, and the first one
                            // found ends the search. The ampersand is part of the exact title
                            // FindWindowEx has to match.
                            bool result = PressButton(ihwnd, button);
                            Log.Write("Suppress dialog press button '{0}' , result = {1}", button, result.ToString());

                            if (!result)
                            {
                                const string button1 = "&Close";
                                result = PressButton(ihwnd, button1);
                                Log.Write("Suppress dialog press button '{0}' , result = {1}", button1, result.ToString());
                            }
                            if (!result)
                            {
                                const string button2 = "&Yes";
                                result = PressButton(ihwnd, button2);
                                Log.Write("Suppress dialog press button '{0}' , result = {1}", button2, result.ToString());
                            }
                        }
                    }
                }
                
            }
            return CallNextHookEx(Win32.Hooking.HookId, nCode, wParam, lParam);
        }

        

        /// <summary>
        /// The search is depth-first. It looks for a direct child of class Edit with an empty
        /// title, then goes into the first child, then moves on to the next sibling. Each sibling
        /// adds a level of recursion, and a zero handle ends a branch.
        /// </summary>
        bool EnterPath(int ihwnd, string path)
        {
            if (ihwnd != 0)
            {
                IntPtr hDlg =  (IntPtr)FindWindowEx(new IntPtr(ihwnd), IntPtr.Zero, "Edit", "");

                if (hDlg != IntPtr.Zero)
                {
                    StringBuilder text = new StringBuilder(255);
                    GetWindowText(new IntPtr(ihwnd), text, 255);


                    Log.Write("Edit path found");
                    // WM_SETTEXT replaces the edit box text with the full path. It returns true at
                    // the first edit box found, so at most one box is filled.
                    SendMessage(hDlg, WM_SETTEXT, IntPtr.Zero, path);
                    return true;
                }


                int child_hnd = GetWindow(new IntPtr(ihwnd), GW_CHILD);
                if (child_hnd != 0)
                {
                    if (EnterPath(child_hnd, path))
                    {
                        return true;
                    }
                }

                ihwnd = GetWindow(new IntPtr(ihwnd), GW_HWNDNEXT);
                if (EnterPath(ihwnd, path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The traversal matches EnterPath, but it looks for a child of class Button whose title
        /// equals the given text.
        /// </summary>
        bool PressButton(int ihwnd, string button)
        {
            
            if (ihwnd != 0)
            {
                IntPtr hDlg = (IntPtr) FindWindowEx(new IntPtr(ihwnd), IntPtr.Zero, "Button", button);

                if (hDlg != IntPtr.Zero)
                {
                    Log.Write("Button found: {0}. Pushing.", button);
                    // A button-down followed by a button-up with zero parameters acts as a click
                    // at the control's origin.
                    SendMessage(hDlg, WM_LBUTTONDOWN, 0, 0);
                    SendMessage(hDlg, WM_LBUTTONUP, 0, 0); // This is the only way to detect it in Revit 2022
                    return true;
                }

                int child_hnd = GetWindow(new IntPtr(ihwnd), GW_CHILD);
                if (child_hnd != 0)
                {
                    if (PressButton(child_hnd,button))
                    {
                        return true;
                    }
                }

                ihwnd = GetWindow(new IntPtr(ihwnd), GW_HWNDNEXT);
                if (PressButton(ihwnd, button))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Dispose removes only the print hook. The dialog suppressor stays installed until UnHook
        /// is called.
        /// </summary>
        public void Dispose()
        {
            UnHookPrint();
        }
    }
}
