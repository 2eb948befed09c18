/*
 * Wraps a non-vector sheet document. TryCreate builds one only for a non-null sheet that is not
 * vector, so its results always have sheetDoc set, and UUID and sheet are read through it.
 */
using ralveto;
using vim;

public class MySheetTiles {
  public Project.Sheet sheetDoc { get; private set; }

  public string UUID => sheetDoc.UUID;
  public SSheet sheet => sheetDoc.sheet;

  public MySheetTiles(Project.Sheet sheetDoc) {
    if(!sheetDoc.IsVector()) {
      this.sheetDoc = sheetDoc;
      return;
    }
    UnityEngine.Debug.LogError("check BodyType");

  }

  public static bool TryCreate(Project.Sheet sheetDoc, out MySheetTiles sheetTiles) {
    sheetTiles = null;
    if(sheetDoc is not null) {
      if(!sheetDoc.IsVector()) {
        sheetTiles = new MySheetTiles(sheetDoc);
      }
    }
    return sheetTiles is not null;
  }
}
