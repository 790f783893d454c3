using System.Collections.Generic;

namespace EvdeZa
{
    /// <summary>
    /// 実行処理のデータ構造（JSON設定から取得）
    /// </summary>
    public class UserSettingExecutionData
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public string Type { get; set; }
        public int ExecutionOrder { get; set; }
        /// <summary>
        /// Keys are looked up by exact name, such as "Report"; the processing code assumes this
        /// dictionary is not null.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }
    }
}
