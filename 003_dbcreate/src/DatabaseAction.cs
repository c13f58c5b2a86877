namespace dbcreate
{
    /// <summary>
    /// Create applies the schema without dropping anything; Update also drops what the schema no
    /// longer lists.
    /// </summary>
    public enum DatabaseAction
    {
        Create,
        Update
    }

    /// <summary>
    /// What is done with one database object after comparing it with the schema.
    /// </summary>
    public enum DatabaseObjectAction
    {
        None,
        Create,
        DropAndCreate
    }
}
