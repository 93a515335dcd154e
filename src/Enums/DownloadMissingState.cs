namespace PelreRel.Enums
{
    /// <summary>
    /// What Assistant.IsMissing found in a localized pack's folder. None, Normal and AllGood are
    /// one state: nothing missing.
    /// </summary>
    public enum DownloadMissingState
    {
        None = 0,
        Normal = None,
        AllGood = None,
        LocationMissing,
        FileSmallMissing,
        FileMiddleMissing,
        FileManyMissing
    }
}
