/*
 * Keeps one cached User that pairs the name and token from the login ticket with storage
 * credentials for a single project. GetUser takes the name and secret from UserInfo.CurrentTicket
 * and reuses the cached user when token, project and age all match. Otherwise it builds a new User
 * whose UpdateCredentials fetches access data through projectGetAccess and turns it into a
 * CredentialsProvider, and it caches that user only after this succeeds. Failures are reported as
 * a ResultInfo, and several paths also set RevisionControl.ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ralveto;
using vim;
using LitJson;
using amazon.lib.WebStorage;

namespace amazon.lib
{
    internal class User
    {
        /// <summary>
        /// Shared by all callers; cleared before each rebuild so a failed credential fetch leaves
        /// nothing stale to reuse.
        /// </summary>
        private static User _currentUser = null;
        /// <summary>
        /// Project the credentials were fetched for; set by UpdateCredentials and required by
        /// projectGetAccess.
        /// </summary>
        private string projectId;

        private User(string name)
        {
            this.Name = name;
        }

        public WebStorage.CredentialsProvider Credentials { get; private set; }
        public DateTime Expired { get; private set; }
        public string Token { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// return null or "userName"
        /// record error message
        /// </summary>
        internal static string GetUserName(ITicket ticket)
        {
            string name, token, error;
            if (!Utils.ExtractUserNameAndToken(ticket.Value, out name, out token, out error))
            {
                RevisionControl.ErrorMessage = error;
                return null;
            }

            return name;
        }
        /// <summary>
        /// return ResultInfo.Ok or error
        /// </summary>
        internal static ResultInfo GetUser(out User user, string uniqProjectName = null)
        {
            user = null;

            if (!UserInfo.IsLogin)
                return new ResultInfo(Result.FAIL_UPLOAD_TICKET_NOT_SPECIFIED, "no ticket");

            string name;
            var ticket = UserInfo.CurrentTicket;
            string userSecret, error;
            if (!Utils.ExtractUserNameAndToken(ticket.Value, out name, out userSecret, out error))
            {
                return new ResultInfo(Result.FAIL_UPLOAD_TICKET_NOT_SPECIFIED, error);
            }

            // user is singleton object
            // but if there is a communication error, we remove the user
            // so it can automatically re-register if it is actually available
            // and the caller does not see the error

            int tokenExpiredAfterMinutes = WebStorage.Client.settings.TokenLifeTimeMinutes;
            // A null or empty project name skips the cache lookup.
            if (_currentUser != null && !String.IsNullOrEmpty(uniqProjectName))
            {

                // Reuse needs more than TokenLifeTimeMinutes - 20 minutes left. Expired is set to
                // now plus the lifetime, so with a 60-minute lifetime the cached user is reused
                // while over 40 minutes remain, about its first 20 minutes.
                TimeSpan began = _currentUser.Expired - DateTime.Now;
                if (( began.TotalMinutes > tokenExpiredAfterMinutes - 20) &&
                    _currentUser.Token == userSecret && _currentUser.projectId == uniqProjectName)
                {
                    user = _currentUser;
                    return ResultInfo.Ok;
                }
            }

            user = new User(name);
            user.Token = userSecret;
            _currentUser = null;
            // With a null project name the user gets no credentials and is not cached; an empty
            // string still enters this branch.
            if (uniqProjectName != null)
            {
                try
                {
                    ResultInfo result = user.UpdateCredentials(userSecret, uniqProjectName);
                    if (!result.IsSucceeded)
                    {
                        user = null;
                        return result;
                    }
                }
                catch (Exception x)
                {
                    // Logs the failure and sets a user-facing message, then rethrows; the cache
                    // stays cleared.
                    Log.Write("user.UpdateCredentials exception : {0}", x.ToString());
                    RevisionControl.ErrorMessage = "Unexpected server error. Try again later (code 2)";
                    user = null;
                    throw;
                }

                user.Expired = DateTime.Now.AddMinutes(tokenExpiredAfterMinutes);
                _currentUser = user;
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Accepts the access level as an integer or as an enum member name: a non-integer makes
        /// the int cast throw InvalidCastException and falls back to Enum.Parse, and a missing key
        /// yields EDIT.
        /// </summary>
        internal static ProjectAccess readAccessLevel(JsonData data, string key = "accessLevel")
        {
            try
            {
                return (ProjectAccess)((int)data[key]);
            }
            catch (InvalidCastException)
            {
                return (ProjectAccess)Enum.Parse(typeof(ProjectAccess), (String)data[key]);
            }
            catch (KeyNotFoundException)
            {
                return ProjectAccess.EDIT;
            }
        }
        /// <summary>
        /// Puts the access reply for projectId into data, even when the request fails. Throws
        /// unless UpdateCredentials has set projectId first.
        /// </summary>
        internal ResultInfo projectGetAccess(ref JsonData data)
        {
            if (projectId == null)
            { throw new ArgumentNullException("uniqProjectName"); }

            JsonData response = null;
            ResultInfo resultInfo = Web.TryWithHandle500(() =>
            {
                ResultInfo info;
                response = Web.Request(Web.Methods.projectGetAccess,
                    out info,
                    Web.PROJECT_ID_TAG, projectId,
                    "secret", String.Empty);
                if (!info.IsSucceeded && response != null)
                {
                    Log.Write("{0}", response.ToString());
                }
                return info;
            });
            data = response;
            return resultInfo;
        }
        /// <summary>
        /// Sets projectId first so projectGetAccess can use it. On a failed fetch with info
        /// "timeout" the message becomes "Request 'amazon.getAccess' failed : timeout". A fetched
        /// reply with isLocal true returns Ok without building credentials.
        /// </summary>
        public ResultInfo UpdateCredentials(string token, string uniqProjectName = null, JsonData data = null)
        {
            projectId = uniqProjectName;

            if (data == null)
            {
                ResultInfo rr = projectGetAccess(ref data);
                if (!rr.IsSucceeded)
                {
                    string info = "Request 'amazon.getAccess' failed" + (String.IsNullOrEmpty(rr.info) ? "" : " : " + rr.info);
                    rr.info = info;
                    RevisionControl.ErrorMessage = info;
                    return rr;
                }

                bool isLocal;
                if (data.TryGetValue("isLocal", out isLocal) && isLocal)
                {
                    return ResultInfo.Ok;
                }
            }
            else
            {
                data = data["credentials"];
            }

            // All three keys must be present. Region is optional and, when present, is passed to
            // ApplyEndpoint_v4 with the whole data object.
            string accessKeyId = (string)data["AccessKeyId"];
            string secretAccessKey = (string)data["SecretAccessKey"];
            string sessionToken = (string)data["SessionToken"];
            string regionType;
            if (data.TryGetValue("Region", out regionType))
            {
                RevisionControl.ApplyEndpoint_v4(regionType, data);
            }

            // Credential expiry is computed in UTC from the same lifetime setting, apart from the
            // local-time Expired property.
            DateTime expiration = DateTime.UtcNow.AddMinutes(WebStorage.Client.settings.TokenLifeTimeMinutes);
            this.Credentials = new WebStorage.CredentialsProvider(this, accessKeyId, secretAccessKey, sessionToken, expiration);
            return ResultInfo.Ok;
        }
        public bool IsWriteLog
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Prefers fullname; otherwise joins firstname and lastname, adding a space only when
        /// firstname is non-empty. First "A" and last "B" give "A B", only last "B" gives "B", and
        /// neither gives an empty string.
        /// </summary>
        public static string GetFullName(JsonData userData)
        {
            JsonData temp;
            if (userData.TryGetValue("fullname", out temp))
                return (string)temp;
            string str = "";
            if (userData.TryGetValue("firstname", out temp))
                str = (string)temp;
            if (userData.TryGetValue("lastname", out temp))
            {
                if (str.Length > 0)
                    str += " ";
                str += (string)temp;
            }
            return str;
        }
    }
}
