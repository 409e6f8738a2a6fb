namespace OneWaySync
{
    /// <summary>
    /// Full means the name equals the query; Partial means the query occurs inside the name.
    /// </summary>
    public enum SearchMatchType
    {
        Full,
        Partial
    }
}
