// Stand-in of the product's cloud API: log-in, ticket check, user data, region services and
// licences. The first log-in of an e-mail registers it with that password; later log-ins must
// give the same password. No user has a licence: licence requests are refused.
using System;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    static class Account
    {
        const int NoLicence = 403;

        public static void Register(Server server)
        {
            var store = server.Store;
            server.On("userLogin", r => login(store, r));
            server.On("userAuthCheck", r => new JObject());
            server.On("userLogout", r =>
            {
                store.Tickets.Remove(r["ticket"]);
                return new JObject();
            });
            server.On("userGet", r =>
            {
                var id = r.Int("id", r.User.Id);
                var user = store.Users.Find(u => u.Id == id);
                if (user == null)
                    throw new ApiException(404, "user not found");
                return user.ToJson();
            });
            // The projects' blobs are files under the server's storage folder (see projectGetAccess).
            server.On("regionServices", r => new JObject
            {
                ["storage"] = new JObject
                {
                    ["id"] = "local", ["host"] = "127.0.0.1", ["port"] = new Uri(store.Url).Port, ["protocol"] = "file",
                    ["buckets"] = new JArray { new JObject { ["id"] = "projects", ["name"] = "vimprojects" } },
                },
            });
            // Nobody holds a licence: every licence request is refused.
            foreach (var method in new[] { "userLicenses", "licenseGet", "licenseRole", "licenseRoleList", "licenseRoleCreate", "licenseRoleEdit", "licenseRoleDelete", "userSsoLicenseInit", "userSsoLicenseCheck" })
                server.On(method, r => throw new ApiException(NoLicence, "no licence"));
        }

        static JToken login(Store store, Request r)
        {
            var email = r.Need("email").ToLowerInvariant();
            var password = r["password"] ?? "";
            var user = store.Users.Find(u => u.Email == email);
            if (user == null)
            {
                int at = email.IndexOf('@');
                user = new User { Id = store.Users.Count + 1, Uuid = Guid.NewGuid().ToString(), Email = email, Password = password, FirstName = at > 0 ? email.Substring(0, at) : email, LastName = "" };
                store.Users.Add(user);
            }
            else if (user.Password != password)
                throw new ApiException(403, "wrong e-mail or password");
            var key = Store.NewId();
            store.Tickets[key] = user;
            var expires = Store.Date(DateTime.UtcNow.AddDays(30));
            return new JObject
            {
                ["expiration"] = expires,
                ["token"] = new JObject { ["expires"] = expires, ["key"] = key, ["user"] = user.ToJson() },
            };
        }
    }
}
