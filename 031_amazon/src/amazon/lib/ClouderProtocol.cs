namespace amazon.lib
{
    /// <summary>
    /// Roles of the cloud protocol as project access levels.
    /// </summary>
    public static class ClouderProtocol
    {
        public static class Role
        {
            /// <summary>
            /// May commit: the level between collaborate (issues only) and edit.
            /// </summary>
            public const ProjectAccess developer = (ProjectAccess)2;
        }
    }
}
