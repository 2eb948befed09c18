/*
 * Single-select dropdown of scene levels. Each wrapper copies the level's name at construction and
 * uses it as its display name.
 */
using aux;

public class LevelsDropDown : OneSelectToggleList<LevelMemWrapper> 
{
}

public class LevelMemWrapper : IGotName
{
    private string _nameStr;
    public readonly SceneBuilder.LevelMem level;

    string IGotName.nameStr => this._nameStr;

    public LevelMemWrapper(SceneBuilder.LevelMem level)
    {
        this.level = level;
        this._nameStr = level.name;
    }
}
