/*
 * Drives one WPF window that shows the app's dialog steps as tabs: login with two-factor and SSO,
 * proxy setup, project choice, export and import options, progress, errors, and many yes/no
 * prompts. Each show_* method stores a one-shot answer callback in a field, fills its tab, and
 * calls showTab. showTab makes that tab visible, hides the previous one and records what to run
 * when the window closes. Buttons and window closing hand the stored callback a result after
 * clearing the field, so each prompt answers at most once. The *Async wrappers turn those
 * callbacks into Tasks that a CancellationToken can also complete with UserCancel, and several RPC
 * and event replies are queued to MainThreadActions or the Dispatcher before controls change.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using DorviLin;
using RPC = DorviLin.RPC;
using BribeRo.Tabs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;
using static amazon.lib.Web;
using ralveto;
using vim;
using vimp = ralveto.Project;
using WindowSnap;
using Utils = ralveto.Utils;

namespace BribeRo
{
    public partial class MarkersWindow : Window
    {
        
        /// <summary>
        /// Created in OnSourceInitialized once the window has a handle, and null before that, which
        /// is why the size handler reads IsSnapped through ?. with a false fallback.
        /// </summary>
        private WindowSnap.WindowSnap _windowSnap;
        
        /// <summary>
        /// Closes the window without letting the current tab veto it: forceClose makes
        /// OnWindowClosing skip its cancel logic, while OnClosed still runs the current tab's close
        /// callback.
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }

        /// <summary>
        /// Set only by close(). wait_WindowClosed also reads it, so a programmatic close drops the
        /// wait tab's cancel callback instead of running it.
        /// </summary>
        bool forceClose = false;

        /// <summary>
        /// Decides whether a user close goes ahead. With no close callback, or with a closing
        /// predicate, the close is cancelled unless the predicate returns false. A tab that has
        /// only a close callback lets the window close and receives that callback from OnClosed.
        /// Example: the progress tab's predicate cancels the running request and returns true, so
        /// the window stays open showing the cancelling text.
        /// </summary>
        void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!forceClose)
            {
                if (current_close == null || current_closing != null)
                {
                    e.Cancel = current_closing != null ? current_closing() : true;
                }
            }
            SLog.Write("OnWindowClosing (cancel=" + e.Cancel + ")");
        }

        /// <summary>
        /// Runs after the window is gone. It unregisters the window from App.THIS and, only while
        /// App.THIS exists, fires the active tab's close callback so its pending prompt gets its
        /// close-time result.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.markersWindow = null;
                if (current_close != null)
                {
                    current_close();
                }
            }
            SLog.Write("OnClosed");
            base.OnClosed(e);
        }

        /// <summary>
        /// Wires the Closing handler plus two static notifications, connection changes and user
        /// info changes, both of which end in a refresh of the sign buttons.
        /// </summary>
        public MarkersWindow()
        {
            InitializeComponent();
            App.SetWindowIco(this);

            Closing += new System.ComponentModel.CancelEventHandler(OnWindowClosing);
            amazon.lib.Web.OnConnectionChanged += new Action<bool>(OnConnectionChanged);
            UserInfo.OnChange += updateSignControl;
        }

        /// <summary>
        /// After the first render, height is capped to the primary screen, resizing is turned on,
        /// and top_grid's maximum is pinned to the window's current size;
        /// MarkersWindow_OnSizeChanged keeps that cap in step afterwards.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            MaxHeight = SystemParameters.PrimaryScreenHeight;
            
            ResizeMode = ResizeMode.CanResize;
            top_grid.MaxWidth = Width;
            top_grid.MaxHeight = Height;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Topmost follows a debug setting, and most show methods restore it to this value each
            // time they re-activate the window.
            Topmost = Utils.Debug.Topmost;
        }

        void OnConnectionChanged(bool isConnected)
        {
            // The refresh is queued to MainThreadActions rather than run in the connection
            // callback, so the sign controls are updated from the main-thread queue.
            vim.MainThreadActions.Add(() =>
            {
                updateSignControl();
            });
        }
        
        /// <summary>
        /// Calls updateProperties on the sign buttons listed here: the window's own sing controls
        /// and the SignButton inside several tabs. A sign button that is not listed here is not
        /// refreshed on login or connection changes.
        /// </summary>
        public void updateSignControl()
        {
            sing0.updateProperties();
            SelectProjectNewOrExistTab.SignButton.updateProperties();
            sing2.updateProperties();
            sing3.updateProperties();
            sing4.updateProperties();
            SceneTab.SignButton.updateProperties();
            ExportOptionsTab.SignButton.updateProperties();
            ImportOptionsTab.SignButton.updateProperties();
            sing7.updateProperties();
            sing8.updateProperties();
            NightTab.SignButton.updateProperties();
            sing10.updateProperties();
            sing11.updateProperties();
            sing12.updateProperties();
            sing13.updateProperties();
            sing14.updateProperties();
            sing15.updateProperties();
            LinkTab.SignButton.updateProperties();
            ModelPositioningTab.SignButton.updateProperties();
            sing17.updateProperties();
            sing18.updateProperties();
            MergeTab.SignButton.updateProperties();
            sing20.updateProperties();
            sing21.updateProperties();
            sing22.updateProperties();
            sing23.updateProperties();
            sing24.updateProperties();
        }

        /// <summary>
        /// Tab currently shown; showTab compares the next tab against it to decide whether to hide
        /// it.
        /// </summary>
        FrameworkElement current_tab = null;
        /// <summary>
        /// Run by OnClosed when the window closes while this tab is current; showTab replaces it on
        /// every switch.
        /// </summary>
        Action current_close = null;
        /// <summary>
        /// Optional predicate asked by OnWindowClosing; returning true cancels the close.
        /// </summary>
        Func<bool> current_closing = null;
        /// <summary>
        /// Pending cancel callback of the wait tab, invoked at most once and only when
        /// wait_cancel_enable is true.
        /// </summary>
        Action wait_cancel_answer;
        bool wait_cancel_enable;
        /// <summary>
        /// One-shot receiver of the login result; login_end clears it before calling it.
        /// </summary>
        Action<App.ResultExt> login_answer;
        /// <summary>
        /// Server list loaded by loginInit. Item 0 of region_list is the auto-detect entry, so list
        /// index i maps to nodes[i - 1] there, while the SSO list maps index i to nodes[i].
        /// </summary>
        ServerNodes login_nodes;
        /// <summary>
        /// Filled in the background by loginInit and used by the SSO region picker to preselect a
        /// node; null if the request failed or has not returned yet.
        /// </summary>
        string login_nearest_region_id;
        bool onlyProxy;
        /// <summary>
        /// Region, key and method returned by the first login step and sent back with the
        /// two-factor code. The method value "google" picks the authenticator tab; any other value
        /// picks the email tab.
        /// </summary>
        ServerNode l2fa_region;
        string l2fa_key;
        string l2fa_method;
        /// <summary>
        /// Pending delayed action that reveals the email resend link, kept so startWaitResend can
        /// remove it before scheduling a new one.
        /// </summary>
        Action refResendAction;
        Action<CreateProjectParams, bool> new_answer;
        Action<bool, bool> convert_answer;
        Action<bool> error_renew_answer;

        /// <summary>
        /// Makes tab the visible one and installs its close handlers. A null tab clears current_tab
        /// but still hides the previous tab. Both handlers are replaced on every call, so the old
        /// tab's handlers never run after a switch. Show() is called only when a previous tab
        /// existed and the window is hidden, so the very first call does not show the window from
        /// here.
        /// </summary>
        public void showTab(FrameworkElement tab, Action on_close, Func<bool> current_closing = null)
        {
            FrameworkElement prev_tab = current_tab;

            if (tab != null)
            {
                current_tab = tab;
                tab.Visibility = Visibility.Visible;
            }
            else
                current_tab = null;

            // Reset first so that passing null leaves no close callback, which makes
            // OnWindowClosing cancel user closes unless a closing predicate says otherwise.
            current_close = null;
            if (on_close != null)
            {
                current_close = on_close;
            }
            this.current_closing = current_closing;
            if (prev_tab != null)
            {
                // Skipped when the same tab is shown again, so re-showing a tab does not hide it.
                if (prev_tab != tab)
                    prev_tab.Visibility = Visibility.Hidden;
                if (!this.IsVisible)
                {
                    Show();
                    ShowInTaskbar = true;
                }
            }
        }

        /// <summary>
        /// Drops the listed answer callbacks without calling them and cancels a running progress
        /// request. show_error and show_warning call it first, so the prompts cleared here can no
        /// longer report a result once the error or warning tab is up.
        /// </summary>
        void clear()
        {
            wait_cancel_answer = null;
            login_answer = null;
            current_close = null;
            current_closing = null;

            SelectProjectNewOrExistTab.Answer = null;
            new_answer = null;
            convert_answer = null;

            SceneTab.Answer = null;
            ExportOptionsTab.Answer = null;
            ImportOptionsTab.Answer = null;
                        
            ModelPositioningTab.Answer = null;

            // CancelRequest is sent before the reference is dropped. OnUpdate checks progressAsync
            // for null, so late updates are ignored after this.
            if (progressAsync != null)
            {
                progressAsync.CancelRequest();
                progressAsync = null;
            }

            NightTab.Answer = null;
            region_answer = null;
            lock_answer = null;
            selection_answer = null;
            renew_answer = null;
            MergeTab.Answer = null;
        }

        /// <summary>
        /// Status text for each WaitMessageId. show_wait indexes it directly, so a new enum value
        /// without an entry here throws KeyNotFoundException.
        /// </summary>
        Dictionary<WaitMessageId, string> waitMessages = new Dictionary<WaitMessageId, string>
        {
            { WaitMessageId.RestoreLogin, LocResources.Resources.Status_LoggingIn },
            { WaitMessageId.CheckVersion, LocResources.Resources.Status_CheckingVersion },
            { WaitMessageId.LockProject, LocResources.Resources.Status_ProjectLocked },
            { WaitMessageId.UpdateProject, LocResources.Resources.Status_GettingChanges },
            { WaitMessageId.ConvertProject, LocResources.Resources.Status_ConvertingProject},
            { WaitMessageId.UpdateViewer, LocResources.Resources.Status_PushingViewer },
            { WaitMessageId.LoadMarkers, LocResources.Resources.Status_GettingIssues },
            { WaitMessageId.SaveMarkers, LocResources.Resources.Status_SavingClashes },
            { WaitMessageId.GetViewes, LocResources.Resources.Status_GetViewes},
            { WaitMessageId.LockingProject, LocResources.Resources.Status_ProjectLocking},
            { WaitMessageId.GetLinks, LocResources.Resources.Status_GetLinks},
        };

        /// <summary>
        /// Shows the wait tab with a status message. cancel_answer runs at most once, from the
        /// Cancel button or when the user closes the window, and only if cancel_enable is true.
        /// With it false the button is hidden; closing the window still goes ahead but calls
        /// nothing.
        /// </summary>
        public void show_wait(Action cancel_answer, WaitMessageId msgId, bool cancel_enable = true)
        {
            wait_cancel_answer = cancel_answer;
            wait_cancel_enable = cancel_enable;
            wait_msg.Text = waitMessages[msgId];
            wait_cancel.Visibility = cancel_enable ? Visibility.Visible : Visibility.Hidden;
            showTab(tab_wait, wait_WindowClosed);
        }

        void wait_WindowClosed()
        {
            if (forceClose)
            {
                wait_cancel_answer = null;
                return;
            }
            if (wait_cancel_answer != null && wait_cancel_enable)
            {
                // The callback is copied and the field cleared before invoking, so the callback
                // may show another tab and set a new answer without it being wiped, and a second
                // click or close does nothing. The other answer handlers in this class follow the
                // same one-shot pattern.
                Action a = wait_cancel_answer;
                wait_cancel_answer = null;
                a();
            }
        }

        private void wait_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (wait_cancel_answer != null && wait_cancel_enable)
            {
                Action a = wait_cancel_answer;
                wait_cancel_answer = null;
                a();
            }
        }

        /// <summary>
        /// Resets the login and proxy fields from stored settings and shows the combined
        /// login/proxy tab. answer gets the final result, or UserCancel if the window closes first.
        /// </summary>
        public void show_login(Action<App.ResultExt> answer)
        {
            login_answer = answer;
            loginInit();
            proxyInit();
            showTab(tab_login_proxy, login_WindowClosed);
        }

        /// <summary>
        /// Task form of show_login. TrySetResult lets whichever comes first win: the login result,
        /// or token cancellation, which yields UserCancel. Cancelling the token does not hide the
        /// tab or clear login_answer.
        /// </summary>
        public Task<ResultShowLogin> show_loginAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultShowLogin>();

            // The login field of ResultShowLogin is not set by either path; callers read resExt.
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowLogin { resExt = App.ResultExt.UserCancel }));

            show_login(resExt => tcs.TrySetResult(new ResultShowLogin { resExt = resExt }));

            return tcs.Task;
        }

        /// <summary>
        /// Result of the link tab. The cancel constructor gives false, false and 0 with the passed
        /// ResultExt; the other public constructor always carries an Ok ResultExt.
        /// </summary>
        public readonly struct ResultShowLink
        {
            public readonly App.ResultExt resExt;
            public readonly bool changeLink;
            public readonly bool changeScene;
            public readonly int selectedPositioningTypeIndex;

            public ResultShowLink(App.ResultExt resExt)
                : this(resExt, false, false, 0)
            {
            }

            public ResultShowLink(bool changeLink, bool changeScene, int selectedPositioningTypeIndex)
                : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), changeLink, changeScene, selectedPositioningTypeIndex)
            {

            }
            
            
            ResultShowLink(App.ResultExt resExt, bool changeLink, bool changeScene, int selectedPositioningTypeIndex)
            {
                this.resExt = resExt;
                this.changeLink = changeLink;
                this.changeScene = changeScene;
                this.selectedPositioningTypeIndex = selectedPositioningTypeIndex;
            }
        }

        /// <summary>
        /// Result of the export positioning tab. PositioningName is always the enum value's
        /// ToString(); a result built from a ResultExt alone carries Origin and its name.
        /// </summary>
        public readonly struct ResultShowExportPositioningTab
        {
            public App.ResultExt ResultExt { get; }
            public PositioningType PositioningType { get; }
            public string PositioningName { get; }

            public ResultShowExportPositioningTab(App.ResultExt resultExt)
                : this(resultExt, PositioningType.Origin, PositioningType.Origin.ToString())
            {
            }

            public ResultShowExportPositioningTab(PositioningType positioningType)
                : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), positioningType, positioningType.ToString())
            {
                
            }

            ResultShowExportPositioningTab(App.ResultExt resultExt,
                PositioningType positioningType,
                string positioningName)
            {
                ResultExt = resultExt;
                PositioningType = positioningType;
                PositioningName = positioningName;
            }
        }

        /// <summary>
        /// Result of the model positioning tab. The ResultExt form uses Mode.None, positioning 0
        /// and an empty SelectionStorageItemLIIL; the positioning-only form selects
        /// UseThisModelsCoordinates; the full form is Ok with the given values.
        /// </summary>
        public readonly struct ResultShowModelPositioning
        {
            public readonly App.ResultExt resExt;
            public readonly ModelPositioningTab.Mode selectedMode;
            public readonly PositioningType positioning;
            public readonly vim.SearchProto.SelectionStorageItemLIIL liil;

            public ResultShowModelPositioning(App.ResultExt resExt)
                : this(resExt, ModelPositioningTab.Mode.None, 0, new SearchProto.SelectionStorageItemLIIL())
            {
            }

            public ResultShowModelPositioning(PositioningType positioning)
                : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), ModelPositioningTab.Mode.UseThisModelsCoordinates, positioning, new SearchProto.SelectionStorageItemLIIL())
            {

            }

            public ResultShowModelPositioning(ModelPositioningTab.Mode selectedMode, PositioningType positioning, vim.SearchProto.SelectionStorageItemLIIL liil)
                : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), selectedMode, positioning, liil)
            {

            }

            ResultShowModelPositioning(
                App.ResultExt resExt,
                ModelPositioningTab.Mode selectedMode,
                PositioningType positioning,
                vim.SearchProto.SelectionStorageItemLIIL liil)
            {
                this.resExt = resExt;
                this.selectedMode = selectedMode;
                this.positioning = positioning;
                this.liil = liil;
            }
        }

        /// <summary>
        /// Closing the window while the login tab is current reports UserCancel.
        /// </summary>
        void login_WindowClosed()
        {
            login_end(App.ResultExt.UserCancel);
        }

        /// <summary>
        /// One-shot delivery of the login outcome; later calls find login_answer null and do
        /// nothing.
        /// </summary>
        void login_end(App.ResultExt resExt)
        {
            if (login_answer != null)
            {
                Action<App.ResultExt> a = login_answer;
                login_answer = null;
                a(resExt);
            }
        }

        /// <summary>
        /// Wraps a license so list controls that display items through ToString show its name.
        /// </summary>
        public class UILicense
        {
            public UserInfo.License license;
            public override string ToString()
            {
                return license.name;
            }
        }

        /// <summary>
        /// Fills the login form from the user settings read from the registry and rebuilds the
        /// region list as one auto-detect entry followed by one localized entry per server node.
        /// The nearest-region request runs in the background and only stores its id for the SSO
        /// picker.
        /// </summary>
        void loginInit()
        {
            Usr usr = App.ShareGUI.usr;

            usr.readRegistry();

            login.Text = usr.login;
            remember.IsChecked = usr.rememberMe;

            login_nearest_region_id = null;
            // Only a successful reply stores the id; on failure login_nearest_region_id stays null
            // and the SSO picker uses its fallback.
            amazon.lib.Web.RequestNearestRegionId((ResultInfo resInfo, string id) =>
            {
                if (resInfo.IsOk)
                    login_nearest_region_id = id;
            });

            region_list.Items.Clear();
                        
            region_list.Items.Add(LocResources.Resources.AutoDetect);

            region_list.SelectedIndex = 0;
            login_nodes = null;
            // GetServersList fills login_nodes by ref. If it stays null, sign_in_Click sends a
            // null region; if it has no nodes, only the auto entry is offered and sign-in uses
            // login_nodes.auto.
            amazon.lib.Web.GetServersList(ref login_nodes);
            if (login_nodes != null)
                if (login_nodes.nodes != null && login_nodes.nodes.Count > 0)
                {
                    foreach (var node in login_nodes.nodes)
                    {
                        region_list.Items.Add(regionI18N(node.id));
                    }
                }
        }
        

        /// <summary>
        /// Opens the password-reset page in the default browser.
        /// </summary>
        private void forgot_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://product.example/user/forgot");
        }

        /// <summary>
        /// Opens the registration page in the default browser.
        /// </summary>
        private void sign_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.product.example/user/register");
        }

        /// <summary>
        /// Routes a login result. Success or the A3 notice ends login; the two-factor notice swaps
        /// the login tab for the authenticator or email code tab; any other result is logged and
        /// mapped to a localized message in login_error, with codes not listed falling back to the
        /// internal-error text.
        /// </summary>
        void sing_in_onLogin(ResultInfo resInfo)
        {
            if (resInfo.IsOk || resInfo.res == amazon.lib.Result.ResultA3Notice)
            {
                login_end(new App.ResultExt(resInfo));
            }
            else if (resInfo.res == amazon.lib.Result.Result2faNotice)
            {
                tab_login.Visibility = Visibility.Hidden;
                // l2fa_method was stored by the sign-in reply just before this call; only the
                // exact value "google" selects the authenticator tab.
                if (l2fa_method == "google")
                {
                    tab_2fa_google.Visibility = Visibility.Visible;
                    tab_2fa_google.IsSelected = true;
                }
                else
                {
                    tab_2fa_email.Visibility = Visibility.Visible;
                    tab_2fa_email.IsSelected = true;
                    // On the email path the resend link starts hidden and reappears only after the
                    // delay set in startWaitResend.
                    startWaitResend();
                }
            }
            else
            {
                Result resErr = resInfo.res;
                string err_str = string.Empty;
                SLog.Write("Login error: {0}", resInfo.ToString());

                // Connection failures add the proxy hint only when a proxy is switched on.
                if (resErr == Result.ResultConnectionAborted || resErr == Result.ConnectionError)
                {
                    err_str = LocResources.Resources.Warning_ServerUnreachable;
                    if (amazon.lib.Web.ProxySettings.IsOn)
                    {
                        err_str += " " + LocResources.Resources.PleaseCheckProxy;
                    }

                }
                else if (resErr == Result.AuthentificationFailure || resErr == Result.ResultAuth2)
                    err_str = LocResources.Resources.Error_IncorrectLogin;
                else if (resErr == Result.ResultClientUpdate)
                    err_str = LocResources.Resources.InstallNewVersion;
                else if (resErr == Result.InternalError)
                    err_str = LocResources.Resources.Error_Internal;
                else if (resErr == Result.ResultEmailNotValidated)
                    err_str = LocResources.Resources.Error_RegistrationNotConfirmed;
                else if (resErr == Result.ResultA1)
                    err_str = "You don't have a valid Evvirel license";
                else
                    err_str = LocResources.Resources.Error_Internal;
                login_error.Text = err_str;
            }
        }

        /// <summary>
        /// Fired by MainThreadActions after the delay. It clears the stored reference first, so
        /// startWaitResend will not try to remove an action that has already run.
        /// </summary>
        void resendAction()
        {
            refResendAction = null;
            b2fa_email_resend.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Restarts the resend countdown: removes any pending reveal action, hides the link and
        /// schedules resendAction with a delay of 60 in MainThreadActions' own units. Because the
        /// old action is removed first, repeated resends never leave two reveals pending.
        /// </summary>
        void startWaitResend()
        {
            if (refResendAction != null) 
            {
                vim.MainThreadActions.Rem(refResendAction);
            }
            b2fa_email_resend.Visibility = Visibility.Hidden;
            refResendAction = resendAction;
            vim.MainThreadActions.Add(60, refResendAction);
        }

        /// <summary>
        /// Resolves the region from the list, rejects a blank login or password locally as
        /// ResultNoCredentials, then disables the whole window until the first login step replies.
        /// </summary>
        private void sign_in_Click(object sender, RoutedEventArgs e)
        {
            ServerNode region = null;
            if (login_nodes != null)
            {
                if (region_list.SelectedIndex == 0)
                {
                    region = login_nodes.auto;
                }
                else
                {
                    // Example: the third list item has index 2 and maps to nodes[1], because index
                    // 0 is the auto entry.
                    region = login_nodes.nodes[region_list.SelectedIndex - 1];
                }
            }
            if (string.IsNullOrWhiteSpace(login.Text) || string.IsNullOrWhiteSpace(password.Password))
            {
                sing_in_onLogin(new ResultInfo(Result.ResultNoCredentials));
                return;
            }
            IsEnabled = false;
            
            // The reply stores region, key and method before routing, because both two-factor tabs
            // send them back together with the code.
            App.ShareGUI.usr.RequestLogin2fa(login.Text, password.Password, region, remember.IsChecked == true, (ServerNode reg, string key, string method, ResultInfo resInfo) =>
            {
                IsEnabled = true;
                l2fa_region = reg;
                l2fa_key = key;
                l2fa_method = method;
                sing_in_onLogin(resInfo);
            });
        }

        /// <summary>
        /// Strips every non-digit after each edit and enables Next only for exactly six digits.
        /// Example: typing "12 34-56" leaves "123456" and enables Next, while "12345" keeps it
        /// disabled. Setting Text raises TextChanged again, but that second pass changes nothing.
        /// </summary>
        private void Box_2fa_google_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            box_2fa_google_code.Text = Regex.Replace(box_2fa_google_code.Text, "[^0-9]+", "");
            b2fa_google_next.IsEnabled = box_2fa_google_code.Text.Length == 6 ;         
        }

        /// <summary>
        /// Returns to the password form and clears the password, so it must be typed again before
        /// the next first-step login.
        /// </summary>
        private void b2fa_google_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_google.Visibility = Visibility.Hidden;
            password.Password = string.Empty;
        }

        /// <summary>
        /// Sends the code with the key, region and method from the first step. Success or the A3
        /// notice ends login; any other result only shows the inline error, so the user can retry.
        /// </summary>
        private void b2fa_google_next_Click(object sender, RoutedEventArgs e)
        {
            text_2fa_google_error.Visibility = Visibility.Hidden;
            // Next is enabled only with six digits, but an empty box is still rejected here with
            // the inline error.
            if (string.IsNullOrEmpty(box_2fa_google_code.Text))
            {
                text_2fa_google_error.Visibility = Visibility.Visible;
                return;
            }
            IsEnabled = false;
            App.ShareGUI.usr.Request2fa( login.Text, l2fa_region,  remember.IsChecked == true, l2fa_key, box_2fa_google_code.Text, l2fa_method, (ResultInfo resInfo) =>
            {
                IsEnabled = true;
                if (resInfo.IsOk || resInfo.res == amazon.lib.Result.ResultA3Notice)
                {
                    login_end(new App.ResultExt(resInfo));
                }
                else
                {
                    SLog.Write("Login 2fa error: {0}", resInfo.ToString());
                    text_2fa_google_error.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Switches from the authenticator to an emailed one-time code. It requests the code with
        /// the typed login and password and, on success, stores the new key, forces the method to
        /// "email" and moves to the email tab with the resend countdown running. Failure is only
        /// logged and the window is re-enabled.
        /// </summary>
        private void b2fa_google_one_time_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IsEnabled = false;
            amazon.lib.RevisionControl.Request2faOneTime( login.Text, password.Password.ToCharArray(), "email",
            (string key, ResultInfo resInfo) =>
            {
                IsEnabled = true;
                if (resInfo.IsOk)
                {
                    l2fa_key = key;
                    l2fa_method = "email";
                    tab_2fa_google.Visibility = Visibility.Hidden;
                    tab_2fa_email.Visibility = Visibility.Visible;
                    tab_2fa_email.IsSelected = true;
                    startWaitResend();
                }
                else
                    SLog.Write("Login 2fa one time error: {0}",resInfo.ToString());
            }
            );
        }

        /// <summary>
        /// Same digit filter and six-digit rule as the authenticator box.
        /// </summary>
        private void Box_2fa_mail_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            box_2fa_email_code.Text = Regex.Replace(box_2fa_email_code.Text, "[^0-9]+", "");
            b2fa_email_next.IsEnabled = box_2fa_email_code.Text.Length == 6;
        }

        private void b2fa_email_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_email.Visibility = Visibility.Hidden;
            password.Password = string.Empty;
        }

        /// <summary>
        /// Email variant of the code submission, with the same routing of success, the A3 notice
        /// and errors.
        /// </summary>
        private void b2fa_email_next_Click(object sender, RoutedEventArgs e)
        {
            text_2fa_email_error.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(box_2fa_email_code.Text))
            {
                text_2fa_email_error.Visibility = Visibility.Visible;
                return;
            }
            IsEnabled = false;
            App.ShareGUI.usr.Request2fa(login.Text, 
                l2fa_region,
                remember.IsChecked == true, 
                l2fa_key, 
                box_2fa_email_code.Text, 
                l2fa_method, (ResultInfo resInfo) =>
            {
                IsEnabled = true;
                if (resInfo.IsOk || resInfo.res == amazon.lib.Result.ResultA3Notice)
                {
                    login_end(new App.ResultExt(resInfo));
                }
                else
                {
                    SLog.Write("Login 2fa error: {0}", resInfo.ToString());
                    text_2fa_email_error.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Asks for another email code with the stored key. Only a successful reply restarts the
        /// countdown, so after a failure the link stays visible for another try.
        /// </summary>
        private void b2fa_email_resend_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IsEnabled = false;
            amazon.lib.RevisionControl.Request2faResend(l2fa_key, (ResultInfo resInfo) =>
            {
                IsEnabled = true;
                SLog.Write("Login 2fa resend result: {0}", resInfo.ToString());
                if (resInfo.IsOk)
                {
                    startWaitResend();
                }
            });
        }

        /// <summary>
        /// Opens the hyperlink target with the system's default handler.
        /// </summary>
        private void b2fa_email_support_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Restores the login and proxy tabs, hides both SSO tabs and brings the window to the
        /// front with its debug Topmost value, undoing the Topmost=false set before the browser
        /// opened.
        /// </summary>
        void sso_return_gui()
        {
            tab_login.Visibility = Visibility.Visible;
            tab_proxy.Visibility = Visibility.Visible;
            tab_region_sso.Visibility = Visibility.Hidden;
            tab_sso.Visibility = Visibility.Hidden;
            tab_login.IsSelected = true;

            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
        }

        /// <summary>
        /// Builds the SSO region picker from login_nodes without an auto entry, so list index i is
        /// nodes[i] here, unlike region_list. Without any nodes, nothing changes and the login tab
        /// stays.
        /// </summary>
        private void sign_in_with_sso_Click(object sender, RoutedEventArgs e)
        {
            sso_region_list.Items.Clear();
            if (login_nodes != null)
            {
                if (login_nodes.nodes != null && login_nodes.nodes.Count > 0)
                {
                    foreach (var node in login_nodes.nodes)
                    {
                        sso_region_list.Items.Add(regionI18N(node.id));
                    }
                    if (sso_region_list.Items.Count > 0)
                    {
                        // Default choice is the node whose id equals the nearest region id, or the
                        // fixed fallback id when none was found; with no match it stays at index
                        // 0. Example: node ids a, b, c with nearest id b select index 1.
                        int def_idx = 0;
                        string nearest_id = login_nearest_region_id;
                        if (string.IsNullOrEmpty(nearest_id)) 
                        {
                            nearest_id = "us-east-1"; // u.s backup
                        }
                        for (int i = 0; i < login_nodes.nodes.Count; ++i)
                        {
                            if (login_nodes.nodes[i].id == nearest_id)
                            {
                                def_idx = i;
                                break;
                            }
                        }
                        sso_region_list.SelectedIndex = def_idx;
                    }
                    tab_login.Visibility = Visibility.Hidden;
                    tab_proxy.Visibility = Visibility.Hidden;
                    tab_region_sso.Visibility = Visibility.Visible;
                    tab_region_sso.IsSelected = true;
                }
            }

        }

        /// <summary>
        /// Starts SSO for the chosen node and, on success, opens the returned login address in the
        /// browser and shows the SSO waiting tab; on failure nothing visible changes.
        /// </summary>
        private void sign_in_sso_Click(object sender, RoutedEventArgs e)
        {
            if (sso_region_list.Items.Count > 0)
            {
                if (sso_region_list.SelectedIndex >= 0)
                {
                    amazon.lib.RevisionControl.RequestSsoInit(login_nodes.nodes[sso_region_list.SelectedIndex], (ResultInfo resInfo, string path_to_login) =>
                    {
                        if (resInfo.IsOk)
                        {
                            Topmost = false; // for processing activation
                            Process.Start(path_to_login);
                            tab_region_sso.Visibility = Visibility.Hidden;
                            tab_sso.Visibility = Visibility.Visible;
                            sso_error.Visibility = Visibility.Hidden;
                            tab_sso.IsSelected = true;
                        }
                    });
                }
            }
        }

        private void sign_in_sso_cancel_Click(object sender, RoutedEventArgs e)
        {
            sso_return_gui();
        }

        private void sso_cancel_Click(object sender, RoutedEventArgs e)
        {
            sso_return_gui();
        }

        /// <summary>
        /// Checks whether the browser login finished. ResultUserCancel keeps the user on the SSO
        /// tab with the error shown. Any other result returns to the login tab, and only success or
        /// the A3 notice continues into sing_in_onLogin, which ends login; other failures return
        /// without a message.
        /// </summary>
        private void sso_ok_Click(object sender, RoutedEventArgs e)
        {
            amazon.lib.RevisionControl.RequestSsoCheck((ResultInfo resInfo) =>
            {
                if (resInfo.res != Result.ResultUserCancel)
                {
                    sso_return_gui();
                    if (resInfo.IsOk || resInfo.res == amazon.lib.Result.ResultA3Notice)
                    {
                        sing_in_onLogin(resInfo);
                    }
                }
                else
                {
                    sso_error.Visibility = Visibility.Visible;
                }
            });
        }


        /// <summary>
        /// Loads the saved proxy settings into the form; the system-proxy box always starts
        /// unchecked.
        /// </summary>
        void proxyInit()
        {
            Utils.ProxySetting proxy_set = Utils.GlobalConfig.GetProxySettings();

            UseProxy.IsChecked = proxy_set.IsOn;
            UseSystem.IsChecked = false;
            Address.Text = proxy_set.host;
            Port.Text = proxy_set.port.ToString();
            Username.Text = proxy_set.UserName;
            Password.Password = proxy_set.Password;
            UpdateEnable();
        }

        /// <summary>
        /// PreviewTextInput filter: typed text that contains a non-digit is rejected, so keystrokes
        /// into the port box only add digits.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Proxy fields are enabled only while UseProxy is checked. Address and port are also
        /// disabled when the system proxy is chosen, because proxy_Apply then takes them from the
        /// OS; user name and password stay editable.
        /// </summary>
        void UpdateEnable()
        {
            bool en0 = UseProxy.IsChecked == true;
            bool en1 = UseSystem.IsChecked == true;
            UseSystem.IsEnabled = en0;
            Address.IsEnabled = en0 && !en1;
            lAddress.IsEnabled = en0 && !en1;
            Port.IsEnabled = en0 && !en1;
            lPort.IsEnabled = en0 && !en1;
            Username.IsEnabled = en0;
            lUsername.IsEnabled = en0;
            Password.IsEnabled = en0;
            lPassword.IsEnabled = en0;
        }

        private void UseProxy_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void proxy_Click(object sender, RoutedEventArgs e)
        {
            proxy_Apply();
        }

        /// <summary>
        /// Turns the proxy off and rechecks the connection, with the window disabled until the
        /// reply. If connected, it closes the window when onlyProxy is set or the user is already
        /// logged in, and otherwise moves to the login tab; if not connected, it shows the
        /// unreachable warning.
        /// </summary>
        void noProxyApply()
        {
            IsEnabled = false;
            amazon.lib.Web.TurnProxyOff((Result res) =>
            {
                IsEnabled = true;
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                        close();
                    else
                    {
                        if (UserInfo.IsLogin)
                            close();
                        else
                            tabs.SelectedItem = tab_login;
                    }
                }
                else
                    System.Windows.MessageBox.Show(LocResources.Resources.Warning_ServerUnreachable, LocResources.Resources.Warning);
            });
        }

        /// <summary>
        /// Stores the settings in Web.ProxySettings and applies them with a connection check. The
        /// outcome rules match noProxyApply, but failure shows the failed-to-connect warning.
        /// </summary>
        void proxyApply(Utils.ProxySetting set)
        {
            IsEnabled = false;
            amazon.lib.Web.ProxySettings = set;
            amazon.lib.Web.ApplyChangesAndCheck((Result res) =>
            {
                IsEnabled = true;
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                        close();
                    else
                    {
                        if (UserInfo.IsLogin)
                            close();
                        else
                            tabs.SelectedItem = tab_login;
                    }
                }
                else
                    System.Windows.MessageBox.Show(LocResources.Resources.Warning_FailedToConnectToCloud, LocResources.Resources.Warning);
            });
        }

        /// <summary>
        /// Builds settings from the form. With the system option, the OS proxy for the service
        /// domain is looked up: when GetProxy returns the same URI the proxy is turned off;
        /// otherwise its host and port are used and credentials are cleared. Exceptions from the
        /// lookup are shown in a message box and nothing is applied.
        /// </summary>
        void proxy_Apply()
        {
            Utils.ProxySetting set = new Utils.ProxySetting {
                IsOn = UseProxy.IsChecked == true,
                host = Address.Text,
                UserName = Username.Text,
                Password = Password.Password,
            };

            // An unparsable port leaves 0 through TryParse, for example an empty box.
            Int32.TryParse(Port.Text, out set.port);

            if (set.IsOn)
            {
                if (UseSystem.IsChecked == true)
                {
                    try
                    {
                        System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
                        Uri requestURI = new Uri(amazon.lib.Web.EvvirelDomain);
                        Uri src = proxy.GetProxy(requestURI);
                        // GetProxy returns the destination itself when the OS bypasses the proxy
                        // for it, which is how the absence of a system proxy is detected here.
                        if (src != requestURI)
                        {
                            set.host = src.Host;
                            set.port = src.Port;
                            set.UserName = null;
                            set.Password = null;
                            proxyApply(set);
                        }
                        else
                            noProxyApply();
                    }
                    catch (Exception e)
                    {
                        System.Windows.MessageBox.Show(e.Message, LocResources.Resources.Error);
                    }
                }
                else
                    proxyApply(set);
            }
            else
                noProxyApply();
        }

        /// <summary>
        /// Cancel is the first enum value, so a default-initialised struct reads as Cancel.
        /// </summary>
        public struct ResultNewOrExist
        {
            public enum Answer
            {
                Cancel,
                New,
                Exist,
            }

            public App.ResultExt resExt;
            public Answer answer;
        }

        /// <summary>
        /// show_authAsync fills next for a user answer and resExt only on token cancellation, where
        /// it is UserCancel.
        /// </summary>
        public struct ResultShowAuth
        {
            public App.ResultExt resExt;
            public bool next;
        }

        public struct ResultShowErrorRenew
        {
            public App.ResultExt resExt;
            public bool next;
        }

        public struct ResultShowLock
        {
            public App.ResultExt resExt;
            public bool next;
        }

        /// <summary>
        /// show_loginAsync fills only resExt, with the login result or UserCancel.
        /// </summary>
        public struct ResultShowLogin
        {
            public App.ResultExt resExt;
            public bool login;
        }

        /// <summary>
        /// Code is what the reauth tab answers: Auth, ReNew, or Cancel for both the cancel button
        /// and closing the window.
        /// </summary>
        public struct ResultShowReauth
        {
            public App.ResultExt resExt;
            public Code next;
            
            public enum Code
            {
                Auth,
                ReNew,
                Cancel,
            } 
        }

        public struct ResultShowRegion
        {
            public App.ResultExt resExt;
            public bool renew;
        }

        public struct ResultShowRenew
        {
            public App.ResultExt resExt;
            public bool next;
        }

        /// <summary>
        /// Token cancellation yields the default value: nextStep false, cad null, relink false.
        /// </summary>
        public struct ShowSceneTabResult
        {
            public bool nextStep;
            public vimp.Cad cad;
            public bool relink;
        }

        /// <summary>
        /// Each value needs an entry in waitMessages, or show_wait throws.
        /// </summary>
        public enum WaitMessageId
        {
            RestoreLogin,
            CheckVersion,
            LockProject,
            UpdateProject,
            ConvertProject,
            UpdateViewer,
            LoadMarkers,
            SaveMarkers,
            GetViewes,
            LockingProject,
            GetLinks
        }

        /// <summary>
        /// Brings the window forward, lets the tab set up its own answer, and uses the tab's
        /// OnWindowClosed as the close callback.
        /// </summary>
        public void show_new_or_exist(SelectProjectNewOrExistTab.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
            SelectProjectNewOrExistTab.Show(answer);
            showTab(SelectProjectNewOrExistTab, SelectProjectNewOrExistTab.OnWindowClosed);
        }

        /// <summary>
        /// Maps the tab's nullable answer: null becomes Cancel, true New and false Exist. Token
        /// cancellation instead sets resExt to UserCancel and leaves answer at its default, Cancel.
        /// </summary>
        public Task<ResultNewOrExist> show_new_or_existAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultNewOrExist>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultNewOrExist { resExt = App.ResultExt.UserCancel }));

            show_new_or_exist(ans =>
            {
                ResultNewOrExist.Answer answerEnum = ResultNewOrExist.Answer.Cancel;
                if (ans.HasValue)
                {
                    answerEnum = ans.Value ? ResultNewOrExist.Answer.New : ResultNewOrExist.Answer.Exist;
                }
                tcs.TrySetResult(new ResultNewOrExist { answer = answerEnum });
            });

            return tcs.Task;
        }

        /// <summary>
        /// Shows the project-name tab prefilled with project_name and puts keyboard focus in the
        /// box. The answer's bool is true only for the Cancel button; closing the window reports
        /// null and false.
        /// </summary>
        public void show_new(string project_name, Action<CreateProjectParams, bool> answer)
        {
            new_answer = answer;
            new_text_name.Text = project_name;
            new_text_name.Focusable = true;
            showTab(tab_new, new_WindowClosed);
            Keyboard.Focus(new_text_name);
        }

        void new_WindowClosed()
        {
            if (new_answer != null)
            {
                Action<CreateProjectParams, bool> a = new_answer;
                new_answer = null;
                a(null, false);
            }
        }

        /// <summary>
        /// An empty name is ignored and the tab stays open; otherwise a local, non-cloud
        /// CreateProjectParams without a shared location is returned.
        /// </summary>
        private void new_ok_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                if (string.IsNullOrEmpty(new_text_name.Text))
                    return;
                CreateProjectParams create_project_params = new CreateProjectParams {
                    name = new_text_name.Text,
                    is_cloud = false,
                    shared_location_path = null,
                };

                Action<CreateProjectParams, bool> a = new_answer;
                new_answer = null;
                a(create_project_params, false);
            }
        }

        private void new_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                Action<CreateProjectParams, bool> a = new_answer;
                new_answer = null;
                a(null, true);
            }
        }

        /// <summary>
        /// Answer pairs: OK gives true and false, Cancel gives false and true, closing the window
        /// gives false and false, so the second flag tells an explicit cancel from a close.
        /// </summary>
        public void show_convert(Action<bool, bool> answer)
        {
            convert_answer = answer;
            showTab(tab_convert, convert_WindowClosed);
        }

        private void convert_cancel_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(false, true);
            }
        }

        private void convert_ok_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(true, false);
            }
        }

        void convert_WindowClosed()
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(false, false);
            }
        }

        /// <summary>
        /// OK answers true; Cancel and closing the window answer false.
        /// </summary>
        public void show_error_renew(string message, Action<bool> answer)
        {
            error_renew_answer = answer;
            error_renew_info.Text = message;
            showTab(tab_error_renew, error_renew_WindowClosed);
        }
        
        /// <summary>
        /// Token cancellation sets resExt to UserCancel; a user answer fills next and leaves resExt
        /// at its default.
        /// </summary>
        public Task<ResultShowErrorRenew> show_error_renewAsync(CancellationToken cancellationToken, string message)
        {
            var tcs = new TaskCompletionSource<ResultShowErrorRenew>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowErrorRenew { resExt = App.ResultExt.UserCancel }));

            show_error_renew(message, ans => tcs.TrySetResult(new ResultShowErrorRenew { next = ans }));

            return tcs.Task;
        }

        private void error_renew_ok_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(true);
            }
        }

        private void error_renew_cancel_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(false);
            }
        }

        void error_renew_WindowClosed()
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Same sequence as the other tab methods: bring the window forward, let the tab set up its
        /// answer, then switch to it with the tab's close handler.
        /// </summary>
        public void ShowSceneTab(SceneTab.ShowArgs args, SceneTab.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
            SceneTab.Show(args, answer);
            showTab(SceneTab, SceneTab.OnWindowClosed);
        }

        public Task<ShowSceneTabResult> ShowSceneTabAsync(SceneTab.ShowArgs args, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ShowSceneTabResult>();

            // Token cancellation completes with an all-default result, which reads as no next
            // step.
            cancellationToken.Register(() => tcs.TrySetResult(new ShowSceneTabResult { }));

            ShowSceneTab(args, (bool nextStep, vimp.Cad cad, bool relink) =>
            {
                tcs.TrySetResult(new ShowSceneTabResult
                {
                    nextStep = nextStep,
                    relink = relink,
                    cad = cad,
                });
            });

            return tcs.Task;
        }

        #region TabExportOptions requests

        /// <summary>
        /// CAD client taken from the last show_options or show_night arguments; the RPC requests
        /// below use it, so they rely on one of those calls having run first.
        /// </summary>
        AppCadMirrorClient _appCad;
        /// <summary>
        /// True only while SetupViewsComboBox runs on the main thread.
        /// </summary>
        bool _onViewsComboboxSetup;

        /// <summary>
        /// Запрос обновления состояния выпадающего списка выбора рабочего набора и вида
        /// </summary>
        /// <param name="exportParams">Устанавливаемые параметры экспорта</param>
        internal void RequestViewsUpdate(ComboBox comboBox, ExportParams exportParams, Action callback)
        {
            // Switches to a non-cancellable wait tab while the views are fetched. The empty
            // callback is never called because cancelling is disabled, and the export tab is
            // restored with callback as its close handler once the reply has been processed.
            show_wait(() =>
            {
            }, WaitMessageId.GetViewes, false);

            _appCad.rpc.request("rpcRequestGetViews", null, (Action<RPC.Result, byte[]>)((res, data) =>
            {
                ExportNightViewsAndWorksets exportViews = null;

                // A failed call, missing data or a deserialisation error, which is logged, all
                // leave exportViews null, and that null is still passed on to the tab and the
                // combo box setup.
                if (res == RPC.Result.ResultOk && data != null)
                {
                    try
                    {
                        exportViews = ExportNightViewsAndWorksets.Deserialize(data);
                    }
                    catch (Exception e)
                    {
                        SLog.Write(e.ToString());
                    }
                }

                // Control changes are queued to MainThreadActions rather than made inside the RPC
                // reply callback.
                vim.MainThreadActions.Add(() =>
                {
                    ExportOptionsTab.ExportViewsAndWorksets = exportViews;
                    _onViewsComboboxSetup = true; // Чтобы выбранный набор не менялся

                    OptionsTabs.SetupViewsComboBox(ref ExportOptionsTab.FakeViews,
                        ExportOptionsTab.ExportViewsAndWorksets, exportViews, exportParams, "3D", comboBox);

                    _onViewsComboboxSetup = false;
                    showTab(ExportOptionsTab, callback);
                    // Reopens the drop-down that triggered the request and re-enables it with the
                    // new items.
                    comboBox.IsDropDownOpen = true;
                    comboBox.IsEnabled = true;
                });
            }));
        }

        /// <summary>
        /// Hides this window and hands sheet selection to the CAD side over RPC, sending the
        /// current export params, the cached avatar and the online state. The reply is applied on
        /// the main thread, and the window is shown again whether or not the call succeeded.
        /// </summary>
        internal void RequestSheetsUpdate(IExportParamsHolder holder)
        {
            Hide();
            ShowInTaskbar = false;

            ExportSheetsDialog export_sheets_gream = new ExportSheetsDialog
            {
                export_params = holder.ExportParams,
                avatarUrl = CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false),
                is_online = LastConnected,
            };

            SLog.Write("RequestExport.Stage: requestExportSheetOptions");
            _appCad.rpc.request("rpcRequestSheets", ExportSheetsDialog.SerializeToBytes(export_sheets_gream),
                (RPC.Result res, byte[] data) =>
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        if (res != RPC.Result.ResultOk)
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions rpc error cancel");

                        if (data != null)
                        {
                            ExportSheetsDialog reply_gream = ExportSheetsDialog.Deserialize(data);
                            ExportParams export_params = reply_gream.export_params;
                            // The returned params replace holder.ExportParams only when present
                            // and when the reply is neither cancelled nor a step back; sheets is
                            // set to true when the sheet array is not empty.
                            if (export_params != null && !reply_gream.is_cancel && !reply_gream.is_prev)
                            {
                                export_params.sheets = !AppShareGUIMaster.IsNullOrEmptySheetArray(export_params, this._appCad);
                                holder.ExportParams = export_params;
                            }
                        }
                        else
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions data == null cancel");

                        Show();
                        ShowInTaskbar = true;
                    });
                });
        }

        /// <summary>
        /// Asks the CAD side to cancel its active task; no reply callback is passed.
        /// </summary>
        void RequestActiveCadTaskCancel()
        {
            _appCad.rpc.action("rpcActionActiveTaskCancel", null, null, false);
        }
        #endregion

        /// <summary>
        /// Shows the import or export options tab, chosen by the host app id derived from the CAD
        /// config type. The view and sheet request delegates are assigned on the first call and
        /// kept afterwards, and _appCad is set for the RPC requests above.
        /// </summary>
        internal void show_options(OptionsTabs.ShowArgs args, OptionsTabs.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();

            if (ExportOptionsTab.RequestViewsUpdate == null)
                ExportOptionsTab.RequestViewsUpdate = RequestViewsUpdate;
            
            if (ExportOptionsTab.RequestSheetsUpdate == null)
                ExportOptionsTab.RequestSheetsUpdate = RequestSheetsUpdate;

            ExportOptionsTab.ExportViewsAndWorksets = args.ExportViews;
            _appCad = args.AppCad;

            HostApp.Id hostAppId = AppShareGUIMaster.HostAppId(args.AppCad.config.type);
            OptionsTabs.AnswerDelegate answerWithRequestCancel = answer;
            // Delegates are immutable, so += builds a new combined delegate and leaves the
            // caller's answer untouched. The combined one calls answer first, then the cancel
            // handler, which sends the task cancel for any ok value other than true.
            answerWithRequestCancel +=
                (ok, p, relink) =>
                {
                    if (ok != true)
                    {
                        RequestActiveCadTaskCancel();
                    }
                };

            if (HostApp.IsImportPlugin(hostAppId))
            {
                ImportOptionsTab.Show(args, answerWithRequestCancel);
                showTab(ImportOptionsTab, ImportOptionsTab.ImportOptions_WindowClosed);
                return;
            }

            ExportOptionsTab.Show(args, answerWithRequestCancel);
            showTab(ExportOptionsTab, ExportOptionsTab.ExportOptions_WindowClosed);
        }

        /// <summary>
        /// Night-tab counterpart of show_options: it shares RequestSheetsUpdate and sets _appCad
        /// from args, but adds no cancel handler to the answer.
        /// </summary>
        internal void show_night(NightTab.ShowNightArgs args, NightTab.NightAnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();

            if (NightTab.RequestSheetsUpdate == null)
                NightTab.RequestSheetsUpdate = RequestSheetsUpdate;

            _appCad = args.appCad;

            NightTab.Show(args, answer);

            showTab(NightTab, NightTab.night_WindowClosed);
        }

        /// <summary>
        /// Sort comparer that orders worksets by name with string.Compare's culture-sensitive
        /// rules; null names sort first.
        /// </summary>
        internal static int viewsCompare(ExportWorkset x, ExportWorkset y)
        {
            return string.Compare(x.name, y.name);
        }

        /// <summary>
        /// Keeps the point-cloud quality combo boxes of both the export and night tabs in step with
        /// whichever checkbox raised the event.
        /// </summary>
        private void OptionExportPointCloud_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if(checkBox != null) 
            {
                ExportOptionsTab.ExportPointCloudQualityComboBox.IsEnabled = checkBox.IsChecked == true;
                NightTab.PointCloudQualityComboBox.IsEnabled = checkBox.IsChecked == true;
            }
        }
        
        #region Progress window

        /// <summary>
        /// Main window handle of the current process, fetched lazily and then cached for the
        /// taskbar progress and error state.
        /// </summary>
        private IntPtr hwnd;
        
        /// <summary>
        /// Progress callback. The work is posted to the application's Dispatcher so controls change
        /// on the UI thread. Readings that move less than 0.01 with an unchanged message are
        /// dropped. The value is clamped to 0..1 and mapped through progress_offset + value *
        /// progress_scale. Example: offset 0.5, scale 0.5 and raw 0.4 give 0.7, so the bar gets
        /// 0.7, the taskbar 70 of 100 and the text 70.
        /// </summary>
        void OnUpdate(ProgressAsyncInterface _progressa)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (progressAsync != null)
                {
                    string prog_msg;                    
                    float prog = progressAsync.Get(out prog_msg);
                    
                    if (Math.Abs(progress_prev - prog) > 0.01 || progress_prev_msg != prog_msg)
                    {
                        progress_prev_msg = prog_msg;
                        // The unclamped reading is remembered, so the 0.01 threshold compares raw
                        // readings, not mapped ones.
                        progress_prev = prog;
                        
                        if (Utils.GlobalConfig.HasLogFlags(Utils.GlobalConfig.LogFlag.PROGRESS))
                        {
                            SLog.Write($"progress: {prog} '{prog_msg}'");
                        }

                        if (prog < 0)
                        {
                            prog = 0f;
                        }
                        
                        if (prog > 1)
                        {
                            prog = 1f;
                        }

                        prog = progress_offset + prog * progress_scale;
                        
                        progress_progress.Value = prog;

                        if (hwnd == IntPtr.Zero)
                        {
                            hwnd = Process.GetCurrentProcess().MainWindowHandle;
                        }
                        
                        Helpers.TaskbarProgress.SetValue(hwnd,prog*100 , 100.0);

                        progress_info.Text = prog_msg;
                        // The cast truncates, so a mapped value of 0.699 shows as 69.
                        int r00 = (int)(prog * 100);
                        progress_percent.Text = string.Format(LocResources.Resources.Export_Progress, r00);
                    }
                }

            }));
        }
        RPC.ProgressAsync progressAsync;

        /// <summary>
        /// Reset to -1 by show_progress, so a first reading of 0 or more always passes the change
        /// check.
        /// </summary>
        float progress_prev = -1;
        string progress_prev_msg;
        /// <summary>
        /// Map one request's 0..1 progress into a slice of the bar. Both start at 0, so until
        /// set_progress runs every reading maps to 0.
        /// </summary>
        float progress_offset;
        float progress_scale;

        /// <summary>
        /// Shows the progress tab for an import or export. OnUpdate is subscribed here; within this
        /// class it is removed only by progress_cancel_Click. The closing predicate turns a user
        /// close into a cancel while keeping the window open.
        /// </summary>
        public void show_progress(RPC.ProgressAsync progressa, bool isImport)
        {
            progress_prev = -1;
            progress_prev_msg = null;

            if (progressa != null)
            {
                progressAsync = progressa;
            }
            else
            {
                // A null argument reuses the request already stored, for example when returning to
                // the progress tab after another tab was shown.
                progressa = progressAsync;
            }

            progress_title.Content = isImport ? LocResources.Resources.ImportInProgress : LocResources.Resources.ExportInProgress;
            progress_canceled.Text = isImport ? LocResources.Resources.CancellingImport : LocResources.Resources.CancellingExport;

            progressa.update += OnUpdate;
            progress_percent.Visibility = Visibility.Visible;
            progress_canceled.Visibility = Visibility.Hidden;

            showTab(tab_progress, progress_WindowClosed, progress_WindowClosing);
        }

        /// <summary>
        /// Example: set_progress(0.5f, 0.5f) makes the second half of the bar track one request's
        /// 0..1 progress.
        /// </summary>
        public void set_progress(float offset, float scale)
        {
            progress_offset = offset;
            progress_scale = scale;
        }

        /// <summary>
        /// Cancels once: sends CancelRequest, stops updates and swaps the percentage text for the
        /// cancelling text, leaving the tab visible. Later clicks do nothing because progressAsync
        /// is then null.
        /// </summary>
        private void progress_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (progressAsync != null)
            {
                progressAsync.CancelRequest();
                progressAsync.update -= OnUpdate;
                progressAsync = null;
                progress_percent.Visibility = Visibility.Hidden;
                progress_canceled.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returning true cancels the window close, so the user's close attempt becomes a progress
        /// cancel.
        /// </summary>
        bool progress_WindowClosing() 
        {
            if (progressAsync != null)
            {
                progress_cancel_Click(null, null);
            }

            return true;
        }

        /// <summary>
        /// Runs only if the window really closes while this tab is current, such as through
        /// close(), and cancels any running request.
        /// </summary>
        void progress_WindowClosed()
        {
            if (progressAsync != null)
            {
                progress_cancel_Click(null, null);
            }
        }
        
        #endregion

        #region Error window
        /// <summary>
        /// Set when the error or warning tab is shown; while true, closing or dismissing that tab
        /// exits the application with code -1.
        /// </summary>
        public bool error_show = false;

        /// <summary>
        /// Drops pending answers through clear(), puts the taskbar button into the error state and
        /// shows the error tab. The message text is visible only with forceMessage. IsEnabled is
        /// set back to true because a pending request may have disabled the window.
        /// </summary>
        public void show_error(string message, bool forceMessage = false)
        {
            clear();
           
            if (hwnd == IntPtr.Zero)
            {
                hwnd = Process.GetCurrentProcess().MainWindowHandle;
            }
            Helpers.TaskbarProgress.SetState(hwnd, Helpers.TaskbarProgress.TaskbarStates.Error);
            error_show = true;
            error_info.Text = message;
            error_info.Visibility = forceMessage
                ? Visibility.Visible
                : Visibility.Collapsed;
        
            this.IsEnabled = true;
            showTab(tab_error, error_WindowClosed);
        }

        /// <summary>
        /// Exits the application when an error or warning is showing, and does nothing otherwise.
        /// </summary>
        private void error_WindowClosed()
        {
            if (error_show)
            {
                App.OpAppExit(-1);
            }
        }

        private void error_logs_Click(object sender, RoutedEventArgs e)
        {
            App.ShareGUI.ShowFolderLogFiles();
        }

        private void error_cancel_Click(object sender, RoutedEventArgs e)
        {
            error_WindowClosed();
        }
        #endregion

        #region Warning window

        /// <summary>
        /// Like show_error but with two message lines and no taskbar change; dismissing it also
        /// exits the application, since error_show is set.
        /// </summary>
        public void show_warning(string message1, string message2)
        {
            clear();

            error_show = true;
            warning_info1.Text = message1;
            warning_info2.Text = message2;
            showTab(tab_warning, error_WindowClosed);
        }

        private void warning_ok_Click(object sender, EventArgs e)
        {
            error_WindowClosed();
        }
        #endregion

        #region Link window

        internal void show_link(LinkTab.ShowArgs args, LinkTab.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
            LinkTab.Show(args, answer);
            showTab(LinkTab, LinkTab.OnWindowClosed);
        }

        /// <summary>
        /// Token cancellation yields UserCancel; any tab answer becomes an Ok result carrying its
        /// two flags and index.
        /// </summary>
        public Task<ResultShowLink> show_linkAsync(CancellationToken cancellationToken,
            LinkTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowLink>();

            cancellationToken.Register(() =>
                tcs.TrySetResult(new ResultShowLink(App.ResultExt.UserCancel)));

            show_link(args, (changeLink, changeScene, selectedPositioningTypeIndex) =>
            {
                tcs.TrySetResult(new ResultShowLink(changeLink, changeScene, selectedPositioningTypeIndex));
            });

            return tcs.Task;
        }

        #endregion

        #region positioning Export settings
        internal void ShowExportPositioningTab(ExportPositioningTab.ShowArgs args, ExportPositioningTab.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
            ExportPositioningTab.Show(args, answer);
            showTab(ExportPositioningTab, ExportPositioningTab.OnWindowClosed);
        }

        public Task<ResultShowExportPositioningTab> ShowExportPositioningTabAsync(CancellationToken cancellationToken,
            ExportPositioningTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowExportPositioningTab>();

            cancellationToken.Register(() =>
                tcs.TrySetResult(new ResultShowExportPositioningTab(App.ResultExt.UserCancel)));

            // A null positioning from the tab is reported as UserCancel; otherwise the value
            // becomes an Ok result named by the enum's ToString().
            ShowExportPositioningTab(args, (selectedPositioningTypeIndex, positioningName) =>
            {
                if (selectedPositioningTypeIndex == null)
                {
                    tcs.TrySetResult(new ResultShowExportPositioningTab(App.ResultExt.UserCancel));
                }
                else
                {
                    tcs.TrySetResult(new ResultShowExportPositioningTab(selectedPositioningTypeIndex.Value));
                }
            });

            return tcs.Task;
        }
        #endregion

        #region Model positioning settings
        internal void ShowModelPositioningTab(ModelPositioningTab.ShowArgs args, ModelPositioningTab.AnswerDelegate answer)
        {
            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
            ModelPositioningTab.Show(args, answer);
            showTab(ModelPositioningTab, ModelPositioningTab.OnWindowClosed);
        }

        /// <summary>
        /// Every tab answer becomes an Ok result; only the token produces UserCancel.
        /// </summary>
        public Task<ResultShowModelPositioning> ShowModelPositioningTabAsync(CancellationToken cancellationToken,
            ModelPositioningTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowModelPositioning>();

            cancellationToken.Register(() =>
                tcs.TrySetResult(new ResultShowModelPositioning(App.ResultExt.UserCancel)));

            ShowModelPositioningTab(args, (selectedMode, positioning, liil) =>
            {
                tcs.TrySetResult(new ResultShowModelPositioning(selectedMode, positioning, liil));
            });

            return tcs.Task;
        }
        #endregion

        #region Link Empty Evvirel Model

        Action<bool> emptylink_answer;

        /// <summary>
        /// OK answers true; closing the window answers false.
        /// </summary>
        public void show_emptylink(Action<bool> answer)
        {
            emptylink_answer = answer;
            showTab(tab_emptylink, emptylink_WindowClosed);
        }

        /// <summary>
        /// Token cancellation sets resExt to UserCancel; a user answer fills change.
        /// </summary>
        public Task<ResultEmptyLink> show_emptylinkAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultEmptyLink>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultEmptyLink { resExt = App.ResultExt.UserCancel }));

            show_emptylink(change => tcs.TrySetResult(new ResultEmptyLink { change = change }));

            return tcs.Task;
        }

        public struct ResultEmptyLink
        {
            public App.ResultExt resExt;
            public bool change;
        }

        private void emptylink_button_ok_Click(object sender, EventArgs e)
        {
            if (emptylink_answer != null)
            {
                Action<bool> a = emptylink_answer;
                emptylink_answer = null;
                a(true);
            }
        }

        void emptylink_WindowClosed()
        {
            if (emptylink_answer != null)
            {
                Action<bool> a = emptylink_answer;
                emptylink_answer = null;
                a(false);
            }
        }

        #endregion

        #region Changes window

        /// <summary>
        /// Read by the caller after the changes answer: true after OK, false after "without
        /// saving". Cancel and closing leave the previous value.
        /// </summary>
        public bool isSaveChanges = false;

        Action<bool> changes_answer;

        /// <summary>
        /// Both the OK and "without saving" buttons answer true and differ only in isSaveChanges,
        /// which is set before the callback runs; cancel and closing the window answer false.
        /// </summary>
        public void show_changes(string message, Action<bool> answer)
        {
            changes_answer = answer;
            changes_info.Text = message;
            showTab(tab_changes, changes_WindowClosed);
        }

        private void without_saving_Click(object sender, EventArgs e)
        {
            isSaveChanges = false;

            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(true);
            }
        }

        private void changes_ok_Click(object sender, EventArgs e)
        {
            isSaveChanges = true;

            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(true);
            }
        }

        private void changes_cancel_Click(object sender, EventArgs e)
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }

        void changes_WindowClosed()
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }
        #endregion

        #region Merge tab window
        /// <summary>
        /// Unlike most show methods here, it does not activate or focus the window before switching
        /// tabs.
        /// </summary>
        public void show_merge(MergeTab.ShowArgs args, MergeTab.AnswerDelegate answer)
        {
            MergeTab.Show(args, answer);
            showTab(MergeTab, MergeTab.OnWindowClosed);
        }

        #endregion

        #region Disk space window

        /// <summary>
        /// Shares changes_answer and changes_WindowClosed with the changes tab, so showing it
        /// replaces any pending changes answer, and closing the window answers false.
        /// </summary>
        public void show_disk_space(string message, Action<bool> answer)
        {
            changes_answer = answer;
            disk_space.Text = message;
            disk_space.TextAlignment = TextAlignment.Justify;
            showTab(tab_disk_space, changes_WindowClosed);
        }

        void disk_space_WindowClosed()
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }

        #endregion

        #region Out of memory

        /// <summary>
        /// Answers of the out-of-memory tab, also used by the retry/cancel tab; only the
        /// retry/cancel tab offers Back.
        /// </summary>
        internal enum OutOfMemoryRes { Cancel, Retry, NoRenderAppearance, Back }
        
        Action<OutOfMemoryRes> out_of_memory_answer;

        /// <summary>
        /// Retry, NoRenderAppearance and Cancel come from the buttons; closing the window also
        /// answers Cancel.
        /// </summary>
        internal void show_out_of_memory(Action<OutOfMemoryRes> answer)
        {
            out_of_memory_answer = answer;
            showTab(tab_out_of_memory, out_of_memory_WindowClosed);
        }

        void out_of_memory_WindowClosed()
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        private void out_of_memory_retry_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Retry);
            }
        }

        private void out_of_memory_norenderapp_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.NoRenderAppearance);
            }
        }

        private void out_of_memory_cancel_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }
        #endregion

        #region Retry Cancel

        Action<OutOfMemoryRes> retrycancel_answer;

        /// <summary>
        /// Shows a retry/cancel prompt with the given text. Back is collapsed unless showBack is
        /// true, and closing the window answers Cancel.
        /// </summary>
        internal void show_retrycancel( string text, Action<OutOfMemoryRes> answer, string btnRetryText = null, bool showBack = false)
        {
            retrycancel_answer = answer;
            retrycancelLabel.Text = text;
            
            // The retry caption is replaced only when a non-empty text is passed, so a caption set
            // by an earlier call stays when a later call passes null.
            if(!string.IsNullOrEmpty(btnRetryText))
                retrycancelBtnRetry.Content = btnRetryText;

            retrycancelBtnBack.Visibility = showBack ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            
            showTab(tab_retrycancel, retrycancel_WindowClosed);
        }

        void retrycancel_WindowClosed()
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        private void retrycancel_retry_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Retry);
            }
        }

        private void retrycancel_cancel_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        private void retrycancel_back_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Back);
            }
        }

        #endregion

        #region Region of Site window

        /// <summary>
        /// Fills both mismatch messages with localized region names. Unlink answers true; OK and
        /// closing the window answer false.
        /// </summary>
        public void show_region(string prjRegion, string loginRegion, Action<bool> answer)
        {
            region_msg1.Text = string.Format(LocResources.Resources.ExportRegionMismatch1, regionI18N(prjRegion), regionI18N(loginRegion));
            region_msg2.Text = string.Format(LocResources.Resources.ExportRegionMismatch2, regionI18N(prjRegion));
            region_answer = answer;
            showTab(tab_region, region_WindowClosed);
        }
        
        /// <summary>
        /// Token cancellation sets resExt to UserCancel; otherwise renew carries the answer.
        /// </summary>
        public Task<ResultShowRegion> show_regionAsync(CancellationToken cancellationToken, string prjRegion, string loginRegion)
        {
            var tcs = new TaskCompletionSource<ResultShowRegion>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowRegion { resExt = App.ResultExt.UserCancel }));

            show_region(prjRegion, loginRegion, ans => tcs.TrySetResult(new ResultShowRegion { renew = ans }));

            return tcs.Task;
        }

        Action<bool> region_answer;

        /// <summary>
        /// Resolves a display name in three steps: the resource with the exact key, then the key
        /// with hyphens turned into underscores (after logging a warning), then the raw key.
        /// Example: for key "ab-cd" with only "ab_cd" in the resources, the second step wins. A
        /// null key makes ResourceManager.GetString throw.
        /// </summary>
        private static string regionI18N(string regionKey)
        {
            string result = LocResources.Resources.ResourceManager.GetString(regionKey);

            if (!string.IsNullOrEmpty(result))
                return result;
            
            amazon.lib.Log.Warning("No region localization key for `" + regionKey + "` was found, fallback to old behaviour");
            result = regionI18N_old(regionKey);

            if (string.IsNullOrEmpty(result))
                return regionKey;

            return result;
        }

        [Obsolete("It seems there is no demand to normalize hyphens")]
        private static string regionI18N_old(string regionKey)
        { 
            // Returns null when no resource exists for the rewritten key, which makes regionI18N
            // fall back to the raw key.
            string keyUp = regionKey.Replace('-', '_');
            string result = LocResources.Resources.ResourceManager.GetString(keyUp);

            return result;
        }

        private void region_unlink_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(true);
            }
        }

        private void region_ok_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(false);
            }
        }

        void region_WindowClosed()
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(false);
            }
        }
        #endregion

        #region Lock Project Window
        Action<bool> lock_answer;
        string lock_folder;
        string lockHostId;
        /// <summary>
        /// Holds the exact delegate subscribed in show_lock, so the same instance can be removed
        /// from appShare.eventOnLockHost.
        /// </summary>
        Action<string, string, int> eventOnLockHost;

        /// <summary>
        /// Ignores its arguments and re-queries IsLockHost with the host id and folder saved by
        /// show_lock. Once that check fails it unsubscribes and, from the main-thread queue,
        /// answers true once.
        /// </summary>
        void _eventOnLockHost(string _lockHostId, string folder, int peer_id)
        {
            if (!App.ShareGUI.appShare.IsLockHost(lockHostId, lock_folder))
            {
                //unlocked
                App.ShareGUI.appShare.eventOnLockHost -= eventOnLockHost;
                vim.MainThreadActions.Add(() =>
                {
                    if (lock_answer != null)
                    {
                        Action<bool> a = lock_answer;
                        lock_answer = null;
                        a(true);
                    }
                });
            }
        }

        /// <summary>
        /// Waits until the lock check for lockHostId and the project's folder no longer holds:
        /// answer(true) comes from the lock event at that point, answer(false) from Cancel or
        /// closing the window.
        /// </summary>
        public void show_lock(ralveto.ProjectReference projectReference, string lockHostId, Action<bool> answer)
        {
            lock_answer = answer;
            lock_folder = App.ShareGUI.projectFolder(projectReference);
            this.lockHostId=lockHostId;
            eventOnLockHost = _eventOnLockHost;
            App.ShareGUI.appShare.eventOnLockHost += eventOnLockHost;
            showTab(tab_lock, lock_WindowClosed);
        }

        public Task<ResultShowLock> show_lockAsync(CancellationToken cancellationToken,
            ralveto.ProjectReference projectReference, string lockHostId)
        {
            var tcs = new TaskCompletionSource<ResultShowLock>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowLock {resExt = App.ResultExt.UserCancel}));

            show_lock(projectReference, lockHostId, ans => tcs.TrySetResult(new ResultShowLock {next = ans}));

            return tcs.Task;
        }

        private void lock_cancel_Click(object sender, EventArgs e)
        {
            if (lock_answer != null)
            {
                Action<bool> a = lock_answer;
                lock_answer = null;
                a(false);
            }
        }

        void lock_WindowClosed()
        {
            if (lock_answer != null)
            {
                Action<bool> a = lock_answer;
                lock_answer = null;
                a(false);
            }
        }
        #endregion

        #region Selection Window
        /// <summary>
        /// Answers: select gives true and true, all gives true and false, closing the window gives
        /// false and false.
        /// </summary>
        public void show_selection(Action<bool, bool> answer)
        {
            selection_answer = answer;
            showTab(tab_selection, selection_WindowClosed);
        }

        Action<bool, bool> selection_answer;

        private void selection_select_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(true, true);
            }
        }

        private void selection_all_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(true, false);
            }
        }

        void selection_WindowClosed()
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(false, false);
            }
        }
        #endregion

        #region Renew Window
        
        Action<bool> renew_answer;

        /// <summary>
        /// OK answers true; Cancel and closing the window answer false.
        /// </summary>
        public void show_renew(string message, Action<bool> answer)
        {
            renew_answer = answer;
            renew_info.Text = message;
            showTab(tab_renew, renew_WindowClosed);
        }

        public Task<ResultShowRenew> show_renewAsync(CancellationToken cancellationToken, string message)
        {
            var tcs = new TaskCompletionSource<ResultShowRenew>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowRenew { resExt = App.ResultExt.UserCancel }));

            show_renew(message, ans => tcs.TrySetResult(new ResultShowRenew { next = ans }));

            return tcs.Task;
        }

        private void renew_ok_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(true);
            }
        }

        private void renew_cancel_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(false);
            }
        }

        void renew_WindowClosed()
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(false);
            }
        }
        #endregion

        #region Auth Window


        Action<ResultShowReauth.Code> reauth_answer;

        /// <summary>
        /// Reauth choices map to Code values; closing the window counts as Cancel.
        /// </summary>
        public void show_reauth(Action<ResultShowReauth.Code> answer)
        {
            reauth_answer = answer;
            showTab(tab_reauth, reauth_WindowClosed);
        }

        public Task<ResultShowReauth> show_reauthAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultShowReauth>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowReauth{ resExt = App.ResultExt.UserCancel }));

            show_reauth(ans => tcs.TrySetResult(new ResultShowReauth { next = ans }));

            return tcs.Task;
        }

        private void reauth_ok_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                Action<ResultShowReauth.Code> a = reauth_answer;
                reauth_answer = null;
                a(ResultShowReauth.Code.Auth);
            }
        }

        private void reauth_renew_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                Action<ResultShowReauth.Code> a = reauth_answer;
                reauth_answer = null;
                a(ResultShowReauth.Code.ReNew);
            }
        }

        private void reauth_cancel_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                Action<ResultShowReauth.Code> a = reauth_answer;
                reauth_answer = null;
                a(ResultShowReauth.Code.Cancel);
            }
        }

        void reauth_WindowClosed()
        {
            if (reauth_answer != null)
            {
                Action<ResultShowReauth.Code> a = reauth_answer;
                reauth_answer = null;
                a(ResultShowReauth.Code.Cancel);
            }
        }
        #endregion

        #region Invite Window
        Action<bool> auth_answer;

        /// <summary>
        /// Delivers the auth answer once and only then re-activates the window with its debug
        /// Topmost value; with no answer pending it returns without touching the window.
        /// </summary>
        void auth_return_topmost(bool res)
        {
            if (auth_answer != null)
            {
                Action<bool> a = auth_answer;
                auth_answer = null;
                a(res);
            }
            else
            {
                return;
            }

            Activate();
            Topmost = Utils.Debug.Topmost;
            this.Focus();
        }

        /// <summary>
        /// Starts SSO license authorization: hides the error, keeps OK disabled until the browser
        /// page opens, and drops Topmost so the browser can come to the front. If init fails while
        /// the answer is still pending, the prompt answers false at once.
        /// </summary>
        public void show_auth(Action<bool> answer)
        {
            auth_answer = answer;
            auth_error.Visibility = Visibility.Hidden;
            auth_ok.IsEnabled = false;
            Topmost = false; // for processing activation

            showTab(tab_auth, auth_WindowClosed);

            amazon.lib.RevisionControl.RequestSsoLicenseInit(null, (ResultInfo resInfo, string path_to_login) =>
            {
                // The reply is skipped if the prompt was already answered, for example by closing
                // the window before init returned.
                if (auth_answer != null)
                {
                    if (resInfo.IsOk)
                    {
                        Process.Start(path_to_login);
                        auth_ok.IsEnabled = true;
                    }
                    else
                    {
                        auth_return_topmost(false);
                    }
                }
            });
        }

        public Task<ResultShowAuth> show_authAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultShowAuth>();

            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowAuth { resExt = App.ResultExt.UserCancel }));

            show_auth(ans => tcs.TrySetResult(new ResultShowAuth { next = ans }));

            return tcs.Task;
        }

        /// <summary>
        /// OK asks whether the browser authorization finished: success answers true; anything else
        /// shows the error and keeps the tab open for another try.
        /// </summary>
        private void auth_ok_Click(object sender, EventArgs e)
        {
            amazon.lib.RevisionControl.RequestSsoLicenseCheck((ResultInfo resInfo) =>
            {
                if (resInfo.IsOk)
                {
                    auth_return_topmost(true);
                }
                else
                {
                    auth_error.Visibility = Visibility.Visible;
                }
            });
        }

        private void auth_cancel_Click(object sender, EventArgs e)
        {
            auth_return_topmost(false);
        }

        void auth_WindowClosed()
        {
            auth_return_topmost(false);
        }
        #endregion

        #region Empty Scenes Window
        Action<bool> empty_scenes_answer;

        /// <summary>
        /// The Back button is collapsed unless enable_back is true; OK answers true, cancel and
        /// closing the window answer false.
        /// </summary>
        public void show_empty_scenes(bool enable_back, string message, Action<bool> answer)
        {
            empty_scenes_answer = answer;
            empty_scenes_back.Visibility = enable_back ? Visibility.Visible : Visibility.Collapsed;
            empty_scenes_info1.Text = message;
            showTab(tab_empty_scenes, empty_scenes_WindowClosed);
        }

        private void empty_scenes_cancel_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(false);
            }
        }

        private void empty_scenes_ok_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(true);
            }
        }

        void empty_scenes_WindowClosed()
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(false);
            }
        }
        #endregion

        /// <summary>
        /// While snapped, keeps the window within its maximum size. When Width exceeds MaxWidth,
        /// delta is the excess; Left moves by delta if Left + MaxWidth + delta / 2 reaches the
        /// screen width, and Width shrinks by delta. Example: MaxWidth 800, Width 900, Left 1100,
        /// screen 1920: 1100 + 800 + 50 = 1950, so Left becomes 1200 and Width 800.
        /// </summary>
        private void MarkersWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Width > MaxWidth) 
                if (_windowSnap?.IsSnapped ?? false) 
                {
                    double delta = Math.Abs(MaxWidth - Width);
                    double scrWidth = SystemParameters.PrimaryScreenWidth;

                    if (Left + MaxWidth + delta / 2 >= scrWidth) 
                        Left += delta;

                    if (delta > 0)
                        Width -= delta; 
                } 
            
            // While snapped, height is brought to match MaxHeight: a taller window raises
            // MaxHeight to its height, a shorter one grows to MaxHeight. Example: MaxHeight 1080
            // and Height 1000 give Height 1080.
            if (_windowSnap?.IsSnapped ?? false) 
            { 
                double deltaHeight = Math.Abs(MaxHeight - Height);
                
                if (deltaHeight > 0)
                {
                    if (MaxHeight < Height) 
                        MaxHeight += deltaHeight; 
                    else 
                        Height += deltaHeight; 
                } 
            }

            // top_grid follows the new size, continuing the cap first set in
            // Window_ContentRendered.
            top_grid.MaxWidth = e.NewSize.Width;
            top_grid.MaxHeight = e.NewSize.Height;
        }

        /// <summary>
        /// WindowSnap is created here because the window's native handle exists from this event on;
        /// the static SnapSizing setting is switched on just before.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            
            SnapSettings.SnapSizing = true;
            _windowSnap = new WindowSnap.WindowSnap(this);
        }

        /// <summary>
        /// Maximize requests are reverted to Normal, so the window is only ever sized by the user
        /// or by snapping.
        /// </summary>
        private void MarkersWindow_OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }
    }
}
