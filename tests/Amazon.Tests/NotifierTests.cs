using System.Collections.Generic;
using amazon.lib.Notifier;
using Notifier.protocol;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// Live collaboration: the websocket messages and the room model.
    /// </summary>
    public class NotifierTests
    {
        [Fact]
        public void JoinRoomMessageRoundTrips()
        {
            var items = ObjItemList.New();
            items.items.Add(new ObjItem((int)ParameterEnum.JoinRoom_RoomName, new Obj("bucket-1")));
            items.items.Add(new ObjItem((int)ParameterEnum.JoinRoom_LicenseId, new Obj(17)));
            var msg = new Msg { operation = new ObjInt((int)Notifier.protocol.OperationEnum.JoinRoom), args = ObjItemList.SerializeToBytes(items) };

            var back = Msg.Deserialize(Msg.SerializeToBytes(msg));
            Assert.Equal((int)Notifier.protocol.OperationEnum.Join, back.operation.val);
            var args = ObjItemList.Deserialize(back.args).toDictionary();
            Assert.Equal("bucket-1", args[(int)ParameterEnum.JoinRoom_RoomName].asString);
            Assert.Equal(17, args[(int)ParameterEnum.JoinRoom_LicenseId].asInt.val);
        }

        [Fact]
        public void OperationsAndFloatsRoundTrip()
        {
            var op = new AppearSetOperation { code = (int)AppearSetOperation.Code.REMOVE_HOME, sets = "[]", home = "h1" };
            var back = AppearSetOperation.Deserialize(AppearSetOperation.SerializeToBytes(op));
            Assert.Equal((int)AppearSetOperation.Code.REMOVE_HOME, back.code);
            Assert.Equal("h1", back.home);
            Assert.Null(back.orders);

            var pos = new ObjFloats { val = new List<float> { 1.5f, -2f, 3.25f } };
            Assert.Equal(new[] { 1.5f, -2f, 3.25f }, ObjFloats.Deserialize(ObjFloats.SerializeToBytes(pos)).val);
        }

        [Fact]
        public void PlayersOfOneUserMakeOneUser()
        {
            var client = new NetworkBaseClient();
            var joined = new List<string>();
            var left = new List<string>();
            client.NetworkUser_Joined += u => joined.Add(u.UserId);
            client.NetworkUser_Leaved += u => left.Add(u.UserId);
            var room = new EvvirelRoom(client, "bucket-1");

            var viewer = new EvvirelPlayer(client, 11, false);
            viewer.CacheProperties(new Dictionary<int, Obj> { { (int)PropID.NickName, new Obj("u-7") }, { (int)PropID.FirstName, new Obj("Ann") }, { (int)PropID.ActorFlags, new Obj((int)ActorFlag.Master) } });
            var editor = new EvvirelPlayer(client, 12, false);
            editor.CacheProperties(new Dictionary<int, Obj> { { (int)PropID.NickName, new Obj("u-7") } });
            room.StorePlayer(viewer);
            room.StorePlayer(editor);

            Assert.Equal(new[] { "u-7" }, joined);
            var user = room.GetUser("u-7");
            Assert.Equal("Ann", user.FirstName);
            Assert.Equal(2, user.evvirelPlayers.Count);
            Assert.True(room.GetPlayer(11).IsMaster);

            room.RemovePlayer(viewer);
            Assert.Empty(left);
            room.RemovePlayer(editor);
            Assert.Equal(new[] { "u-7" }, left);
            Assert.Null(room.GetUser("u-7"));
        }
    }
}
