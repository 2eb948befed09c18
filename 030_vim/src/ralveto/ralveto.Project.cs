namespace ralveto {
    public partial class Project : System.IDisposable {
    }
}
