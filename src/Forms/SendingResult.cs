namespace LSManagementTool.Forms
{
    /// <summary>関数SendFilesで使用する戻り値を定義します。</summary>
    public struct SendingResult
    {
        /// <summary>ファイル送信状態</summary>
        public SendingState State;

        /// <summary>該当したStage定義</summary>
        public int StageResult;

        /// <summary>デバイスからのエラーコード</summary>
        public int Errcode;

        /// <summary>送信プロセス上のステージを定義する</summary>
        public enum Stage
        {
            /// <summary>パスワードチェック</summary>
            PassCheck = 1,

            /// <summary>ビジーチェック</summary>
            BusyCheck,

            /// <summary>機種情報チェック</summary>
            PjlModelCheck,

            /// <summary>機種情報確認返信</summary>
            PjlChallenge,

            /// <summary>ファイル転送</summary>
            FileSend
        }
    }
}
