/// <summary>
/// A part that is notified through OnAssetsLoaded once its assets have loaded.
/// </summary>
public interface IAvatarPart
{
    void OnAssetsLoaded();
}
