namespace LSManagementTool
{
    /// <summary>サーバー通信処理のステータスの定義</summary>
    public enum ServerControllerStatus
    {
        /// <summary>成功</summary>
        Success = 0,

        /// <summary>不明なエラー</summary>
        UnknounError,

        /// <summary>認証失敗</summary>
        AccsessError,

        /// <summary>入力エラー</summary>
        InputError,

        /// <summary>仮ユーザー検索失敗</summary>
        TempIdError,

        /// <summary>認証ＩＤ検索失敗</summary>
        ActivationIdError,

        /// <summary>復旧ファイルのダウンロードが必要</summary>
        NeedRecovery,

        /// <summary>無効な本体コード</summary>
        InvalidCodeError,

        /// <summary>無効な本体コード（上位）</summary>
        InvalidCodeHightError,

        /// <summary>認証ＩＤに複数種のパッケージが含まれる</summary>
        MultipleTypePackage,

        /// <summary>認証ＩＤと同数の本体コードが無い</summary>
        CodeMissing,

        /// <summary>本体コードファイルが空</summary>
        CodeFileError,

        /// <summary>認証対象機種がない</summary>
        NoActivateDevices,

        /// <summary>インターネット接続エラー</summary>
        ConnectionError,

        /// <summary>システム内部エラー</summary>
        InternalError,

        /// <summary>プロキシ設定が不完全</summary>
        ProxyError
    }

    /// <summary>サーバー側からのステータス定義</summary>
    public static class ServerStatus
    {
        /// <summary>未定義</summary>
        public const int Default = -1;

        /// <summary>成功</summary>
        public const int Success = 0;

        /// <summary>不明なエラー</summary>
        public const int UnknounError = 1;

        /// <summary>認証失敗</summary>
        public const int AccsessError = 2;

        /// <summary>入力エラー</summary>
        public const int InputError = 3;

        /// <summary>仮ユーザー検索失敗</summary>
        public const int TempIdError = 4;

        /// <summary>認証ＩＤ検索失敗</summary>
        public const int ActivationIdError = 5;

        /// <summary>復旧ファイルのダウンロードが必要</summary>
        public const int NeedRecovery = 6;

        /// <summary>無効な本体コード</summary>
        public const int InvalidCodeError = 7;

        /// <summary>無効な本体コード（上位）</summary>
        public const int InvalidCodeHightError = 8;

        /// <summary>認証ＩＤに複数種のパッケージが含まれる</summary>
        public const int MultipleTypePackage = 9;

        /// <summary>認証ＩＤと同数の本体コードが無い</summary>
        public const int CodeMissing = 10;

        /// <summary>本体コードファイルが空</summary>
        public const int CodeFileError = 11;

        /// <summary>認証対象機種がない</summary>
        public const int NoActivateDevices = 12;
    }
}
