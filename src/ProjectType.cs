namespace OneWaySync
{
    /// <summary>
    /// None is the result for any folder that is neither Unity nor Visual Studio.
    /// </summary>
    public enum ProjectType
    {
        None,
        Unity,
        VisualStudio
    }
}
