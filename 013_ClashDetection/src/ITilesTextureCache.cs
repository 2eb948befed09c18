/// <summary>
/// Per-sheet texture cache contract: initialize by sheet id, then unload one tile or all of them.
/// </summary>
internal interface ITilesTextureCache
{
    void UnloadTexture(string sheetId, string tileId);
    void InitCache(string sheetId);
    void UnloadAllTextures(string sheetId);
}
