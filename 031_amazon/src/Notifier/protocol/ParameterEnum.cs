#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// Keys of operation arguments (ObjItem.key); the values are those of ArgId.
	/// </summary>
	public enum ParameterEnum : int
	{
		JoinRoom_RoomName = ArgId.Room,
		Auth_Secret = ArgId.Auth,
		CameraShare_Command = ArgId.CameraShareCommand,
		CameraShare_MasterId = ArgId.CameraShareMaster,
		CameraShare_SlaveId = ArgId.CameraShareSlave,
		Unique_Client = ArgId.Guid,
		JoinRoom_LicenseId = ArgId.LicenseId,
	}

	/// <summary>
	/// Keys of actor properties (ObjItem.key); the values are those of PropertyId.
	/// </summary>
	public enum PropID : int
	{
		NickName = PropertyId.NickName,
		ActorFlags = PropertyId.ActorFlags,
		MasterCameraActorID = PropertyId.MasterCameraActorID,
		AppVersion = PropertyId.ProductVer,
		FirstName = PropertyId.FirstName,
		LastName = PropertyId.LastName,
		AvatarUrl = PropertyId.AvatarUrl,
		EMail = PropertyId.EMail,
	}
}
