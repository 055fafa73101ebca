namespace Dallerel.Enums
{
    /// <summary>
    ///     application type stored on the card (ApplicationType block)
    /// </summary>
    public enum DualiApplication
    {
        UNKNOWN = 0,
        POLLING = 1,
        PAPERLESS = 2
    }
}
