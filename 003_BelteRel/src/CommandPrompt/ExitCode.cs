/*
 * Process exit codes stored in Environment.ExitCode; Ok is 0 and each later member counts up by
 * one.
 */
namespace BelteRel.CommandPrompt
{
    enum ExitCode
    {
        Ok,
        UnknownCommand,
        UnknownOption,
        BadFormat,
        ServiceDown,
        Exception,
        NotLogin,
        ProjectNotFound,
        ProjectLocked,
        ProjectOpenError,
        Error
    }
}
