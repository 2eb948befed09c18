/// <summary>
/// What an ICdeInfoView shows: nothing, a file extension, a texture, a loading state or a folder.
/// </summary>
public enum CdeInfoState
{
	Hidden, FileExt, Texture, Loading, Folder
}
