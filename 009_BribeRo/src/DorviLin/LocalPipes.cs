// New in the build: what ImportTask's CAD launch calls (LocalPipes.CadAlreadyRunning,
// AppCadMirrorClient.Start), in the service's protocol: 024 answers rpcRequestLaunchCad with the
// launched CAD's peer id, once the CAD is ready when the request asks to wait for it.
using System;

namespace DorviLin
{
    public static class LocalPipes
    {
        /// <summary>The answer to a CAD launch when another instance of the CAD holds the application (-1 is none came up).</summary>
        public const int CadAlreadyRunning = -2;
    }

    public static class AppCadMirrorClientStart
    {
        /// <summary>
        /// The CAD was launched waiting until it is ready, so it has started once it is connected.
        /// </summary>
        public static void Start(this AppCadMirrorClient appCad, Action<RPC.Result> started, object progress)
        {
            started(appCad.IsConnected ? RPC.Result.Ok : RPC.Result.Disconnected);
        }
    }
}
