/// <summary>
/// Wraps a tree model cancel token; Cancel asks the shared tree model to cancel requests made with
/// it.
/// </summary>
public class TreeModelCancelation : loader.ICancelable
{
  public SceneBuilder.TreeModelCancelToken Token { get; }

  public TreeModelCancelation()
  {
    Token = new SceneBuilder.TreeModelCancelToken();
  }

  public void Cancel()
  {
    SceneBuilder.Instance.TreeModel.RequestCancel(Token);
  }
}
