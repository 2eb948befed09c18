namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection : Project.Props5.IEntitiesFactory, System.IDisposable {
            }
        }
    }
}
