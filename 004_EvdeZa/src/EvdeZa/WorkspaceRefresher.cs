using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvdeZa
{
    internal static class WorkspaceRefresher
    {
        // デスクトップ上のパスを示すプレフィックス
        private const string DesktopPrefix = "DESKTOP:";

        // 再試行のための待機時間（ミリ秒）
        private static readonly int[] RetryDelayMs = { 5000, 8000, 12000, 15000, 20000 };

        // LNKファイル作成のリトライ回数
        private const int LnkCreationAttempts = 5;

        // ProgramData\ValnoTix\ProcessManageControl のパスを取得
        private static string GetProcessManageControlPath()
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "ValnoTix", "ProcessManageControl");
        }

        // ユーザーのスタートメニュー プログラムフォルダのパスを取得
        private static string NetworkBasePath => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        // ローカルユーザーデスクトップのパスを取得
        private static string LocalDesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);


        #region ネットワークドライブ関連メソッド

        /// <summary>
        /// ネットワークドライブ上のデータベースを確認（リトライ機能付き）
        /// </summary>
        /// <returns>データベースが利用可能な場合はtrue、利用不可能な場合はfalse</returns>
        private static bool CheckNetworkDrive()
        {
            if (IsNetworkDriveAvailable())
            {
                return true;
            }

            // 初回接続失敗時はリトライ実行
            EventlogWriter.WriteEventLog($"Processing Network Path: {NetworkBasePath} ... IsNullOrEmpty:{string.IsNullOrEmpty(NetworkBasePath)}. Starting retry sequence...",
                System.Diagnostics.EventLogEntryType.Information);

            // One initial check plus one retry per delay entry; if every check fails, the total
            // wait is 5+8+12+15+20 = 60 seconds before false is returned.
            for (int i = 0; i < RetryDelayMs.Length; i++)
            {
                Thread.Sleep(RetryDelayMs[i]);

                if (IsNetworkDriveAvailable())
                {
                    EventlogWriter.WriteEventLog($"[OK] Success on attempt {i + 1}. Network drive is now available: {NetworkBasePath}",
                        System.Diagnostics.EventLogEntryType.Information);
                    return true;
                }
            }

            EventlogWriter.WriteEventLog($"[Error] Network drive not accessible after {RetryDelayMs.Length} attempts: {NetworkBasePath}",
                System.Diagnostics.EventLogEntryType.Warning);
            return false;
        }

        /// <summary>
        /// ネットワークドライブの利用可能性をチェック
        /// </summary>
        /// <returns>利用可能な場合はtrue、利用不可能な場合はfalse</returns>
        private static bool IsNetworkDriveAvailable()
        {
            try
            {
                string networkPath = NetworkBasePath;
                if (string.IsNullOrEmpty(networkPath))
                    return false;

                // フォルダの存在をチェック
                if (!Directory.Exists(networkPath))
                    return false;

                // 書き込み権限をテスト
                string testFile = Path.Combine(networkPath, $"tmp{Guid.NewGuid()}");
                // Writing and then deleting a uniquely named empty file checks that the folder is
                // writable, not just that it exists; any failure here is caught and reported as
                // unavailable.
                File.WriteAllBytes(testFile, new byte[] { });
                File.Delete(testFile);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region 実行処理メソッド

        /// <summary>
        /// 実行処理の処理
        /// </summary>
        /// <param name="executionItem">実行処理データ</param>
        internal static void ProcessExecution(UserSettingExecutionData executionItem)
        {
            try
            {
                string report = executionItem.Data.ContainsKey("Report") ? executionItem.Data["Report"] : "";

                // 削除処理
                try
                {
                    DeleteTaskProcessor.ProcessDeleteType(executionItem);
                }
                catch (Exception ex)
                {
                    // A failed delete task is logged with event ID 55 and does not stop the
                    // shortcut cleanup below.
                    EventlogWriter.WriteEventLog(
                        $"Failed to [DELETE TASK] {executionItem.FriendlyName} {executionItem.Id}. Error: {ex.Message}",
                        System.Diagnostics.EventLogEntryType.Warning, 55
                    );
                }

                // With no Report value, the delete task still runs, but the shortcut cleanup, the
                // control-file deletion and the count log are all skipped.
                if (string.IsNullOrEmpty(report)) return;

                // Entries are separated by "|" and empty pieces are dropped. For example
                // "A.lnk||DESKTOP:B.lnk" gives two entries.
                string[] reportlist = report.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                int actionCount = 0;
                foreach (string item in reportlist)
                {

                    // This call deletes the shortcut file itself, so actionCount is the number of
                    // entries that existed and were actually deleted.
                    if (!IsValidApplicationPath(item)) continue;
                    actionCount++;
                }

                // Control files named "{Id}.*" are removed whether or not any shortcut was
                // deleted.
                DeleteControlFiles(executionItem.Id);
                EventlogWriter.WriteEventLog($"The execution order. [Count:{actionCount}] {executionItem.FriendlyName} {executionItem.Id}",
                    System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(
                    $"Failed to process {executionItem.FriendlyName} {executionItem.Id}. Error: {ex.Message}",
                    System.Diagnostics.EventLogEntryType.Warning
                );
            }
        }

        /// <summary>
        /// ショートカットファイルを作成（リトライ付き）
        /// </summary>
        /// <param name="ShortcutPath">ショートカットファイルのパス</param>
        /// <param name="TargetPath">ターゲットパス</param>
        /// <param name="Arguments">引数</param>
        /// <param name="IconLocation">アイコンの場所</param>
        /// <param name="IconPath">アイコンファイルのパス</param>
        /// <param name="displayName">ログ用の表示名</param>
        /// <param name="userKey">ログ用のユーザーキー</param>
        private static void CreateShortcutFile(string ShortcutPath, string TargetPath, string Arguments, string IconLocation, string IconPath, string displayName, string userKey)
        {
            // LNKファイル作成を試行（各試行失敗時は指定秒数待機）
            Exception lastException = null;
            // Uses <= so the loop runs LnkCreationAttempts + 1 times; each retry index 1..5 maps
            // onto RetryDelayMs[0..4], so that array needs at least LnkCreationAttempts entries.
            for (int attempt = 0; attempt <= LnkCreationAttempts; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        Thread.Sleep(RetryDelayMs[attempt - 1]);
                    }

                    CreateShortcut(ShortcutPath, TargetPath, Arguments, IconLocation, IconPath);

                    // 成功時は終了
                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // 最終試行でなければ待機して次の試行へ
                    if (attempt < LnkCreationAttempts)
                    {
                        string logmsg = $"...LNK creation {displayName} {userKey} attempt {attempt + 1}/{LnkCreationAttempts + 1} failed. Error: {ex.Message} " +
                                        $"Waiting {RetryDelayMs[attempt] / 1000} seconds before retry...";

                        EventlogWriter.WriteEventLog(logmsg, System.Diagnostics.EventLogEntryType.Information);
                    }
                }
            }

            // すべての試行が失敗した場合、最終エラーを記録
            throw new Exception($"Failed to create LNK file on WebDAV '{displayName}' after " +
                                $"{LnkCreationAttempts + 1} attempts. Error: {lastException?.Message}", lastException);
        }

        /// <summary>
        /// COMを使用してショートカットを作成
        /// </summary>
        /// <param name="shortcutPath">ショートカットファイルのパス</param>
        /// <param name="targetPath">ターゲットパス</param>
        /// <param name="arguments">引数</param>
        /// <param name="iconLocation">アイコンの場所</param>
        /// <param name="iconPath">アイコンファイルのパス</param>
        private static void CreateShortcut(string shortcutPath, string targetPath, string arguments, string iconLocation, string iconPath)
        {
            try
            {
                // 既存のファイルを削除
                try
                {
                    // An old shortcut is removed first so that Save writes a new file; if removal
                    // fails, it is only logged and creation still goes ahead.
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                }
                catch (Exception bex) 
                {
                    EventlogWriter.WriteEventLog(
                    $"...LNK creation failed. shortcutPath={shortcutPath}: Error: {bex.Message}",
                    System.Diagnostics.EventLogEntryType.Information);
                }

                // WScript.Shellオブジェクトを作成
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    throw new Exception("WScript.Shell COM object not available");

                object shell = Activator.CreateInstance(shellType);
                if (shell == null)
                    throw new Exception("Failed to create WScript.Shell instance");

                try
                {
                    // CreateShortcutメソッドを呼び出し
                    object shortcut = shellType.InvokeMember("CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });

                    if (shortcut == null)
                        throw new Exception("Failed to create shortcut object");

                    Type shortcutType = shortcut.GetType();

                    try
                    {
                        // プロパティを設定
                        shortcutType.InvokeMember("TargetPath",
                            System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { targetPath });

                        shortcutType.InvokeMember("Arguments",
                            System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { arguments ?? "" });

                        shortcutType.InvokeMember("IconLocation",
                            System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { iconLocation ?? "" });

                        // アイコンファイルが存在する場合はアイコンパスを設定
                        if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                        {
                            shortcutType.InvokeMember("IconLocation",
                                System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { iconPath + ",0" });
                        }

                        // ショートカットを保存
                        shortcutType.InvokeMember("Save",
                            System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
                    }
                    finally
                    {
                        // ショートカットのCOMオブジェクトを解放
                        Marshal.ReleaseComObject(shortcut);
                    }
                }
                finally
                {
                    // COMオブジェクトを解放
                    Marshal.ReleaseComObject(shell);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"...LNK creation failed. shortcutPath={shortcutPath} Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// アイコンファイルを作成
        /// </summary>
        /// <param name="base64Data">Base64エンコードされたPNG画像データ</param>
        /// <param name="outputPath">出力ファイルパス</param>
        private static void CreateIconFile(string base64Data, string outputPath)
        {
            try
            {
                // Base64デコードしてPNG画像データを取得
                byte[] iconData = Convert.FromBase64String(base64Data);

                // PNGシグネチャとIHDRの長さを確認
                if (iconData.Length < 24 ||
                    iconData[0] != 0x89 || iconData[1] != 0x50 ||
                    iconData[2] != 0x4E || iconData[3] != 0x47)
                    throw new Exception("Icon file is too small to be a valid ICO file");

                // IHDRチャンクから幅と高さを取得（ビッグエンディアン）
                int width = iconData[16] << 24 | iconData[17] << 16 | iconData[18] << 8 | iconData[19];
                int height = iconData[20] << 24 | iconData[21] << 16 | iconData[22] << 8 | iconData[23];

                // PNGを埋め込んだICOファイルを書き込む
                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                    {
                        // ICOヘッダー
                        // Reserved (2 bytes): 0x0000
                        writer.Write((short)0);

                        // Type (2 bytes): 0x0001 for ICO
                        writer.Write((short)1);

                        // Count (2 bytes): 画像数（1）
                        writer.Write((short)1);

                        // ICONDIRENTRY（16 bytes）
                        writer.Write((byte)(width >= 256 ? 0 : width));   // Width
                        writer.Write((byte)(height >= 256 ? 0 : height)); // Height
                        writer.Write((byte)0);                            // ColorCount
                        writer.Write((byte)0);                            // Reserved
                        writer.Write((short)1);                           // Planes
                        writer.Write((short)32);                          // BitCount
                        // The entry size is the whole PNG byte count, because the PNG is stored
                        // unchanged after the directory.
                        writer.Write(iconData.Length);                    // BytesInRes
                        // The PNG data starts right after the 6-byte header and the single 16-byte
                        // entry: 6 + 16 = 22.
                        writer.Write(22);                                 // ImageOffset

                        // PNG画像データ
                        writer.Write(iconData);

                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create icon file: {outputPath}. Error: {ex.Message}", ex);
            }
        }

        private static bool IsValidApplicationPath(string item)
        {
            string targetPath;

            try
            {
                // DESKTOP: で始まる場合はデスクトップ上のファイルを対象
                bool isDesktop = item.StartsWith(DesktopPrefix, StringComparison.OrdinalIgnoreCase);
                if (isDesktop)
                {
                    // The part after "DESKTOP:" is relative to the local desktop; any other entry
                    // is relative to the user's Start Menu Programs folder.
                    targetPath = Path.Combine(LocalDesktopPath, item.Substring(DesktopPrefix.Length));
                }
                else
                {
                    targetPath = Path.Combine(NetworkBasePath, item);
                }

                if (!File.Exists(targetPath))
                    return false;

                File.Delete(targetPath);
                EventlogWriter.WriteEventLog($"DELETED LNK FILE {item}", System.Diagnostics.EventLogEntryType.Information);
                // Empty parent folders are pruned only for Start Menu entries; desktop deletions
                // never remove folders.
                if (!isDesktop)
                {
                    DeleteEmptyDirectoriesRecursive(Path.GetDirectoryName(targetPath));
                }

                return true;
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog($"Error in IsValidApplicationPath for '{item}': {ex.Message}", System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }
        }

        private static void DeleteEmptyDirectoriesRecursive(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            try
            {
                // ベースパスに到達したら終了
                if (string.Equals(path, NetworkBasePath, StringComparison.OrdinalIgnoreCase))
                    return;

                // Only a folder with no files and no subfolders is removed. The walk stops at the
                // first non-empty parent or when the parent is null at the root.
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                {
                    Directory.Delete(path);

                    // 親ディレクトリもチェック
                    DeleteEmptyDirectoriesRecursive(Path.GetDirectoryName(path));
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog($"Failed to delete empty directory: {path}. Error: {ex.Message}",
                    System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// ProgramData\ValnoTix\ProcessManageControl ディレクトリを作成
        /// </summary>
        private static void CreateControlDirectory()
        {
            try
            {
                // ディレクトリが存在しない場合は作成
                string controlDir = GetProcessManageControlPath();
                // If the special folder cannot be resolved, nothing is created and nothing is
                // logged.
                if (string.IsNullOrEmpty(controlDir))
                    return;
                if (!Directory.Exists(controlDir))
                {
                    Directory.CreateDirectory(controlDir);
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog($"Failed to create control directory: {GetProcessManageControlPath()}. Error: {ex.Message}",
                    System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// ProcessManageControl ディレクトリから {id}.* ファイルを削除
        /// </summary>
        private static void DeleteControlFiles(string id)
        {
            try
            {
                // ディレクトリが存在しない場合は処理を終了
                string controlDir = GetProcessManageControlPath();
                if (string.IsNullOrEmpty(controlDir) || !Directory.Exists(controlDir))
                    return;

                // {id}.* ファイルを検索して削除
                string[] lockFiles = Directory.GetFiles(controlDir, $"{id}.*");
                foreach (string lockFile in lockFiles)
                {
                    try
                    {
                        // Failures on single files are ignored, so one locked file does not stop
                        // the rest from being deleted.
                        File.Delete(lockFile);
                    }
                    catch
                    {
                        // 削除失敗は無視
                    }
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog($"Failed to process lock files in control directory: {id}. Error: {ex.Message}",
                    System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// ProcessManageControl ディレクトリから指定世代以上の.statファイルを削除
        /// </summary>
        /// <param name="prefix">対象ファイルのプレフィックス。「{prefix}_数値.stat」形式で判定し、</param>
        /// <param name="MinBackUp">この数値以上のファイルを削除する。（例：3以上で消す→0,1,2を保護）</param>
        /// <remarks>
        /// ファイル名形式: 「{prefix}_生成世代.stat」例: App-X1_0, App-X1_1, App-X1_2, ...
        /// この形式に合致しない .stat ファイルは削除対象外。数値部分のみで比較（文字列比較不使用）。
        /// </remarks>
        internal static void DeleteBackupstatFilesGreaterThan(string prefix, int MinBackUp)
        {

            try
            {
                // ディレクトリが存在しない場合は処理を終了
                string controlDir = GetProcessManageControlPath();
                if (string.IsNullOrEmpty(controlDir) || !Directory.Exists(controlDir)) return;

                // {prefix}_*.stat ファイルを検索
                string[] allStatFiles = Directory.GetFiles(controlDir, $"{prefix}_*.stat");

                // {prefix}_数値.stat 形式のみ対象にする
                foreach (string statFile in allStatFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileNameWithoutExtension(statFile);
                        string head = prefix + "_";
                        // Re-checks the prefix, since the wildcard search alone does not guarantee
                        // the exact "{prefix}_" head.
                        if (!fileName.StartsWith(head)) continue;

                        string numberPart = fileName.Substring(head.Length);
                        // Only a purely numeric suffix counts. For a prefix "App" and MinBackUp 3,
                        // App_3.stat and App_10.stat are deleted, App_2.stat is kept, and
                        // App_x.stat is skipped.
                        if (!int.TryParse(numberPart, out int buildnumber)) continue;

                        if (buildnumber >= MinBackUp) File.Delete(statFile);
                    }
                    catch
                    {
                        // 削除失敗は無視
                    }
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog($"Failed to process control directory: {prefix}. Error: {ex.Message}",
                    System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        #endregion
    }
}
