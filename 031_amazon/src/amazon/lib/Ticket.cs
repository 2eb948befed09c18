/*
 * Holds a session ticket string and whether it is temporary, exposing both only through the
 * ITicket interface.
 */
using vim;

namespace amazon.lib
{
    internal class Ticket : ITicket
    {
        private string value;
        private bool temporary;
        public Ticket(string value, bool temporary = false)
        {
            this.value = value;
            this.temporary = temporary;
        }

        string ITicket.Value { get { return this.value; } }
        bool ITicket.Temporary { get { return this.temporary; } }
        /// <summary>
        /// Rewrites the ticket only if it parses; the rebuilt '&amp;'-joined value puts avatarUrl
        /// third and omits project_id.
        /// </summary>
        public void UpdateAvatar(string avatarUrl)
        {

            string fullName;
            string userToken;
            string userPic;
            string prolongation;
            string email;
            string created;
            string confirmed;
            string project_id;

            if (vim.UserInfo.ExtractUserNameAndToken(this.value , out fullName, out userToken, out userPic, out prolongation, out email, out created, out confirmed, out project_id)) {
                this.value = fullName + "&" + userToken + "&" + avatarUrl + "&" + prolongation + "&" + email + "&" + created + "&" + confirmed;
            }
        }
    }

}
