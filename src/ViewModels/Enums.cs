namespace PelreRel.ViewModels
{
    /// <summary>
    /// サムネイルUpdate時に使用する.
    /// </summary>
    public enum CPItemStatus
    {
        Normal,
        LocationMissing,        // 場所の指定がない.
        FilesMissing,           // ファイルの存在が確認できないもの.
    }

    /// <summary>
    /// トラックリストWindow：ITEM バージョン.
    /// </summary>
    public enum ITEM_VERSION
    {
        VersionA,
        VersionB,
        VersionC,
    }
}
