/*
 * Models the signed-in user. Identity fields come from a ticket string, a JSON object or explicit
 * values, while server endpoints and capabilities come from a later capabilities JSON, alongside a
 * list of licences. A static CurrentUser and its ticket drive the login checks and the e-mail
 * helpers, and a static Project slot with open and close events tracks the project in use. E-mail
 * addresses are lowercased on entry and compared case-insensitively with the invariant culture.
 * The licence list is guarded by a lock on itself; the other members take no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim;
using LitJson;

namespace vim
{
    public class UserInfo
    {
        public enum UserState
        {
            Creating, Created
        }

        /// <summary>
        /// Both flags stay false unless the ticket-string constructor or UpdateCaps_v4 runs. The
        /// JSON and explicit-value constructors leave them false.
        /// </summary>
        public struct Capabilities
        {
            public bool ScreenSharing;
            public bool Issues;
        }

        /// <summary>
        /// Numbered 0 to 5 without gaps. Admin and Manager reuse 4 and 5, so Enum.IsDefined accepts
        /// exactly 0 to 5.
        /// </summary>
        public enum UserRole
        {
            NONE=0,
            GUEST=1,
            COLLABORATOR=2,
            CREATOR=3,
            ADMIN=4,
            SUPER_ADMIN=5,
            // the viewer's licence-role names of another API generation (aliases)
            Admin = ADMIN, Manager = SUPER_ADMIN,
        }

        /// <summary>
        /// A value type: Set changes only the copy it is called on. Altering an entry taken from
        /// GetLicenses or GetLicenseById leaves the stored list unchanged until SetLicense stores
        /// it back.
        /// </summary>
        public struct License 
        {
            public int id;

            public string uuid;
            public string name;
            public DateTime expires;
            public UserRole role;
            public string region;

            public bool frozen;
            public int frozenReason;

            public bool disallowCloud;
            public bool disallowShared;
            public bool isValidAuth;
            public bool clashAutomation;
            public bool allowClashBCFExport;

            public void Set(LitJson.JsonData jLicData)
            {
                jLicData.TryGetValue("id", out id);
                jLicData.TryGetValue("name", out name);
                string jExpires;
                if (jLicData.TryGetValue("expires", out jExpires))
                {
                    try
                    {
                        // Parsed with the invariant culture, and text without a zone is read as
                        // UTC. Text that fails to parse is treated like a missing key and gives
                        // one year from the current UTC time.
                        expires = DateTime.Parse(jExpires, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        expires = DateTime.UtcNow+TimeSpan.FromDays(365);
                    }
                }
                else
                    expires = DateTime.UtcNow + TimeSpan.FromDays(365);

                
                int jRole;
                // The role is taken only when its number is a defined UserRole. For example, 3
                // gives CREATOR, while 9 or -1 leaves role at its previous value, which is NONE
                // for a fresh License such as SetLicenses builds.
                if (jLicData.TryGetValue("role", out jRole))
                {
                    var testRole = (UserRole)jRole;
                    if (Enum.IsDefined(typeof(UserRole), testRole))
                    {
                        role = testRole;
                    }
                }

                jLicData.TryGetValue("region", out region);
                jLicData.TryGetValue("frozen", out frozen);
                jLicData.TryGetValue("frozenReason", out frozenReason);
                jLicData.TryGetValue("disallowCloud", out disallowCloud);
                jLicData.TryGetValue("disallowShared", out disallowShared);
                jLicData.TryGetValue("uuid", out uuid);
                jLicData.TryGetValue("isValidAuth", out isValidAuth);
                LitJson.JsonData jLicOptions;
                // The two option flags come from a nested licenseOptions object, and the JSON key
                // allowBCFExport feeds allowClashBCFExport. Without that object, Set assigns
                // neither flag.
                if (jLicData.TryGetValue("licenseOptions", out jLicOptions))
                {
                    jLicOptions.TryGetValue("clashAutomation", out clashAutomation);
                    jLicOptions.TryGetValue("allowBCFExport", out allowClashBCFExport);
                }
            }
        }

        [Serializable]
        public class ServerInfo
        {
            [Serializable]
            public class Bucket
            {
                public string id;
                public string name;
                public string Name => name;
            }

            public string host;
            public int port;
            public string id;
            public string protocol;
            public List<Bucket> buckets;
            /// <summary>
            /// Only a non-empty host counts; port and protocol are not checked.
            /// </summary>
            public bool Ready => !string.IsNullOrEmpty(host);

            /// <summary>
            /// Matches ids ignoring case under the current culture and returns the first matching
            /// bucket's name. Returns null when buckets is null or nothing matches.
            /// </summary>
            public string GetBucketName(string id)
            {
                if (buckets == null) return null;
                foreach (var bucket in buckets)
                {
                    if (string.Compare(bucket.id, id, ignoreCase: true) == 0)
                        return bucket.Name;
                }
                return null;
            }
        }

        public struct ServerStorageInfo
        {
            public struct EndPoint
            {
                public string host;
                public string project_bucket;
                public string region;
            }

            public int port;
            public bool isMultiUpload;

            /// <summary>
            /// This reference sits inside a struct. Copies made after the first AddEndpoint share
            /// one list, while a copy made while it is still null builds its own list on its first
            /// AddEndpoint.
            /// </summary>
            List<EndPoint> endpoints;
            public void AddEndpoint(EndPoint ep)
            {
                if (endpoints == null) endpoints = new List<EndPoint>();
                endpoints.Add(ep);
            }

            public bool RegionsListReady()
            {
                return endpoints != null && endpoints.Count > 0;
            }

            /// <summary>
            /// Throws ApplicationException when no endpoint was added, and a null or empty name
            /// means us-east-1. A name with no endpoint falls back to the first one added: with
            /// endpoints for regions a then b, asking for c returns a's endpoint.
            /// </summary>
            public EndPoint GetEndpoint(string name)
            {
                if (endpoints == null || endpoints.Count == 0) throw new ApplicationException("No endpoints provided");
                if (string.IsNullOrEmpty(name)) name = "us-east-1";
                foreach (var ep in endpoints)
                {
                    if (ep.region == name) return ep;
                }
                return endpoints[0];
            }
        }

        public static event Action OnChange;
        public static event Action OnProjectOpen;
        public static event Action OnProjectClose;

        private UserInfo.Capabilities caps;
        private ServerInfo serverStorage;
        private ServerInfo serverNotification;
        private ServerInfo serverNtp;
        private ServerInfo serverForgotUrl;        
        private List<License> Licenses = new List<License>();
        private bool _pending = false;
        /// <summary>
        /// Stays Creating until UpdateCaps_v4 runs; no constructor changes it.
        /// </summary>
        private UserState state = UserState.Creating;

        private static Project project;
        /// <summary>
        /// A disposed project is cleared lazily when this getter is read, and that clearing raises
        /// no OnProjectClose.
        /// </summary>
        public static Project Project
        {
            get
            {
                if (project != null)
                {
                    if (project.IsDisposed)
                        project = null;
                }
                return project;
            }
        }

        /// <summary>
        /// Opening the instance already held does nothing. Otherwise a held project is closed
        /// first, so OnProjectClose fires before OnProjectOpen. The check reads the field directly,
        /// so a disposed project that the getter has not yet cleared still gets a close event.
        /// </summary>
        public static void ProjectOpen(Project p)
        {
            if (project==p) return;
            if (project != null) ProjectClose();
            project = p;
            if (OnProjectOpen != null) OnProjectOpen();
        }

        /// <summary>
        /// Fires OnProjectClose only when a project was held, so repeated calls raise it at most
        /// once.
        /// </summary>
        public static void ProjectClose()
        {
            if (project != null)
            {
                project = null;
                if (OnProjectClose != null) OnProjectClose();
            }
        }

        /// <summary>
        /// Ticket text is a set of fields joined by '&amp;', in the order name, token, avatar, user
        /// id, expires, expiration, uuid. With fewer than two fields the call fails and every out
        /// value is null; missing trailing fields stay null and fields past the seventh are
        /// ignored. For example, "n&amp;t&amp;a" gives name n, token t, avatar a and null for the
        /// other four. A null ticketString throws from Split.
        /// </summary>
        public static bool ExtractUserNameAndToken(
            string ticketString,
            out string userName, out string token, out string avatar, out string userId,
            out string expires, out string expiration, out string userUuid,
            out string errMsg)
        {
            string[] arr = ticketString.Split('&');

            userUuid =
                expiration =
                expires =
                userId =
                avatar =
                token =
                userName = null;
            errMsg = "";

            if (arr.Length < 2)
            {
                errMsg = "invalid ticket format";
                return false;
            }

            userName = arr[0];
            token = arr[1];
            if (arr.Length > 2) avatar = arr[2];
            if (arr.Length > 3) userId = arr[3];
            if (arr.Length > 4) expires = arr[4];
            if (arr.Length > 5) expiration = arr[5];
            if (arr.Length > 6) userUuid = arr[6];

            return true;
        }

        /// <summary>
        /// Only non-empty arguments overwrite, so passing null or "" keeps the old value. OnChange
        /// fires even when nothing changed.
        /// </summary>
        public void Change(string first_name, string last_name, string email, string avatar)
        {
            if (!String.IsNullOrEmpty(first_name)) FirstName = first_name;
            if (!String.IsNullOrEmpty(last_name)) LastName = last_name;
            if (!String.IsNullOrEmpty(email)) EMail = email.ToLowerInvariant();
            if (!String.IsNullOrEmpty(avatar)) AvatarUrl = avatar;

            if (OnChange != null) OnChange();
        }

        /// <summary>
        /// Parses ticket.Value through the string constructor, then keeps the ticket. Only this
        /// constructor sets Ticket, which IsLogin and IsLoginTemporaty read.
        /// </summary>
        public UserInfo(amazon.lib.ITicket ticket, string email, ServerNode region):this(ticket.Value, email, region)
        {
            Ticket = ticket;
        }

        public UserInfo(string ticketString, string email, ServerNode region)
        {
            string err, userName, token, avatar, userId, expires, expiration, uuid;

            // On a bad ticket the identity fields become empty and FirstName becomes Unknown.
            // Capabilities, e-mail and region are still set below.
            if (!ExtractUserNameAndToken(ticketString, out userName, out token, out avatar, out userId, out expires, out expiration, out uuid, out err))
            {
                UserId = AvatarUrl = LastName = Token = Uuid = "";
                FirstName = "Unknown";
            }
            else
            {
                AvatarUrl = avatar;
                // An empty separator array splits on white space, and only the first two words are
                // kept. "a b c" gives FirstName a and LastName b, while an empty name gives
                // FirstName "".
                string[] fullName = userName.Split(new char[0]);
                FirstName = "Unknown";
                LastName = "";
                if (fullName.Length > 0)
                {
                    FirstName = fullName[0];
                    if (fullName.Length > 1) LastName = fullName[1];
                }
                // UserId stays null when the ticket has fewer than four fields, and Uuid when it
                // has fewer than seven.
                UserId = userId;
                Token = token;
                Uuid = uuid;
            }

            caps.Issues = true;
                caps.ScreenSharing = true;
                EMail = email?.ToLowerInvariant();
                ServerRegion = region;
        }

        public UserInfo(LitJson.JsonData data)
        {
			// The avatar, firstname, lastname and id keys are read without a guard, so a missing
			// one throws out of the constructor. Only uuid and email are optional, by catching
			// KeyNotFoundException. Capabilities stay false and State stays Creating.
			AvatarUrl = (string)data["avatar"];
            FirstName = (string)data["firstname"];
            LastName = (string)data["lastname"];
            UserId = data["id"].ToString();
            try
            {
                Uuid = data["uuid"].ToString();
                amazon.lib.Log.Write("User uuid: " + Uuid);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                amazon.lib.Log.Write("User uuid not specified");
            }
            try
            {
                EMail = (string)data["email"];
                EMail = EMail?.ToLowerInvariant();
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
            }
        }

        /// <summary>
        /// Leaves Token, Uuid, Ticket and the server fields null, and the capabilities false.
        /// </summary>
        public UserInfo(string UserId, string FirstName, string LastName, string AvatarUrl, string EMail)
        {
            this.UserId = UserId;
            this.FirstName = FirstName;
            this.LastName = LastName;
            this.AvatarUrl = AvatarUrl;
            this.EMail = EMail?.ToLowerInvariant();
        }

        /// <summary>
        /// Server entries missing from data keep their earlier values, since tryGetServer writes
        /// only when the key is found. This is the only place where State becomes Created.
        /// </summary>
        public void UpdateCaps_v4(LitJson.JsonData data)
        {
            caps.Issues = true;
            caps.ScreenSharing = true;
            
            tryGetServer(data, "notifier", ref serverNotification);
            tryGetServer(data, "ntp", ref serverNtp);
            tryGetServer(data, "storage", ref serverStorage);
            tryGetServer(data, "forgot_url", ref serverForgotUrl);

            state = UserState.Created;
        }

        /// <summary>
        /// Returns null until a storage server is known. After that it returns JSON under the same
        /// four keys that UpdateCaps_v4 reads.
        /// </summary>
        public string GetCaps_v4()
        {
            if (serverStorage != null)
            {
                var dict = new Dictionary<string, ServerInfo>(3);
                dict["notifier"] = serverNotification;
                dict["ntp"] = serverNtp;
                dict["storage"] = serverStorage;
                dict["forgot_url"] = serverForgotUrl;
                return LitJson.JsonMapper.ToJson(dict);
            }
            else
            {
                return null;
            }
        }

        public List<License> GetLicenses()
        {
            // Returns a snapshot: the list is copied and, since License is a struct, so are its
            // entries. Later changes made under the lock do not show in it.
            lock (Licenses)
            {
                return new List<License>(Licenses);
            }
        }

        /// <summary>
        /// Replaces the whole list; without an entities array the list is left empty.
        /// </summary>
        public void SetLicenses(LitJson.JsonData data)
        {
            lock (Licenses)
            {
                Licenses.Clear();
                LitJson.JsonData jEntities;
                if (data.TryGetValue("entities", out jEntities))
                {
                    foreach (LitJson.JsonData jLic in jEntities)
                    {
                        var lic = new License();
                        lic.Set(jLic);
                        Licenses.Add(lic);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the first entry with the same id, or adds one. Either way the licence ends up
        /// last in the list.
        /// </summary>
        public void SetLicense(License lic)
        {
            lock (Licenses)
            {
                int index = Licenses.FindIndex(l => lic.id == l.id);
                if (index >= 0)
                    Licenses.RemoveAt(index);
                Licenses.Add(lic);
            }
        }

        /// <summary>
        /// Returns the first entry with that id, or null through the nullable return type.
        /// </summary>
        public License? GetLicenseById(int id)
        {
            lock(Licenses)
            {
                foreach(var lic in Licenses)
                {
                    if (lic.id == id)
                        return lic;
                }
            }
            return null;
        }

        /// <summary>
        /// Round-trips the JSON node through text to map it onto ServerInfo. When the key is
        /// absent, info is left as it was.
        /// </summary>
        private static void tryGetServer(LitJson.JsonData jServers, string name, ref ServerInfo info)
        {
            LitJson.JsonData jServer;
            if (jServers.TryGetValue(name, out jServer))
            {
                info = LitJson.JsonMapper.ToObject<ServerInfo>(LitJson.JsonMapper.ToJson(jServer));
            }
        }

        /// <summary>
        /// A null avatar is stored here as "", but the ticket receives the argument as given.
        /// </summary>
        public void UpdateAvatar(string avatar)
        {
            AvatarUrl = avatar ?? "";
            if (Ticket != null)
                Ticket.UpdateAvatar(avatar);
        }

        /// <summary>
        /// Null becomes the text unknown user instead of staying null.
        /// </summary>
        public void UpdateUuid(string user_uid)
        {
            Uuid = user_uid ?? "unknown user";
        }

        public string AvatarUrl { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string UserId { get; private set; }
        public string Uuid { get; private set; }
        public string EMail { get; private set; }
        /// <summary>
        /// Always contains the space: with LastName "" it yields "Unknown ", and a null part
        /// concatenates as empty.
        /// </summary>
        public string FullName { get { return FirstName + " " + LastName; } }
        public string Token { get; private set; }
        public ServerNode ServerRegion { get; private set; }
        public Capabilities Caps { get { return caps; } }
        public ServerInfo ServerStorage { get { return serverStorage; } }
        public ServerInfo ServerNotification { get { return serverNotification; } }
        public ServerInfo ServerNtp { get { return serverNtp; } }
        public ServerInfo ServerForgotUrl { get { return serverForgotUrl; } }
        public bool pending { get => _pending; set => _pending = value; }
        public UserState State { get => state; }
        public string SettingsUrl
        {
            get
            {
                if (serverForgotUrl != null)
                {
                    return string.Format("{0}://{1}/user/security", serverForgotUrl.protocol, serverForgotUrl.host);
                }
                else
                {
                    return null;
                }
            }
        }

        public amazon.lib.ITicket Ticket { get; private set; }

        /// <summary>
        /// Empty rather than null when no user is set, so the comparisons below then match only
        /// empty entries.
        /// </summary>
        public static string CurrentUserEMail => CurrentUser?.EMail ?? "";
        public static int CompareUserEmails(string email, string other) => string.Compare(email, other, StringComparison.InvariantCultureIgnoreCase);
        public static bool IsUserEmailSameAsCurrent(string email) => IsUserEmailSame(email, CurrentUserEMail);
        public static bool IsUserEmailSame(string email, string other) => string.Equals(other, email, StringComparison.InvariantCultureIgnoreCase);
        /// <summary>
        /// Returns -1 for a null list. Otherwise it returns the index of the first entry equal to
        /// the current e-mail, ignoring case.
        /// </summary>
        public static int FindUserEmailInList(List<string> list) => list?.FindIndex(0, list.Count, IsUserEmailSameAsCurrent) ?? -1;
        public static bool IsUserEmailInList(List<string> list) => IsUserEmailInList(list, CurrentUserEMail);
        public static bool IsUserEmailInSet(HashSet<string> set) => IsUserEmailInSet(set, CurrentUserEMail);
        public static bool IsUserEmailInList(List<string> list, string email)
        {
            if (list == null || email == null)
                return false;
            foreach(var item in list)
            {
                if (IsUserEmailSame(item, email))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the set's own hashing only when it was built with exactly
        /// StringComparer.InvariantCultureIgnoreCase. Any other comparer means a linear scan with
        /// that comparison.
        /// </summary>
        public static bool IsUserEmailInSet(HashSet<string> set, string email)
        {
            if (set.Comparer == StringComparer.InvariantCultureIgnoreCase)
                return set.Contains(email);
            return set.Contains(email, StringComparer.InvariantCultureIgnoreCase);
        }

        public static amazon.lib.ITicket CurrentTicket => CurrentUser?.Ticket;
        /// <summary>
        /// A user without a ticket, or with a temporary one, is not logged in. IsLoginTemporaty is
        /// true only when a ticket exists and is temporary, so both properties can be false at
        /// once.
        /// </summary>
        public static bool IsLogin => (CurrentUser != null) && !(CurrentUser.Ticket?.Temporary ?? true);
        public static bool IsLoginTemporaty => (CurrentUser?.Ticket?.Temporary) ?? false;
        /// <summary>
        /// Public setter: any code can replace or clear the current user, and every static helper
        /// here reads it at call time.
        /// </summary>
        public static UserInfo CurrentUser { get; set; }
    }
}
