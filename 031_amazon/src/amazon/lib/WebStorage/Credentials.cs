/*
 * Holds a set of temporary storage keys and refreshes them on demand. CredentialsProvider keeps
 * the current Credentials together with an expiry. GetCredentials runs under a lock on the
 * provider; once the expiry has passed, it asks the user for new keys and sets the next expiry
 * from the configured token lifetime.
 */
using System;

namespace amazon.lib.WebStorage
{
    public class Credentials
    {
        public string AccessKeyId      { get; private set; }
        public string SecretAccessKey  { get; private set; }
        public string SessionToken     { get; private set; }

        public Credentials(string AccessKeyId, string SecretAccessKey, string SessionToken)
        {
            this.AccessKeyId = AccessKeyId;
            this.SecretAccessKey = SecretAccessKey;
            this.SessionToken = SessionToken;
        }
    }

    public class CredentialsProvider
    {
        Credentials creds;
        User user;
        DateTime expiration;

        internal CredentialsProvider(User user, string AccessKeyId, string SecretAccessKey, string SessionToken, DateTime expiration)
        {
            creds = new Credentials(AccessKeyId, SecretAccessKey, SessionToken) ;
            this.user = user;
            this.expiration = expiration;
        }

        /// <summary>
        /// Without a user, the initial keys are returned on every call. After expiry a refresh is
        /// attempted. If the response is null or a field cannot be read, the old keys and the old
        /// expiry are kept, so the next call tries again.
        /// </summary>
        public Credentials GetCredentials()
        {
            lock (this)
            {
                if (user != null && DateTime.UtcNow > expiration)
                {
                    LitJson.JsonData response = null;
                    user.projectGetAccess(ref response);
                    if (response != null)
                    {
                        try
                        {
                            creds = new Credentials((string)response["AccessKeyId"]
                                , (string)response["SecretAccessKey"]
                                , (string)response["SessionToken"]);
                            // With default settings this is 118 minutes from now.
                            expiration = DateTime.UtcNow.AddMinutes(Client.settings.TokenLifeTimeMinutes);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Update Credentials error: {0}", ex);
                        }
                    }
                }
            }
            return creds;
        }
    }
}
