// New in the build: written from its callers (vim.UserInfo, amazon.lib.Ticket, RevisionControl).
namespace amazon.lib
{
    /// <summary>
    /// The signed-in session ticket (amazon.lib.Ticket implements it).
    /// </summary>
    public interface ITicket
    {
        string Value { get; }
        bool Temporary { get; }
        void UpdateAvatar(string avatarUrl);
    }
}
