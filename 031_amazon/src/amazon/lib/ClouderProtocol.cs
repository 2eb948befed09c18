namespace amazon.lib
{
    /// <summary>
    /// Roles of the cloud protocol as project access levels.
    /// </summary>
    public static class ClouderProtocol
    {
        public static class Role
        {
            public const ProjectAccess viewer = ProjectAccess.VIEW_ONLY;
            public const ProjectAccess collaborator = ProjectAccess.COLLABORATE;
            /// <summary>
            /// May commit: the level between collaborate (issues only) and edit.
            /// </summary>
            public const ProjectAccess developer = (ProjectAccess)2;
            public const ProjectAccess admin = ProjectAccess.ADMIN;
            public const ProjectAccess owner = ProjectAccess.OWNER;
        }
    }
}
