/*
 * Console entry point that turns the command line into a command name and options, creates the
 * matching command and runs it. An asynchronous command needs the service runtime. The runtime is
 * started, and the command executes only after the service connects and a user is logged in. The
 * main loop then pumps the network client until the command's Update reports it is done or startup
 * fails. Failures are reported through Environment.ExitCode.
 */
using System;
using System.Collections.Generic;
using BelteRel.CommandPrompt.Arguments;
using BelteRel.CommandPrompt.Commands;

namespace BelteRel
{
    public static class Program
    {
        /// <summary>
        /// Set by a --log option; StartRuntime then leaves log output to the console unmuted.
        /// </summary>
        private static bool _isLog;
        private static bool _isRunning;
        /// <summary>
        /// Becomes true just before Execute, so Update is not polled before the command has
        /// started.
        /// </summary>
        private static bool _isCommandStarted;
        private static Command _command;

        public static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Evvirel ver.{0}", ralveto.Utils.ProductVer);

                var commandArguments = ParseArguments(args);
                if (commandArguments == null)
                {
                    // With no arguments at all, the help command runs.
                    commandArguments = new CommandArguments
                    {
                        CommandName = "help"
                    };
                }

                var n = commandArguments.Options.Count;
                // Removes every --log option, wherever it appears, stepping the index and count
                // back so the next option is not skipped. Names are lower-cased during parsing, so
                // --LOG also matches.
                for (int i = 0; i < n; ++i)
                {
                    if (commandArguments.Options[i].Name.Equals("--log"))
                    {
                        commandArguments.Options.RemoveAt(i);
                        n--;
                        i--;
                        _isLog = true;
                    }
                }

                _command = commandArguments.CreateCommand();
                if (!_command.SetArguments(commandArguments))
                {
                    // The command has already reported the bad arguments and set the exit code.
                    return;
                }
                if (!_command.IsAsync)
                {
                    _command.Execute();
                    return;
                }

                // Execute is triggered later from the service connection callback, not from this
                // loop.
                StartRuntime(Command.AsHostApp);
                _isRunning = true;
                while (_isRunning)
                {
                    // The loop ends when a started command reports it is done, or when _isRunning
                    // is cleared by a failed connection, a missing login or an exception in
                    // Execute.
                    if (_isCommandStarted && !_command.Update())
                    {
                        break;
                    }
                    DorviLin.NetworkClient.Client.Update();
                    System.Threading.Thread.Sleep(10);
                }

                StopRuntime();
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                Console.WriteLine(ex);
                // Exit code 5 marks an exception that escaped the command.
                Environment.ExitCode = 5;
            }
        }

        private static void StartRuntime(vim.HostApp.Id id)
        {
            amazon.lib.Log.MuteConsoleWrite = !_isLog;

            ralveto.Utils.LogHelper.InitializeLog("console");
            ralveto.Web.SecuretyProtocolUpdate();

            var hostAppId = id;
            vim.HostApp.set(vim.HostApp.Runtime.Standalone, hostAppId);

            // One working folder serves as the cloud project store, the Marker cache folder and
            // the web download cache.
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Win.Configure();

            var nc = new DorviLin.NetworkClient();
            var pp = new ralveto.ProjectParams();
            amazon.lib.Web.CheckConnectStart(true);

            DorviLin.ServiceClient.Singleton.Init(
                new DorviLin.AppViewerMaster("console",0),
                DorviLin.AppViewerMaster.newAppMirror);

            // The connection result is handled through the main thread action queue; a failed
            // connection sets exit code 4 and stops the loop.
            DorviLin.ServiceClient.Singleton.Begin(30, true, isConnected =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (isConnected)
                    {
                        OnServiceConnected();
                    }
                    else
                    {
                        amazon.lib.Log.Write("Evvirel Service not connected");
                        Console.WriteLine("Evvirel Service not connected");
                        Environment.ExitCode = 4;
                        _isRunning = false;
                    }
                });
            });
        }

        /// <summary>
        /// Quits the network client and terminates revision control before closing the log, so
        /// shutdown can still be logged.
        /// </summary>
        private static void StopRuntime()
        {
            DorviLin.NetworkClient.Client.OnApplicationQuit();
            amazon.lib.RevisionControl.Terminate();

            ralveto.Utils.LogHelper.CloseLog();
        }

        private static void OnServiceConnected()
        {
            DorviLin.ServiceClient.Singleton.appMaster.webShareOnlineRequestState(
                () =>
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        if (vim.UserInfo.IsLogin)
                        {
                            // Marked before Execute so the loop starts polling Update on its next
                            // pass; an exception from Execute sets exit code 5 and stops the loop.
                            _isCommandStarted = true;
                            try
                            {
                                _command.Execute();
                            }
                            catch (Exception ex)
                            {
                                amazon.lib.Log.Write(ex.ToString());
                                Console.WriteLine($@"{ex}");
                                Environment.ExitCode = 5;
                                _isRunning = false;
                            }
                        }
                        else
                        {
                            Console.WriteLine("No login");
                            amazon.lib.Log.Write("No login");
                            // Exit code 6 marks a service connection with no logged-in user.
                            Environment.ExitCode = 6;
                            _isRunning = false;
                        }
                    });
                });
        }

        /// <summary>
        /// The first argument names the command. Each later token starting with "--" opens a new,
        /// lower-cased option, and any other token becomes a value of the latest option, so values
        /// before the first option are dropped. Example: export --Project P --export a f gives
        /// command export with --project [P] and --export [a, f].
        /// </summary>
        private static CommandArguments ParseArguments(IReadOnlyList<string> args)
        {
            if (args.Count <= 0)
            {
                return null;
            }

            CommandArguments command = new CommandArguments() {CommandName = args[0]};

            Option option = null;
            for (var i = 1; i < args.Count; i++)
            {
                var arg = args[i];

                if (arg.StartsWith("--"))
                {
                    option = new Option()
                    {
                        Name = arg.ToLowerInvariant()
                    };
                    command.Options.Add(option);
                }
                else
                {
                    option?.Values.Add(arg);
                }
            }

            return command;
        }
    }
}
