/*
 * Declares the service layer's shared enumerations: a command set made up largely of REQUEST_ and
 * RESPONSE_ codes and ending with two lifecycle markers, a set of update notifications raised
 * around sign-in and per-item downloads, and a bit-flag set naming FLAC Vorbis comment fields.
 */
namespace PelreRel.Services
{
    /// <summary>
    /// Members take implicit int values in declaration order, starting from NONE = 0. Inserting or
    /// reordering a member therefore shifts the number of every member after it. For example,
    /// REQUEST_SIGNIN is 1 and RESPONSE_NOSIGNIN is 2.
    /// </summary>
    public enum BH_LM_COMMAND
    {
        /// <summary>
        /// NONE is zero, so a default-initialized command variable reads as NONE.
        /// </summary>
        NONE,
        REQUEST_SIGNIN,
        RESPONSE_NOSIGNIN,
        RESPONSE_SIGNEDIN,
        RESPONSE_SIGNEDOUT,
        REQUEST_ADDTODB,
        REQUEST_PREVIEW,
        REQUEST_PING,
        RESPONSE_PONG,
        REQUEST_EXISTCPINBHDB,
        RESPONSE_EXISTCPINBHDB,
        RESPONSE_REMOVEDDBINBH,
        RESPONSE_ADDEDDBINBH,
        RESPONSE_NOWPLAYING,
        REQUEST_NOWPAUSE,
        REQUEST_NOWSTOPPING,
        REQUEST_NOWRESUME,
        RESPONSE_NOWSTOPPING,
        REQUEST_VIEWINBH,
        RESPONSE_VIEWINBH,
        REQUEST_CREATENEWDATABASE,
        REQUEST_ADDTODBFROMDOWNLOADED,
        RESPONSE_ADDTODBFROMDOWNLOADED,
        REQUEST_MOVEDCPITEM,
        REQUEST_GETDEMOMODE,
        RESPONSE_GETDEMOMODE,
        REQUEST_RELINKDB,
        RESPONSE_RELINKDB,
        REQUEST_MOVEDB,                 // -> RESPONSE_MOVEDB.
        RESPONSE_MOVEDB,                // 移動が完了した
        REQUEST_ISDOWNLOADING,          // CP情報：DLならYESを、そうでない場合はNOを返却.
        /// <summary>
        /// The three answers to REQUEST_ISDOWNLOADING sit next to each other, so one reply value
        /// separates an active download, an inactive one and no matching download.
        /// </summary>
        RESPONSE_ISDOWNLOADING_YES,
        RESPONSE_ISDOWNLOADING_NO,
        RESPONSE_ISDOWNLOADING_0,       // 対応するDLがなかった.
        REQUEST_LOCALIZE,
        RESPONSE_LOCALIZE,
        RESPONSE_LOCALIZE_PROGRESS,
        REQUEST_LOCALIZE_STOP,
        RESPONSE_LOCALIZE_STOP,
        REQUEST_RELEASE,                // タイトル選択でブレーカーが解放を要求.
        RESPONSE_RELEASE,               // ローカライズファイルの全てがあり、解放した.
        RESPONSE_RELEASE_MISSING,
        REQUEST_RELEASE_MISSING_OK,     // エディターでタイトル選択で、クラウド側が返却不足を許可した.
        RESPONSE_ISMAINTANCEEXPIRED,
        RESPONSE_DIFFVERSION,
        REQUEST_ISKEEPME,               // KeepMe情報が必要.
        RESPONSE_ISKEEPME,              // KeepMe情報を返す.
        REQUEST_VISIBLE,
        REQUEST_HIDDEN,
        REQUEST_KILL,                   // 起動プロセスの1つ目も終了要求.
        REQUEST_GOTO_STORE,             // ダイレクトにストア画面へ遷移要求.
        REQUEST_MASTERDB_DOWNLOADED,
        RESPONSE_MASTERDB_DOWNLOADED,
        CHANGED_LOCAL_PATH,
        CHANGED_SERVER_NAME,
        REQUEST_ADDFREEDB,
        RESPONSE_ADDFREEDB,

        /// <summary>
        /// Numbering carries on past the blank line, so INIT_COMPLETED is one more than
        /// RESPONSE_ADDFREEDB and CLOSED is the last value.
        /// </summary>
        INIT_COMPLETED,         // 初期化完了
        CLOSED,                 // シャットダウン完了
    }

    /// <summary>
    /// Implicit values start at NONE = 0. Most members pair a Start event with a Done or Canceled
    /// event for the same step, such as sign-in, sign-out, file download or move.
    /// </summary>
    public enum UpdateContentType
    {
        NONE,

        DoneCPItemDataDownload,             // 個々のCPItemに、データベース登録を指示する.
        StartSignIn,
        DoneSignIn,
        StartSignOut,
        DoneSignOut,
        DonePurchasedItemDownload,          // CPItem：購入品ダウンロードが完了したので表示系を更新する.
        DoneImageDownload,                  // CPItem：サムネTopを描画する.
        DoneIconDownload,                   // CPItem：アイコンを描画する.
        StartCPItemFileDownload,            // CPItem：DL開始.
        DoneCPItemFileDownload,             // CPItem：DL終了.
        CanceledCPItemFileDownloading,      // CPItem：DLキャンセル終了.
        StartDownloadedCPItemMove,          // CPItem：移動ボタン押下で移動開始.
        DoneDownloadedCPItemMove,           // CPItem：移動完了.
        ReleasedDownloadedCPItem,           // CPItem：資源をすべて解放.

    }

    /// <summary>
    /// FLAC TAGに登録できる項目.
    /// </summary>
    public enum FlacVorbisCommentParameterType : ulong
    {
        /// <summary>
        /// Each member is a distinct power of two in a ulong, so fields combine with bitwise OR and
        /// are tested with AND. For example, ALBUM | TITLE is 0x101, and NONE = 0 is the empty set.
        /// </summary>
        NONE = 0x00,            // 該当せず
        ALBUM = 0x01,           // IT_ContentCategory.名称
        ARTIST = 0x02,          // IT_Creator.アカウント
        DESCRIPTION = 0x04,     // IT_ContentItem.詳細説明文
        DATE = 0x08,            // IT_BraleViaItem.公開日
        CONTACT = 0x10,         // IT_ContentPublisher.メールアドレス
        COMMENT = 0x20,         // IT_BraleViaItem.コメント
        LOCATION = 0x40,        // IT_BraleViaItem.製作場所
        PUBLISHER = 0x80,       // IT_ContentPublisher.アカウント
        TITLE = 0x100,           // IT_ContentItem.名称
        COMPOSER = 0x200,           // IT_BraleViaCategory.名称
        GENRE = 0x400,
        VERSION = 0x800,        // IT_ContentItem.バージョン名称
        COPYRIGHT = 0x1000,     // IT_ContentPublisher.Copyright
        ORGANIZATION = 0x2000,  // IT_ContentPublisher.組織名称
        LICENSE = 0x4000,
        ISRC = 0x8000, 
        TRACKNUMBER = 0x10000,
        /// <summary>
        /// DESIGNER holds bit 17, the highest bit in use, which leaves the upper bits of the ulong
        /// free for more fields.
        /// </summary>
        DESIGNER = 0x20000,
    }

}
