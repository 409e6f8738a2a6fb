namespace OneWaySync
{
    public enum DuplicateKind
    {
        Copies,
        LocalCopies,
        Versions
    }
}
