/*
 * Persists the last cloud login, email, authentication ticket and server region in PlayerPrefs and
 * restores the session from them at startup. Initialize seeds LastEmail, then either lets
 * RevisionControl read the ticket in share-online-mirror mode or subscribes SaveLastAuthentication
 * to ticket changes and calls RestoreAuth. RestoreAuth deserializes the stored region, asks
 * RevisionControl to restore the stored ticket, and clears the saved ticket and region when the
 * server reports it expired.
 */
using System;
using LitJson;
using UnityEngine;

public sealed class LastLoginSaver
{
    //NOTE: do not change values without migration procedure.
    private const string keyCloudLastTicket= "cloud.last.ticket.v.4.0";
    /// <summary>
    /// Renaming any of these keys makes previously stored values unreadable.
    /// </summary>
    private const string keyCloudLastLogin = "cloud.last.login";
    private const string keyCloudLastEmail = "cloud.last.email";
    private const string keyCloudLastRegion = "cloud.last.region";

    public static LastLoginSaver Instance => aux.LSingleton<LastLoginSaver>.Instance;

    /// <summary>
    /// Writes both values and flushes PlayerPrefs to disk immediately.
    /// </summary>
    public void SaveLastUser(string login, string email)
    {
        PlayerPrefs.SetString(keyCloudLastLogin, login);
        PlayerPrefs.SetString(keyCloudLastEmail, email);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Does nothing in mirror mode. A persistent ticket is stored with its region as JSON; a null
    /// or temporary ticket deletes both entries, so passing null clears the saved session.
    /// </summary>
    public void SaveLastAuthentication(amazon.lib.ITicket ticket, vim.ServerNode region)
    {
        if (amazon.lib.Web.ShareOnlineMirror == true)
        {
            return;
        }
        using (new aux.ActionDisposer(PlayerPrefs.Save)) //Для сброса записи PlayerPrefs сразу по выходу из scope
        {
            if (ticket != null && ticket.Temporary == false)
            {
                PlayerPrefs.SetString(keyCloudLastTicket, ticket.Value);
                PlayerPrefs.SetString(keyCloudLastRegion, aux.TypeHelper.ToJson(region));

                Debug.Log("last ticket was saved...");
            }
            else
            {
                PlayerPrefs.DeleteKey(keyCloudLastTicket);
                PlayerPrefs.DeleteKey(keyCloudLastRegion);
            }
        }
    }

    public readonly EventedProperty<string> LastEmail = new EventedProperty<string>();

    public void Initialize()
    {
        // Skips everything, including LastEmail seeding, when the platform is not initialized or
        // the binary is consolidated.
        if (!Platform.Instance.Initialized || config.StartupSettings.IsBinaryConsolidated)
        {
            return;
        }

        // LastEmail is seeded from the value stored under the login key.
        string lastLogin = PlayerPrefs.GetString(keyCloudLastLogin, string.Empty);
        LastEmail.Value = lastLogin;

        // In mirror mode no change handler is registered, so tickets are never persisted there.
        if (amazon.lib.Web.ShareOnlineMirror == true)
        {
            if (aux.Singleton<RevisionControl>.Instance.ReadTicket())
            {
                Debug.Log("Restored ticket: " + vim.UserInfo.CurrentUserEMail);
                return;
            }

            Debug.Log("NOT Restored ticket");
            return;
        }

        //NOTE.TICKET_SAVE_UPDATE
        aux.Singleton<RevisionControl>.Instance.TicketChanged += ticket =>
        {
            SaveLastAuthentication(ticket, aux.Singleton<RevisionControl>.Instance.Region);
        };
        // Runs after the TicketChanged handler is registered, so ticket changes during restoration
        // are persisted with RevisionControl's current region.
        RestoreAuth(lastLogin);
    }

    private void RestoreAuth(string email)
    {
        //NOTE.TICKET_SAVE_UPDATE
        var ticket = PlayerPrefs.GetString(keyCloudLastTicket, string.Empty);
        //добавление сохранения и восстановления параметра серевера
        var region_string = PlayerPrefs.GetString(keyCloudLastRegion, string.Empty);
        vim.ServerNode region = null;
        if (!string.IsNullOrEmpty(region_string))
        {
            try
            {
                // A malformed region string is logged and leaves region null; restoration still
                // proceeds.
                region = JsonMapper.ToObject<vim.ServerNode>(region_string);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        Debug.Log("trying to restore ticket...");
        if (!string.IsNullOrEmpty(ticket))
        {
            //NOTE.TICKET_SAVE_UPDATE
            var authSuccess_ = aux.Singleton<RevisionControl>.Instance.RestoreTicket(ticket, email, region, out amazon.lib.ResultInfo resultInfo);
            if (authSuccess_)
            {
                Debug.Log("Restored ticket: " + email);
                return;
            }

            // Only an expired ticket erases the saved authentication; any other failure keeps it
            // for the next start.
            if (resultInfo.res == amazon.lib.Result.AuthTicketExpired)
            {
                Debug.Log("failed ticket restoration. erase saved auth...");
                SaveLastAuthentication(null, region);
                return;
            }

            Debug.Log("failed ticket restoration " + resultInfo);
            return;
        }

        Debug.Log("failed ticket restoration, stored ticket is null");
    }
}
