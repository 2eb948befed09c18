namespace ralveto {
    public partial class Project {
        public partial class Props5 {
        }
    }
}
