namespace OneWaySync
{
    /// <summary>
    /// Stored in the config. The start-up check can move Tracked to Modified.
    /// </summary>
    public enum TrackedStatus
    {
        Tracked,
        Modified,
        NotFound,
        Error
    }
}
