/*
 * Translates the Simplified Chinese interface text into English or Japanese by exact lookup in a
 * static table keyed by the Chinese string. Text translates a single string. Apply walks a window,
 * panel or menu and rewrites string-valued titles, headers, contents, tool tips and data grid
 * column headers in place, using Localize and Remember. Remember records the Chinese source and
 * the text last written for each element and property. Apply can therefore run again after
 * Language changes and translate from the original Chinese. Unknown text, and any language other
 * than en-US and ja-JP, passes through unchanged.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace RalteLio.Desktop;

/// <summary>Interface language. The UI is written in Simplified Chinese; English and Japanese come from the table below,
/// keyed by the Chinese text. Unknown text (names, paths, composed messages) is returned unchanged.</summary>
internal static class UiLanguage
{
    /// <summary>
    /// Only the exact values "en-US" and "ja-JP" turn translation on; "zh-CN", any other value and
    /// null make Text return its input. Setting this property does not rewrite anything already on
    /// screen: shown elements change only when Apply runs over them again.
    /// </summary>
    public static string Language { get; set; } = "zh-CN";

    /// <summary>
    /// The &amp;&amp; binds tighter than the conditional, so the language test and the table lookup
    /// must both succeed before the inner conditional picks the English or Japanese column.
    /// Otherwise the Chinese argument comes back as is. The lookup is ordinal and exact, so a
    /// formatted string such as "已处理 3/5 个文件" misses the key "已处理 {0}/{1} 个文件". A template with
    /// placeholders must be translated before its values are filled in. With Language "ja-JP",
    /// Text("刷新") returns "更新"; with "zh-CN" it returns "刷新".
    /// </summary>
    public static string Text(string zh) =>
        Language is "en-US" or "ja-JP" && Table.TryGetValue(zh, out var text) ? Language == "en-US" ? text.En : text.Ja : zh;

    // Per element and property: the Chinese source and the text last written, so Apply can switch languages repeatedly.
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Source, string Shown)>> Sources = new();

    /// <summary>Localises a window, panel or menu in place: titles, headers, contents, texts, tool tips, grid column headers and context menus.</summary>
    public static void Apply(DependencyObject root)
    {
        // Only the first matching case runs, so each element gets at most one of these title,
        // header or text rewrites. The content, tool tip, context menu and column checks below run
        // regardless of which case matched.
        switch (root)
        {
            // Window also derives from ContentControl. This case translates only its Title, and
            // the content check after the switch excludes windows explicitly, so a window's
            // Content is never passed to Localize.
            case Window window: Localize(window, Window.TitleProperty); break;
            // HeaderedItemsControl and HeaderedContentControl are separate branches of the WPF
            // class tree. Menu items and tree view items derive from HeaderedItemsControl, so
            // their Header is translated here.
            case HeaderedItemsControl items: Localize(items, HeaderedItemsControl.HeaderProperty); break;
            // Covers headered content controls such as tab items, group boxes and expanders.
            // Because these are also ContentControls, a string Content on them is translated as
            // well by the check after the switch.
            case HeaderedContentControl headered: Localize(headered, HeaderedContentControl.HeaderProperty); break;
            // TextBlock is not a ContentControl, so its Text property is the only caption handled
            // for it. Only a locally set string is touched, so a bound Text keeps what the binding
            // produces.
            case TextBlock block: Localize(block, TextBlock.TextProperty); break;
        }
        // Buttons, labels, check boxes and similar controls keep their caption in Content.
        // Localize acts only when that local value is a string. Content that is itself an element,
        // such as a panel holding an icon and a text block, is left alone here; its text blocks
        // are reached through the children loop instead.
        if (root is ContentControl and not Window) Localize(root, ContentControl.ContentProperty);
        // Every framework element can carry a tool tip and a context menu, whichever case the
        // switch took.
        if (root is FrameworkElement element)
        {
            // A string tool tip is translated like any other property. A ToolTip object set as the
            // value is not a string and is skipped by Localize.
            Localize(element, FrameworkElement.ToolTipProperty);
            // The context menu is walked explicitly through the property rather than through the
            // children loop. Its menu items, being HeaderedItemsControls, then get their headers
            // translated by the recursive call.
            if (element.ContextMenu is { } menu) Apply(menu);
        }
        // Column headers take a separate path from Localize. The Header property returns the
        // effective value, and any string found is written back through Remember keyed on the
        // column object. A later language switch then starts again from the stored Chinese header.
        if (root is DataGrid grid)
            foreach (var column in grid.Columns)
                if (column.Header is string header) column.Header = Remember(column, DataGridColumn.HeaderProperty, header);
        // ToArray takes a snapshot of the logical children before any recursive call writes new
        // values into the tree. LogicalTreeHelper.GetChildren can yield plain objects such as the
        // string content of a button. OfType drops them because they are not DependencyObjects;
        // that string content was already translated through ContentProperty above.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray()) Apply(child);
    }

    /// <summary>
    /// Translates only the local value of one property on one element. ReadLocalValue gives
    /// DependencyProperty.UnsetValue when nothing is set locally, and a binding expression when the
    /// property is bound. Neither is a string, so values coming from bindings, styles or
    /// inheritance are never overwritten.
    /// </summary>
    private static void Localize(DependencyObject target, DependencyProperty property)
    {
        // SetValue stores the result as a new local value even when it equals the current text.
        // The value stays local, so a later Apply reads it again through ReadLocalValue.
        if (target.ReadLocalValue(property) is string current) target.SetValue(property, Remember(target, property, current));
    }

    /// <summary>
    /// Works out which Chinese source a displayed string stands for, translates it with Text,
    /// records both and returns the text to show. The source must be kept because the table is not
    /// reversible. "停止传输", "停止连接", "停止加载" and "停止操作" all map to the English "Stop", so the shown
    /// text alone could not lead back to the right Japanese entry.
    /// </summary>
    private static string Remember(DependencyObject target, DependencyProperty property, string current)
    {
        // GetOrCreateValue creates the per-element dictionary on first use. The
        // ConditionalWeakTable keeps an entry only while its element is alive, so discarded
        // windows and menus are not held in memory by this cache.
        var texts = Sources.GetOrCreateValue(target);
        // The stored source is reused only when the property still shows exactly the text last
        // written here. Any other value means the property has been set to new text since, and
        // that value becomes the new source. Example: a button shows "刷新"; under en-US it is
        // stored as ("刷新", "Refresh"). After a switch to ja-JP, Apply sees "Refresh", which
        // matches Shown, and translates "刷新" to "更新". If the button had since been set to "取消",
        // that differs from "Refresh" and becomes the source, giving "キャンセル".
        var source = texts.TryGetValue(property, out var known) && known.Shown == current ? known.Source : current;
        // Under zh-CN, shown equals source, so switching back restores the original Chinese:
        // ("刷新", "Refresh") becomes ("刷新", "刷新").
        var shown = Text(source);
        // The entry is overwritten on every call, so it describes the latest write for this
        // element and property.
        texts[property] = (source, shown);
        // Both callers store this return value in the property, which keeps Shown equal to the
        // property's value for the next comparison.
        return shown;
    }

    /// <summary>
    /// Keys must match the Chinese text character for character, including full-width punctuation
    /// and the ellipsis "…". So "站点管理…" and "站点管理" are separate entries with different
    /// translations. The index-initializer syntax writes through the indexer, so a repeated key
    /// would replace the earlier pair instead of throwing. Some entries translate to identical text
    /// in a column, such as "确定" giving "OK" in both. The labels from PolicyNames.Label appear at
    /// the end, so they can also be passed through Text.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> Table = new()
    {
        ["文件"] = ("File", "ファイル"), ["传输"] = ("Transfer", "転送"), ["查看"] = ("View", "表示"), ["帮助"] = ("Help", "ヘルプ"),
        ["站点管理…"] = ("Site Manager…", "サイト管理…"), ["编辑站点…"] = ("Edit Site…", "サイトを編集…"), ["删除站点"] = ("Delete Site", "サイトを削除"),
        ["断开连接"] = ("Disconnect", "切断"), ["参数设置…"] = ("Preferences…", "設定…"), ["参数设置"] = ("Preferences", "設定"), ["退出"] = ("Exit", "終了"),
        ["上传"] = ("Upload", "アップロード"), ["下载"] = ("Download", "ダウンロード"),
        ["预览上传"] = ("Preview Upload", "アップロードをプレビュー"), ["预览下载"] = ("Preview Download", "ダウンロードをプレビュー"),
        ["暂停传输"] = ("Pause Transfer", "転送を一時停止"), ["继续传输"] = ("Resume Transfer", "転送を再開"),
        ["停止传输"] = ("Stop", "停止"), ["停止连接"] = ("Stop", "中止"), ["停止加载"] = ("Stop", "中止"), ["停止操作"] = ("Stop", "中止"),
        ["停止当前传输，已完成的文件保留"] = ("Stop the current transfer; completed files are kept", "現在の転送を停止します。完了したファイルは保持されます"),
        ["传输模式"] = ("Transfer Mode", "転送モード"), ["二进制"] = ("Binary", "バイナリ"), ["自动"] = ("Auto", "自動"),
        ["传输规则…"] = ("Transfer Rules…", "転送ルール…"), ["传输规则"] = ("Transfer Rules", "転送ルール"),
        ["日志与队列并排"] = ("Log Beside Queue", "ログをキューの横に表示"), ["检查更新"] = ("Check for Updates", "更新を確認"),
        ["问题反馈"] = ("Feedback", "フィードバック"), ["关于我们"] = ("About", "バージョン情報"),
        ["连接"] = ("Connect", "接続"), ["重新连接"] = ("Reconnect", "再接続"), ["新连接"] = ("New", "新規"), ["站点管理"] = ("Sites", "サイト"),
        ["连接选项"] = ("Connection options", "接続オプション"), ["断开当前连接"] = ("Disconnect", "切断"),
        ["刷新"] = ("Refresh", "更新"), ["上级"] = ("Up", "上へ"), ["收藏"] = ("Favorites", "お気に入り"), ["最近访问"] = ("Recent", "履歴"),
        ["选择目录"] = ("Browse", "参照"), ["复制"] = ("Copy", "コピー"), ["清空"] = ("Clear", "クリア"),
        ["名称"] = ("Name", "名前"), ["大小"] = ("Size", "サイズ"), ["类型"] = ("Type", "種類"), ["修改时间"] = ("Modified", "更新日時"),
        ["文件夹"] = ("Folder", "フォルダー"), ["链接"] = ("Link", "リンク"), ["其他"] = ("Other", "その他"),
        ["未连接"] = ("Not connected", "未接続"),
        ["选择站点后点击“连接”，或新建连接。"] = ("Select a site and click \"Connect\", or create a new connection.", "サイトを選んで「接続」をクリックするか、新しい接続を作成してください。"),
        ["未连接；已入队任务保留原站点信息"] = ("Not connected; queued tasks keep their site", "未接続。キュー内のタスクは元のサイト情報を保持します"),
        ["操作日志"] = ("Log", "ログ"), ["日志已打开"] = ("Log opened", "ログを開きました"),
        ["传输预览"] = ("Preview", "プレビュー"), ["加入队列"] = ("Add to Queue", "キューに追加"),
        ["选择文件后生成预览，核对目标和同名处理结果。"] = ("Select files to preview the targets and how name conflicts are handled.", "ファイルを選ぶと、転送先と同名ファイルの扱いをプレビューできます。"),
        ["请先连接服务器，并选中需要传输的文件或文件夹。"] = ("Connect to a server and select the files or folders to transfer.", "サーバーに接続し、転送するファイルまたはフォルダーを選択してください。"),
        ["状态"] = ("Status", "状態"), ["路径"] = ("Path", "パス"), ["原因"] = ("Reason", "理由"), ["方向"] = ("Direction", "方向"),
        ["站点"] = ("Site", "サイト"), ["目标"] = ("Target", "転送先"), ["详情"] = ("Detail", "詳細"), ["任务详情"] = ("Details", "詳細"),
        ["队列"] = ("Queue", "キュー"), ["传输完成"] = ("Completed", "完了"), ["传输失败"] = ("Failed", "失敗"),
        ["开始传输"] = ("Start", "開始"), ["清除已完成"] = ("Clear Completed", "完了を消去"),
        ["选择任务查看详情"] = ("Select a task to see its details", "タスクを選択すると詳細を表示します"),
        ["搜索"] = ("Search", "検索"), ["清除搜索"] = ("Clear search", "検索をクリア"), ["全部"] = ("All", "すべて"), ["错误"] = ("Error", "エラー"),
        ["提示"] = ("Notice", "注意"), ["成功"] = ("Success", "成功"), ["信息"] = ("Info", "情報"), ["诊断"] = ("Diagnostic", "診断"),
        ["详细日志"] = ("Detailed log", "詳細ログ"), ["复制所选"] = ("Copy Selected", "選択をコピー"),
        ["就绪"] = ("Ready", "準備完了"), ["操作已取消"] = ("Canceled", "キャンセルしました"),
        ["已连接"] = ("Connected", "接続済み"), ["正在连接"] = ("Connecting", "接続中"), ["连接失败"] = ("Connection failed", "接続に失敗しました"),
        ["已登录，正在读取远端目录…"] = ("Logged in, reading the remote folder…", "ログインしました。リモートフォルダーを読み込み中…"),
        ["登录失败"] = ("Login failed", "ログインに失敗しました"), ["需要连接密码"] = ("Password required", "パスワードが必要です"),
        ["此站点尚未保存有效密码，请输入连接密码。"] = ("No valid password is saved for this site. Please enter the password.", "このサイトには有効なパスワードが保存されていません。パスワードを入力してください。"),
        ["登录失败（530）：服务器拒绝了账号或密码。请在站点管理中核对用户名、密码及账号状态。"] = ("Login failed (530): the server rejected the user name or password. Check the user name, password and account status in the Site Manager.", "ログインに失敗しました (530)：サーバーがユーザー名またはパスワードを拒否しました。サイト管理でユーザー名、パスワード、アカウントの状態を確認してください。"),
        ["登录失败：服务器拒绝了账号或密码。请在站点管理中核对用户名、密码及账号状态。"] = ("Login failed: the server rejected the user name or password. Check the user name, password and account status in the Site Manager.", "ログインに失敗しました：サーバーがユーザー名またはパスワードを拒否しました。サイト管理でユーザー名、パスワード、アカウントの状態を確認してください。"),
        ["服务器指纹不匹配，连接已拒绝。"] = ("The server fingerprint does not match; the connection was refused.", "サーバーのフィンガープリントが一致しないため、接続を拒否しました。"),
        ["服务器关闭了连接（421），可重新连接"] = ("The server closed the connection (421); you can reconnect", "サーバーが接続を閉じました (421)。再接続できます"),
        ["连接或操作超时，可重新连接"] = ("The connection or operation timed out; you can reconnect", "接続または操作がタイムアウトしました。再接続できます"),
        ["连接已中断，可重新连接"] = ("The connection was interrupted; you can reconnect", "接続が中断されました。再接続できます"),
        ["请先选择站点"] = ("Select a site first", "先にサイトを選択してください"), ["此站点已连接"] = ("This site is connected", "このサイトは接続済みです"),
        ["连接所选站点"] = ("Connect to the selected site", "選択したサイトに接続"),
        ["正在上传"] = ("Uploading", "アップロード中"), ["正在下载"] = ("Downloading", "ダウンロード中"), ["正在传输"] = ("Transferring", "転送中"),
        ["完成"] = ("Done", "完了"), ["等待"] = ("Waiting", "待機"), ["执行中"] = ("Running", "実行中"), ["跳过"] = ("Skipped", "スキップ"),
        ["已停止"] = ("Stopped", "停止"), ["失败"] = ("Failed", "失敗"), ["需核查"] = ("Check", "要確認"),
        ["当前文件进度"] = ("Current file progress", "現在のファイルの進捗"), ["队列总体进度"] = ("Overall queue progress", "キュー全体の進捗"),
        ["暂停请求中 / 已暂停"] = ("Pausing / paused", "一時停止中"), ["已等待 {0} 秒，可停止后重试"] = ("Waited {0} s; you can stop and retry", "{0} 秒待機中。停止して再試行できます"),
        ["已用"] = ("Elapsed", "経過"), ["剩余"] = ("Left", "残り"), ["未知"] = ("Unknown", "不明"),
        ["速度为最近 3 秒平均值。"] = ("Speed is the average of the last 3 seconds.", "速度は直近 3 秒の平均です。"),
        ["已处理 {0}/{1} 个文件"] = ("Processed {0}/{1} files", "処理済み {0}/{1} ファイル"), ["已处理 {0} · 已发现 {1} 个文件"] = ("Processed {0} · found {1} files", "処理済み {0} · 検出 {1} ファイル"),
        ["总进度 {0}%"] = ("Overall {0}%", "全体 {0}%"), ["预计剩余 —"] = ("Time left —", "残り時間 —"), ["预计剩余约 {0}"] = ("About {0} left", "残り約 {0}"),
        ["剩余时间待估算"] = ("Estimating time left", "残り時間を計算中"), ["当前文件"] = ("Current file", "現在のファイル"),
        ["{0} 秒"] = ("{0} s", "{0} 秒"), ["{0} 分钟"] = ("{0} min", "{0} 分"), ["{0} 小时 {1} 分钟"] = ("{0} h {1} min", "{0} 時間 {1} 分"), ["{0} 天 {1} 小时"] = ("{0} d {1} h", "{0} 日 {1} 時間"),
        ["{0} 个文件，{1} 个文件夹 · 已选 {2} 项"] = ("{0} files, {1} folders · {2} selected", "ファイル {0}、フォルダー {1} · {2} 項目を選択"),
        ["（不含目录及未知大小）"] = ("(excluding folders and unknown sizes)", "（フォルダーとサイズ不明を除く）"),
        ["暂无访问记录"] = ("No history yet", "履歴はありません"), ["暂无收藏"] = ("No favorites yet", "お気に入りはありません"),
        ["收藏当前目录"] = ("Add Current Folder", "現在のフォルダーを追加"), ["取消收藏当前目录"] = ("Remove Current Folder", "現在のフォルダーを削除"),
        ["已收藏当前目录"] = ("Current folder added to favorites", "現在のフォルダーをお気に入りに追加しました"), ["已取消收藏"] = ("Removed from favorites", "お気に入りから削除しました"),
        ["管理收藏…"] = ("Manage Favorites…", "お気に入りを管理…"), ["系统目录"] = ("System Folders", "システムフォルダー"),
        ["桌面"] = ("Desktop", "デスクトップ"), ["文档"] = ("Documents", "ドキュメント"), ["用户目录"] = ("User Folder", "ユーザーフォルダー"),
        ["展开以读取…"] = ("Expand to read…", "展開して読み込み…"), ["选择本地文件夹"] = ("Select Local Folder", "ローカルフォルダーを選択"),
        ["将所选项目移到回收站？"] = ("Move the selected items to the Recycle Bin?", "選択した項目をごみ箱に移動しますか？"),
        ["删除"] = ("Delete", "削除"), ["全部删除"] = ("Delete All", "すべて削除"), ["全选"] = ("Select All", "すべて選択"), ["重命名"] = ("Rename", "名前の変更"),
        ["新建文件夹"] = ("New Folder", "新しいフォルダー"), ["打开文件夹"] = ("Open Folder", "フォルダーを開く"), ["复制完整路径"] = ("Copy Full Path", "フルパスをコピー"),
        ["在资源管理器中定位"] = ("Show in Explorer", "エクスプローラーで表示"), ["返回上级目录"] = ("Parent Folder", "親フォルダーへ"),
        ["文件夹已创建"] = ("Folder created", "フォルダーを作成しました"), ["重命名完成"] = ("Renamed", "名前を変更しました"),
        ["请输入有效名称，不包含路径或特殊字符。"] = ("Enter a valid name without paths or special characters.", "パスや特殊文字を含まない有効な名前を入力してください。"),
        ["正在删除远端项目…"] = ("Deleting remote items…", "リモート項目を削除中…"),
        ["优先传输"] = ("Transfer First", "優先転送"), ["等待上传"] = ("Waiting to upload", "アップロード待ち"), ["等待下载"] = ("Waiting to download", "ダウンロード待ち"),
        ["队列为空"] = ("Queue is empty", "キューは空です"), ["暂无完成记录"] = ("No completed transfers yet", "完了した転送はありません"),
        ["暂无失败记录"] = ("No failed transfers yet", "失敗した転送はありません"), ["完成 {0} · 跳过 {1}"] = ("Completed {0} · Skipped {1}", "完了 {0} · スキップ {1}"),
        ["失败 {0} · 需核查 {1}"] = ("Failed {0} · To check {1}", "失敗 {0} · 要確認 {1}"),
        ["执行中 {0} · 等待 {1} · 已停止 {2}"] = ("Running {0} · Waiting {1} · Stopped {2}", "実行中 {0} · 待機 {1} · 停止 {2}"),
        ["操作失败，请刷新后重试。"] = ("The operation failed; refresh and try again.", "操作に失敗しました。更新して再試行してください。"),
        ["按规则跳过"] = ("Skipped by rule", "ルールによりスキップ"), ["无法读取，请检查权限或路径"] = ("Cannot read; check permissions or the path", "読み取れません。権限またはパスを確認してください"),
        ["恢复原文件"] = ("Restore Original", "元のファイルを復元"), ["恢复原文件…"] = ("Restore Original…", "元のファイルを復元…"),
        ["传输队列正在执行"] = ("The transfer queue is running", "転送キューを実行中"),
        ["无法阻止电脑睡眠；请保持电脑唤醒直到队列完成。"] = ("Could not keep the computer awake; keep it awake until the queue finishes.", "スリープを防止できません。キューが完了するまでコンピューターを起動したままにしてください。"),
        ["界面语言"] = ("Language", "表示言語"), ["点击上传或下载时先预览"] = ("Preview before uploading or downloading", "アップロード・ダウンロードの前にプレビュー"),
        ["严格校验文件内容（较慢）"] = ("Verify file contents strictly (slower)", "ファイル内容を厳密に検証（低速）"),
        ["语言保存后立即生效；传输规则在“规则”中设置。操作日志暂保留中文。"] = ("The language applies as soon as it is saved; transfer rules are set under \"Rules\". The operation log stays in Chinese for now.", "言語は保存するとすぐに反映されます。転送ルールは「ルール」で設定します。操作ログは当面中国語のままです。"),
        ["确定"] = ("OK", "OK"), ["取消"] = ("Cancel", "キャンセル"), ["取消修改"] = ("Cancel", "キャンセル"), ["关闭"] = ("Close", "閉じる"),
        ["联系邮箱"] = ("Contact email", "連絡先メール"),
        ["请描述操作步骤、预期结果和实际情况。请勿填写 FTP 密码。"] = ("Describe the steps, the expected result and what happened. Do not include FTP passwords.", "操作手順、期待した結果、実際の結果を記入してください。FTP のパスワードは記入しないでください。"),
        ["打开邮件草稿"] = ("Open Email Draft", "メールの下書きを開く"), ["复制反馈内容"] = ("Copy Feedback", "フィードバックをコピー"),
        ["无法打开邮件应用，请复制内容后发送到上方邮箱。"] = ("Could not open the mail app; copy the text and send it to the address above.", "メールアプリを開けません。内容をコピーして上記のアドレスに送信してください。"),
        ["已复制。"] = ("Copied.", "コピーしました。"), ["复制失败，请重试。"] = ("Copy failed, please retry.", "コピーに失敗しました。再試行してください。"),
        ["RalteLio 无法启动；设置和队列文件保持原样。"] = ("RalteLio could not start; the settings and queue files were left unchanged.", "RalteLio を起動できません。設定とキューのファイルは変更されていません。"),
        ["连接密码"] = ("Connection Password", "接続パスワード"), ["密码"] = ("Password", "パスワード"), ["请输入连接密码。"] = ("Please enter the password.", "パスワードを入力してください。"),
        ["记住密码"] = ("Remember password", "パスワードを保存"),
        ["上次登录被服务器拒绝，请核对用户名并重新输入密码。"] = ("The server rejected the last login; check the user name and enter the password again.", "前回のログインはサーバーに拒否されました。ユーザー名を確認してパスワードを再入力してください。"),
        ["记住密码（仅当前 Windows 用户可解密）"] = ("Remember password (only this Windows user can decrypt it)", "パスワードを保存（現在の Windows ユーザーのみ復号可能）"),
        ["保存为站点"] = ("Save as site", "サイトとして保存"), ["站点名称"] = ("Site name", "サイト名"), ["用户名"] = ("User name", "ユーザー名"), ["协议"] = ("Protocol", "プロトコル"),
        ["新建"] = ("New", "新規"), ["更多"] = ("More", "その他"), ["保存"] = ("Save", "保存"), ["新站点"] = ("New Site", "新しいサイト"), ["浏览…"] = ("Browse…", "参照…"),
        ["常规"] = ("General", "一般"), ["高级"] = ("Advanced", "詳細"), ["连接与安全"] = ("Connection & Security", "接続とセキュリティ"), ["传输设置"] = ("Transfer Settings", "転送設定"),
        ["起始目录"] = ("Start Folders", "開始フォルダー"), ["本站传输规则"] = ("Site Transfer Rules", "このサイトの転送ルール"),
        ["继承全局"] = ("Inherit global", "グローバルを継承"), ["本站自定义"] = ("Custom for this site", "このサイト独自"),
        ["未保存的修改"] = ("Unsaved Changes", "未保存の変更"), ["未保存草稿"] = ("Unsaved draft", "未保存の下書き"), ["当前站点有未保存的修改。"] = ("The current site has unsaved changes.", "現在のサイトに未保存の変更があります。"),
        ["加星标"] = ("Star", "スターを付ける"), ["取消星标"] = ("Unstar", "スターを外す"), ["只看星标"] = ("Starred only", "スター付きのみ"),
        ["搜索名称、地址或用户名"] = ("Search name, address or user", "名前・アドレス・ユーザーを検索"),
        ["选择或新建站点后在此编辑。"] = ("Select or create a site to edit it here.", "サイトを選択または作成すると、ここで編集できます。"),
        ["请先选择已保存的站点。"] = ("Select a saved site first.", "先に保存済みのサイトを選択してください。"),
        ["同名文件处理"] = ("Name conflicts", "同名ファイルの処理"), ["信息不足时"] = ("When information is missing", "情報が不足する場合"),
        ["正在检查更新…"] = ("Checking for updates…", "更新を確認中…"), ["当前已是最新版本。"] = ("You have the latest version.", "最新バージョンです。"),
        ["发现新版本："] = ("New version: ", "新しいバージョン："), ["下载更新"] = ("Download Update", "更新をダウンロード"), ["正在下载更新…"] = ("Downloading the update…", "更新をダウンロード中…"),
        ["上传规则"] = ("Upload rules", "アップロードルール"), ["下载规则"] = ("Download rules", "ダウンロードルール"), ["排除 {0} 条"] = ("{0} exclusions", "除外 {0} 件"),
        ["不限速"] = ("No limit", "制限なし"), ["传输限速"] = ("Speed limit", "速度制限"), ["传输限速 {0}/s"] = ("Speed limit {0}/s", "速度制限 {0}/s"), ["已取消限速"] = ("Speed limit removed", "速度制限を解除しました"),
        ["准备传输"] = ("Preparing", "準備中"), ["传输完成（未校验）"] = ("Done (not verified)", "完了（未検証）"), ["正在扫描下载文件"] = ("Scanning download files", "ダウンロードファイルをスキャン中"),
        ["已加入等待队列"] = ("Added to the waiting queue", "待機キューに追加しました"), ["已将 {0} 项加入等待队列"] = ("{0} items added to the waiting queue", "{0} 件を待機キューに追加しました"),
        ["已调整优先顺序"] = ("Priority changed", "優先順位を変更しました"), ["优先顺序保存失败，请重试。"] = ("Could not save the priority; please retry.", "優先順位を保存できません。再試行してください。"),
        ["恢复传输失败，请重试。"] = ("Could not resume the transfer; please retry.", "転送を再開できません。再試行してください。"),
        ["继续当前传输"] = ("Resume Current Transfer", "現在の転送を再開"), ["重试"] = ("Retry", "再試行"), ["停止队列"] = ("Stop Queue", "キューを停止"),
        ["本轮完成"] = ("Run complete", "今回の実行が完了"), ["本轮未完成"] = ("Run incomplete", "今回の実行は未完了"),
        ["上传已完成"] = ("Upload complete", "アップロード完了"), ["下载已完成"] = ("Download complete", "ダウンロード完了"), ["正在恢复原文件"] = ("Restoring the original file", "元のファイルを復元中"),
        ["目录尚未展开完，总文件数与剩余时间待估算。"] = ("Folders are still being expanded; the file count and time left are not known yet.", "フォルダーを展開中のため、総ファイル数と残り時間はまだ算出できません。"),
        ["部分文件大小未知，进度按文件数计算。"] = ("Some file sizes are unknown; progress is counted in files.", "一部のファイルサイズが不明なため、進捗はファイル数で計算します。"),
        ["进度按本轮文件大小计算；剩余时间包含文件之间的处理耗时。"] = ("Progress is based on this run's file sizes; the time left includes the work between files.", "進捗は今回のファイルサイズで計算し、残り時間にはファイル間の処理時間を含みます。"),
        ["应用到本批次剩余的同名询问项"] = ("Apply to the remaining name conflicts in this batch", "このバッチの残りの同名確認に適用"),
        ["删除远端项目"] = ("Delete Remote Items", "リモート項目を削除"),
        ["将永久删除服务器上的以下项目（文件夹连同其内容），无法恢复。"] = ("The following items will be permanently deleted from the server (folders with their contents). This cannot be undone.", "サーバー上の次の項目を完全に削除します（フォルダーは中身ごと）。元に戻せません。"),
        ["将验证备份并恢复原文件；目标已存在时不会覆盖。临时文件将保留。"] = ("The backup is verified and the original restored; an existing target is not overwritten. Temporary files are kept.", "バックアップを検証して元のファイルを復元します。対象が既にある場合は上書きしません。一時ファイルは保持されます。"),
        ["右键继续传输；当前文件完成后执行，已有片段会先校验。"] = ("Right-click to resume; it starts after the current file, and existing parts are verified first.", "右クリックで再開します。現在のファイルの後に実行され、既存の部分は先に検証されます。"),
        ["成功 {0} · 跳过 {1} · 失败 {2}"] = ("Succeeded {0} · Skipped {1} · Failed {2}", "成功 {0} · スキップ {1} · 失敗 {2}"), ["已跳过 {0} 个文件"] = ("{0} files skipped", "{0} ファイルをスキップしました"),
        ["耗时 {0} 秒（含目录任务）"] = ("Took {0} s (including folder tasks)", "所要 {0} 秒（フォルダータスクを含む）"),
        ["原文件已恢复，临时文件保留"] = ("Original restored; temporary files kept", "元のファイルを復元しました。一時ファイルは保持されます"),
        ["原文件已恢复，目录刷新失败，请手动刷新"] = ("Original restored; the folder could not be refreshed, please refresh it", "元のファイルを復元しました。フォルダーを更新できないため手動で更新してください"),
        ["下载或校验失败，可以重试。"] = ("Download or verification failed; you can retry.", "ダウンロードまたは検証に失敗しました。再試行できます。"),
        ["下载已取消或超时，可以重试。"] = ("Download canceled or timed out; you can retry.", "ダウンロードがキャンセルまたはタイムアウトしました。再試行できます。"),
        ["暂时无法获取更新信息，请稍后重试。"] = ("Update information is unavailable; please try later.", "更新情報を取得できません。後で再試行してください。"),
        ["更新检查超时，请稍后重试。"] = ("The update check timed out; please try later.", "更新の確認がタイムアウトしました。後で再試行してください。"),
        ["校验通过。请先结束传输并关闭软件，再运行安装包。"] = ("Verified. Finish transfers and close the program before running the installer.", "検証済みです。転送を終えてアプリを閉じてからインストーラーを実行してください。"),
        ["打开安装包目录"] = ("Open Installer Folder", "インストーラーのフォルダーを開く"),
        ["显示"] = ("Show", "表示"), ["隐藏"] = ("Hide", "非表示"), ["收藏已更新"] = ("Favorites updated", "お気に入りを更新しました"), ["将新建"] = ("Will create", "新規作成"), ["跳过重复"] = ("Skip duplicates", "重複をスキップ"),
        ["当前操作结束后可连接站点。"] = ("You can connect once the current operation ends.", "現在の操作が終わると接続できます。"),
        ["删除所选站点配置？"] = ("Delete the selected sites?", "選択したサイトを削除しますか？"), ["已导入"] = ("Imported", "インポートしました"), ["已导出"] = ("Exported", "エクスポートしました"),
        ["已选 {0} 个站点，可删除或导出。"] = ("{0} sites selected; you can delete or export them.", "{0} 件のサイトを選択中。削除またはエクスポートできます。"),
        ["显示 {0} / {1} 个站点"] = ("Showing {0} / {1} sites", "{0} / {1} 件のサイトを表示"), ["无法读取站点，请重试。"] = ("Could not read the sites; please retry.", "サイトを読み込めません。再試行してください。"),
        ["选择站点即可编辑，双击定位名称。"] = ("Select a site to edit it; double-click to go to its name.", "サイトを選択すると編集できます。ダブルクリックで名前へ移動します。"),
        ["当前站点不在搜索结果中，右侧仍保留编辑内容。"] = ("The current site is not in the results; its edits are kept on the right.", "現在のサイトは検索結果にありません。右側の編集内容は保持されます。"),
        ["传输中可编辑站点，修改不影响已入队任务。"] = ("Sites can be edited during transfers; queued tasks are not affected.", "転送中もサイトを編集できます。キュー内のタスクには影響しません。"),
        ["保存失败，请检查文件访问权限；草稿已保留。"] = ("Save failed; check file permissions. The draft is kept.", "保存に失敗しました。ファイルの権限を確認してください。下書きは保持されます。"),
        ["操作失败，请检查文件格式或访问权限。"] = ("The operation failed; check the file format or permissions.", "操作に失敗しました。ファイル形式または権限を確認してください。"),
        ["站点和规则保存在 Windows 用户目录。保存站点时，取消“记住密码”会移除该站点已保存的密码。"] = ("Sites and rules are saved in the Windows user folder. Saving a site with \"Remember password\" cleared removes its saved password.", "サイトとルールは Windows のユーザーフォルダーに保存されます。「パスワードを保存」を外して保存すると、そのサイトの保存済みパスワードは削除されます。"),
        ["快速连接"] = ("Quick Connect", "クイック接続"), ["编辑站点"] = ("Edit Site", "サイトを編集"), ["不保存"] = ("Don't Save", "保存しない"),
        ["导入…"] = ("Import…", "インポート…"), ["导出所选…"] = ("Export Selected…", "選択項目をエクスポート…"), ["导出全部…"] = ("Export All…", "すべてエクスポート…"),
        ["已保存。"] = ("Saved.", "保存しました。"), ["已保存，正在传输的任务保持原设置。"] = ("Saved; the running transfer keeps its original settings.", "保存しました。実行中の転送は元の設定のままです。"),
        ["服务器地址"] = ("Server address", "サーバーアドレス"), ["端口"] = ("Port", "ポート"), ["文件模式"] = ("File mode", "ファイルモード"), ["FTP 连接模式"] = ("FTP connection mode", "FTP 接続モード"),
        ["被动（PASV，默认）"] = ("Passive (PASV, default)", "パッシブ（PASV、既定）"), ["主动（PORT）"] = ("Active (PORT)", "アクティブ（PORT）"), ["扩展被动（EPSV）"] = ("Extended passive (EPSV)", "拡張パッシブ（EPSV）"),
        ["智能识别（粘贴多行 FTP 资料）"] = ("Smart fill (paste multi-line FTP details)", "スマート認識（複数行の FTP 情報を貼り付け）"), ["粘贴并识别"] = ("Paste and Fill", "貼り付けて認識"), ["识别"] = ("Recognize", "認識"),
        ["域名或 IP；整段资料请粘贴到上方智能识别区"] = ("Domain or IP; paste complete account details into the smart fill area above", "ドメインまたは IP。まとまった情報は上のスマート認識欄に貼り付けてください"),
        ["密码仅保存在当前 Windows 账户下。"] = ("The password is stored only under the current Windows account.", "パスワードは現在の Windows アカウントにのみ保存されます。"),
        ["本地起始目录"] = ("Local start folder", "ローカルの開始フォルダー"), ["远端起始目录"] = ("Remote start folder", "リモートの開始フォルダー"), ["服务器 SHA-256 指纹"] = ("Server SHA-256 fingerprint", "サーバーの SHA-256 フィンガープリント"),
        ["留空使用服务器登录目录；填写 / 表示根目录。"] = ("Leave empty for the server's login folder; / means the root.", "空欄ならサーバーのログインフォルダー、/ はルートです。"),
        ["编辑…"] = ("Edit…", "編集…"), ["恢复继承"] = ("Inherit", "継承に戻す"),
        ["规则修改随“保存”生效；已入队任务保持入队时的规则。"] = ("Rule changes take effect on Save; queued tasks keep the rules they were queued with.", "ルールの変更は「保存」で有効になります。キュー内のタスクは追加時のルールのままです。"),
        ["FTP 以明文传输账号与文件内容。"] = ("FTP sends the account and file contents in plain text.", "FTP はアカウントとファイル内容を平文で送信します。"),
        ["SFTP 必填：SHA256: 开头的已知主机密钥指纹。"] = ("Required for SFTP: the known host key fingerprint starting with SHA256:.", "SFTP では必須：SHA256: で始まる既知のホストキーのフィンガープリント。"),
        ["留空按系统证书和主机名验证；填写则精确匹配证书 SHA-256（64 位十六进制）。"] = ("Leave empty to verify with system certificates and the host name; if filled, the certificate SHA-256 (64 hex digits) must match exactly.", "空欄ならシステム証明書とホスト名で検証します。入力した場合は証明書の SHA-256（16 進 64 桁）と完全に一致する必要があります。"),
        ["请输入域名或 IP，不要包含协议和路径。"] = ("Enter a domain or IP, without protocol or path.", "プロトコルやパスを含めずにドメインまたは IP を入力してください。"),
        ["请输入 1～65535 的端口号。"] = ("Enter a port number from 1 to 65535.", "1～65535 のポート番号を入力してください。"), ["请输入用户名。"] = ("Enter the user name.", "ユーザー名を入力してください。"),
        ["请输入站点名称。"] = ("Enter the site name.", "サイト名を入力してください。"), ["目录不存在，请选择本地文件夹。"] = ("The folder does not exist; choose a local folder.", "フォルダーが存在しません。ローカルフォルダーを選択してください。"),
        ["请使用以 / 开头的远端目录，例如 /public_html。"] = ("Use a remote folder starting with /, for example /public_html.", "/ で始まるリモートフォルダーを指定してください（例：/public_html）。"),
        ["请输入服务器的 SSH SHA-256 指纹。"] = ("Enter the server's SSH SHA-256 fingerprint.", "サーバーの SSH SHA-256 フィンガープリントを入力してください。"),
        ["指纹格式无效，请核对 SHA-256 指纹。"] = ("Invalid fingerprint format; check the SHA-256 fingerprint.", "フィンガープリントの形式が無効です。SHA-256 フィンガープリントを確認してください。"),
        ["管理收藏"] = ("Manage Favorites", "お気に入りを管理"), ["收藏名称"] = ("Favorite name", "お気に入りの名前"), ["上移"] = ("Move Up", "上へ移動"), ["下移"] = ("Move Down", "下へ移動"), ["移除"] = ("Remove", "削除"),
        ["暂无收藏，可在目录栏收藏当前目录。"] = ("No favorites yet; add the current folder from the path bar.", "お気に入りはまだありません。パスバーから現在のフォルダーを追加できます。"),
        ["仅移除收藏，不删除目录"] = ("Removes only the favorite, not the folder", "お気に入りだけを削除し、フォルダーは削除しません"),
        ["生效范围（只保存当前选择的范围）"] = ("Scope (only the selected scope is saved)", "適用範囲（選択した範囲のみ保存）"), ["时间比较容差（秒）"] = ("Time comparison tolerance (seconds)", "時刻比較の許容差（秒）"),
        ["排除规则区分大小写"] = ("Case-sensitive exclusions", "除外ルールで大文字と小文字を区別"), ["清除此层自定义设置，恢复继承"] = ("Clear this layer's settings and inherit", "この層の設定を消去して継承に戻す"),
        ["排除目录名（每行一条：.git、node_modules）"] = ("Excluded folder names (one per line: .git, node_modules)", "除外するフォルダー名（1 行に 1 つ：.git、node_modules）"),
        ["排除文件名（每行一条：*.log、*.tmp）"] = ("Excluded file names (one per line: *.log, *.tmp)", "除外するファイル名（1 行に 1 つ：*.log、*.tmp）"),
        ["排除相对路径（每行一条：runtime/cache/**）"] = ("Excluded relative paths (one per line: runtime/cache/**)", "除外する相対パス（1 行に 1 つ：runtime/cache/**）"),
        ["仅排除相对文件路径"] = ("Excluded relative file paths only", "相対ファイルパスのみ除外"), ["仅排除相对目录路径"] = ("Excluded relative folder paths only", "相対フォルダーパスのみ除外"),
        ["当前层保存完整规则；站点优先于全局，临时规则优先于站点。排除目录会停止扫描其子目录。修改规则不会改变已入队任务。"] = ("Each layer saves complete rules; the site overrides global and temporary rules override the site. An excluded folder's subfolders are not scanned. Changing rules does not change queued tasks.", "各層は完全なルールを保存します。サイトはグローバルより、一時ルールはサイトより優先されます。除外したフォルダーの下はスキャンされません。ルールを変更してもキュー内のタスクは変わりません。"),
        ["每次询问"] = ("Ask every time", "毎回確認"), ["覆盖"] = ("Overwrite", "上書き"), ["跳过同名文件"] = ("Skip existing files", "同名ファイルをスキップ"),
        ["仅源文件较新时覆盖"] = ("Overwrite only if the source is newer", "ソースが新しい場合のみ上書き"), ["大小不同或源文件较新时覆盖"] = ("Overwrite if the size differs or the source is newer", "サイズが異なるかソースが新しい場合に上書き"),
        ["大小和时间相同时跳过"] = ("Skip if size and time match", "サイズと時刻が同じならスキップ"), ["内容哈希相同时跳过"] = ("Skip if the content hash matches", "内容のハッシュが同じならスキップ"),
    };
}
