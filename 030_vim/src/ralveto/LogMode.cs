// New in the build: written from its callers (ralveto/UserProperties.cs and Project.UserProperties.applayLog).
namespace ralveto
{
    /// <summary>
    /// Operation of a user property log row (DbLog.op), as applayLog replays it.
    /// </summary>
    public static class LogMode
    {
        public const int Add = 0;
        public const int Modify = 1;
        public const int Remove = 2;
    }
}
