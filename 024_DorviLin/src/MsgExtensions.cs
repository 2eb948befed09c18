namespace DorviLin
{
    /// <summary>
    /// The instance form of the messages' SerializeToBytes that the service calls.
    /// </summary>
    static class MsgExtensions
    {
        public static byte[] SerializeToBytes(this MsgArg msg) => MsgArg.SerializeToBytes(msg);

        public static byte[] SerializeToBytes(this MsgOnline msg) => MsgOnline.SerializeToBytes(msg);

        public static byte[] SerializeToBytes(this MsgClockOffset msg) => MsgClockOffset.SerializeToBytes(msg);
    }
}
