namespace vim {
  public partial class ModelPersistentData {
  }
}
