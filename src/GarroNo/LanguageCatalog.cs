/*
 * Holds every user-facing text of the launcher in a static table keyed by dotted resource keys,
 * with one translation per supported language, and turns a key plus a language into display text.
 * Get picks a translation by the language's position in LanguageCodes.Supported. Format runs that
 * text through string.Format under the matching culture. The table is never written after the
 * static initializer, so both methods are plain lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarroNo
{
    /// <summary>
    /// Every text of the launcher, one per language in the order of LanguageCodes.Supported.
    /// The zh-CN texts of the server.* keys are the licence server's own messages.
    /// </summary>
    public static class LanguageCatalog
    {
        /// <summary>
        /// Keys compare ordinally, so "UI.title" does not find "ui.title". Each array holds four
        /// texts whose positions must line up with LanguageCodes.Supported, so a new language needs
        /// a text at the same position in every array. The initializer calls Add, so a repeated key
        /// throws while the type initializes, and every later use of LanguageCatalog then fails
        /// with TypeInitializationException. The four texts of a key share their placeholders, so
        /// each translation must use the same indices that callers pass to Format.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "connection.checking", new[] { "正在检查", "Checking", "確認中", "확인 중" } },
            { "connection.latencyHint", new[] { "到服务器的往返延迟，每 15 秒更新", "Round-trip time to the server, updated every 15 s", "サーバーまでの往復時間（15 秒ごとに更新）", "서버 왕복 시간, 15초마다 갱신" } },
            { "connection.offline", new[] { "离线", "Offline", "オフライン", "오프라인" } },
            { "connection.online", new[] { "在线", "Online", "オンライン", "온라인" } },
            { "connection.unconfigured", new[] { "未配置", "Not configured", "未設定", "설정되지 않음" } },
            { "diagnostics.closing", new[] { "正在保存诊断，随后关闭…", "Saving diagnostics before closing…", "診断を保存してから終了します…", "진단을 저장한 후 종료합니다…" } },
            { "diagnostics.collecting", new[] { "正在收集诊断…", "Collecting diagnostics…", "診断を収集しています…", "진단을 수집하는 중…" } },
            { "diagnostics.failed", new[] { "诊断导出失败", "Diagnostics export failed", "診断のエクスポートに失敗しました", "진단 내보내기에 실패했습니다" } },
            { "diagnostics.hint", new[] { "遇到问题时可导出诊断报告", "Export a diagnostics report if something goes wrong", "問題が起きたら診断レポートをエクスポートできます", "문제가 생기면 진단 보고서를 내보낼 수 있습니다" } },
            { "diagnostics.openFailed", new[] { "无法打开诊断文件夹", "Could not open the diagnostics folder", "診断フォルダーを開けませんでした", "진단 폴더를 열 수 없습니다" } },
            { "diagnostics.saved", new[] { "诊断报告已保存", "Diagnostics report saved", "診断レポートを保存しました", "진단 보고서를 저장했습니다" } },
            { "error.apiInvalid", new[] { "API 密钥无效", "The API key is invalid", "API キーが無効です", "API 키가 올바르지 않습니다" } },
            { "error.apiMissing", new[] { "请先填写 API 密钥", "Enter the API key first", "先に API キーを入力してください", "먼저 API 키를 입력하세요" } },
            { "error.apiNewline", new[] { "API 密钥不能包含换行", "The API key must not contain line breaks", "API キーに改行を含めることはできません", "API 키에 줄바꿈을 넣을 수 없습니다" } },
            { "error.authStatus", new[] { "授权状态无效", "The authorization is not active", "認証が有効ではありません", "인증이 유효하지 않습니다" } },
            { "error.cardLength", new[] { "卡密过长", "The card key is too long", "カードキーが長すぎます", "카드 키가 너무 깁니다" } },
            { "error.cardMissing", new[] { "请输入卡密", "Enter a card key", "カードキーを入力してください", "카드 키를 입력하세요" } },
            { "error.cardType", new[] { "卡密类型不受支持", "This card type is not supported", "このカードの種類には対応していません", "지원하지 않는 카드 유형입니다" } },
            { "error.configRead", new[] { "无法读取配置", "Could not read the configuration", "設定を読み込めませんでした", "설정을 읽을 수 없습니다" } },
            { "error.decrypt", new[] { "无法解密已保存的数据", "Could not decrypt saved data", "保存されたデータを復号できませんでした", "저장된 데이터를 복호화할 수 없습니다" } },
            { "error.deviceFile", new[] { "设备标识文件无效", "The device identity file is invalid", "デバイス識別ファイルが無効です", "기기 식별 파일이 올바르지 않습니다" } },
            { "error.deviceMismatch", new[] { "授权与本设备不符", "The authorization belongs to another device", "認証が別のデバイスのものです", "인증이 다른 기기의 것입니다" } },
            { "error.expired", new[] { "此卡密已过期", "This card key has expired", "このカードキーは期限切れです", "이 카드 키는 만료되었습니다" } },
            { "error.expiryFormat", new[] { "到期时间格式无效", "The expiry time has an invalid format", "有効期限の形式が正しくありません", "만료 시간 형식이 올바르지 않습니다" } },
            { "error.expiryMissing", new[] { "授权缺少到期时间", "The authorization has no expiry time", "認証に有効期限がありません", "인증에 만료 시간이 없습니다" } },
            { "error.health", new[] { "服务器状态异常", "The server is not healthy", "サーバーの状態が正常ではありません", "서버 상태가 정상이 아닙니다" } },
            { "error.http", new[] { "服务器返回 HTTP {0}", "The server returned HTTP {0}", "サーバーが HTTP {0} を返しました", "서버가 HTTP {0}을(를) 반환했습니다" } },
            { "error.https", new[] { "本机以外的地址必须使用 HTTPS", "Use HTTPS for addresses other than this computer", "このコンピューター以外のアドレスには HTTPS を使用してください", "이 컴퓨터 외의 주소에는 HTTPS를 사용하세요" } },
            { "error.network", new[] { "网络连接失败", "Network connection failed", "ネットワーク接続に失敗しました", "네트워크 연결에 실패했습니다" } },
            { "error.redirect", new[] { "服务器返回了重定向，已拒绝", "The server answered with a redirect, which was refused", "サーバーのリダイレクトを拒否しました", "서버의 리디렉션을 거부했습니다" } },
            { "error.responseBody", new[] { "服务器响应无法解析（HTTP {0}）", "The server's response could not be read (HTTP {0})", "サーバーの応答を読み取れませんでした（HTTP {0}）", "서버 응답을 읽을 수 없습니다(HTTP {0})" } },
            { "error.responseCode", new[] { "服务器响应缺少有效代码", "The server's response has no valid code", "サーバーの応答に有効なコードがありません", "서버 응답에 올바른 코드가 없습니다" } },
            { "error.server", new[] { "服务器：{0}", "Server: {0}", "サーバー: {0}", "서버: {0}" } },
            { "error.timeout", new[] { "连接超时", "The connection timed out", "接続がタイムアウトしました", "연결 시간이 초과되었습니다" } },
            { "error.url", new[] { "服务器地址无效", "The server address is invalid", "サーバーアドレスが無効です", "서버 주소가 올바르지 않습니다" } },
            { "error.urlParts", new[] { "服务器地址不能包含用户名、查询或片段", "The server address must not contain a user name, query or fragment", "サーバーアドレスにユーザー名、クエリ、フラグメントは使えません", "서버 주소에 사용자 이름, 쿼리, 프래그먼트를 넣을 수 없습니다" } },
            { "runtime.active", new[] { "运行组件已启动", "The runtime has started", "ランタイムが起動しました", "런타임이 시작되었습니다" } },
            { "runtime.authorizationEnded", new[] { "授权已结束", "The authorization has ended", "認証が終了しました", "인증이 종료되었습니다" } },
            { "runtime.cancelled", new[] { "启动已取消", "The start was cancelled", "起動がキャンセルされました", "시작이 취소되었습니다" } },
            { "runtime.componentNotReady", new[] { "组件尚未就绪，请稍后重试", "A component is not ready yet; try again shortly", "コンポーネントの準備ができていません。しばらくしてから再試行してください", "구성 요소가 아직 준비되지 않았습니다. 잠시 후 다시 시도하세요" } },
            { "runtime.componentState", new[] { "组件状态异常", "A component is in an unexpected state", "コンポーネントの状態が異常です", "구성 요소 상태가 비정상입니다" } },
            { "runtime.connectionExpired", new[] { "与服务器断开超过一小时，会话已结束", "The server was unreachable for over an hour; the session has ended", "サーバーに 1 時間以上接続できなかったため、セッションを終了しました", "서버에 1시간 넘게 연결할 수 없어 세션이 종료되었습니다" } },
            { "runtime.driver", new[] { "驱动加载失败", "The driver could not be loaded", "ドライバーを読み込めませんでした", "드라이버를 불러올 수 없습니다" } },
            { "runtime.errorCode", new[] { "（代码 {0}）", "(code {0})", "（コード {0}）", "(코드 {0})" } },
            { "runtime.gameMissing", new[] { "未找到游戏", "The game was not found", "ゲームが見つかりません", "게임을 찾을 수 없습니다" } },
            { "runtime.heartbeatUnavailable", new[] { "此卡密不支持重复验证", "This card key does not allow re-verification", "このカードキーは再認証に対応していません", "이 카드 키는 재인증을 지원하지 않습니다" } },
            { "runtime.localState", new[] { "本地状态异常，请重新启动后再试", "The local state is damaged; restart and try again", "ローカル状態が異常です。再起動してからやり直してください", "로컬 상태가 비정상입니다. 다시 시작한 후 시도하세요" } },
            { "runtime.processStart", new[] { "无法启动运行组件", "The runtime could not be started", "ランタイムを起動できませんでした", "런타임을 시작할 수 없습니다" } },
            { "runtime.ready", new[] { "准备就绪", "Ready", "準備完了", "준비됨" } },
            { "runtime.reconnecting", new[] { "正在重新连接服务器…", "Reconnecting to the server…", "サーバーに再接続しています…", "서버에 다시 연결하는 중…" } },
            { "runtime.recovering", new[] { "正在重试启动…", "Retrying the start…", "起動を再試行しています…", "시작을 다시 시도하는 중…" } },
            { "runtime.restartGame", new[] { "请重新启动游戏后再试", "Restart the game and try again", "ゲームを再起動してからやり直してください", "게임을 다시 시작한 후 시도하세요" } },
            { "runtime.running", new[] { "运行中", "Running", "実行中", "실행 중" } },
            { "runtime.startFailed", new[] { "启动失败", "The start failed", "起動に失敗しました", "시작에 실패했습니다" } },
            { "runtime.starting", new[] { "正在启动…", "Starting…", "起動しています…", "시작하는 중…" } },
            { "runtime.stopped", new[] { "已停止", "Stopped", "停止しました", "중지됨" } },
            { "runtime.timeout", new[] { "启动超时", "The start timed out", "起動がタイムアウトしました", "시작 시간이 초과되었습니다" } },
            { "server.apiKey", new[] { "API密钥错误", "The server refused the API key", "サーバーが API キーを拒否しました", "서버가 API 키를 거부했습니다" } },
            { "server.apiOff", new[] { "接口已关闭", "The server's API is switched off", "サーバーの API が無効になっています", "서버 API가 꺼져 있습니다" } },
            { "server.bound", new[] { "此卡密已绑定其他设备", "This card key is bound to another device", "このカードキーは別のデバイスに登録されています", "이 카드 키는 다른 기기에 연결되어 있습니다" } },
            { "server.count", new[] { "此卡密验证次数已用完", "This card key has no verifications left", "このカードキーの認証回数を使い切りました", "이 카드 키의 인증 횟수를 모두 사용했습니다" } },
            { "server.disabled", new[] { "此卡密已被禁用", "This card key has been disabled", "このカードキーは無効化されています", "이 카드 키는 비활성화되었습니다" } },
            { "server.invalid", new[] { "卡密不存在", "This card key does not exist", "このカードキーは存在しません", "이 카드 키는 존재하지 않습니다" } },
            { "server.repeat", new[] { "请勿频繁验证", "Verified too often; wait a moment", "認証が多すぎます。しばらくお待ちください", "인증이 너무 잦습니다. 잠시 기다리세요" } },
            { "server.system", new[] { "系统错误", "The server reported an internal error", "サーバー内部エラーです", "서버 내부 오류입니다" } },
            { "status.authFailed", new[] { "登录失败", "Login failed", "ログインに失敗しました", "로그인에 실패했습니다" } },
            { "status.configure", new[] { "请先设置服务器地址和 API 密钥", "Set the server address and API key first", "先にサーバーアドレスと API キーを設定してください", "먼저 서버 주소와 API 키를 설정하세요" } },
            { "status.connected", new[] { "连接成功", "Connected", "接続できました", "연결되었습니다" } },
            { "status.copied", new[] { "已复制", "Copied", "コピーしました", "복사했습니다" } },
            { "status.copyFailed", new[] { "复制失败", "Could not copy", "コピーできませんでした", "복사할 수 없습니다" } },
            { "status.days", new[] { "{0} 天 {1} 小时 {2} 分钟", "{0} d {1} h {2} min", "{0} 日 {1} 時間 {2} 分", "{0}일 {1}시간 {2}분" } },
            { "status.deviceRetry", new[] { "设备标识不可用，请重新启动后再试", "The device identity is unavailable; restart and try again", "デバイス識別子を取得できません。再起動してからやり直してください", "기기 식별자를 사용할 수 없습니다. 다시 시작한 후 시도하세요" } },
            { "status.deviceUnavailable", new[] { "设备标识不可用", "Device identity unavailable", "デバイス識別子を取得できません", "기기 식별자를 사용할 수 없음" } },
            { "status.expired", new[] { "授权已到期", "The authorization has expired", "認証の期限が切れました", "인증이 만료되었습니다" } },
            { "status.forgetFailed", new[] { "无法清除已保存的卡密", "Could not forget the saved card key", "保存したカードキーを削除できませんでした", "저장된 카드 키를 지울 수 없습니다" } },
            { "status.healthBusy", new[] { "正在测试…", "Testing…", "テスト中…", "테스트 중…" } },
            { "status.healthFailed", new[] { "连接测试失败", "Connection test failed", "接続テストに失敗しました", "연결 테스트에 실패했습니다" } },
            { "status.hours", new[] { "{0:00}:{1:00}:{2:00}", "{0:00}:{1:00}:{2:00}", "{0:00}:{1:00}:{2:00}", "{0:00}:{1:00}:{2:00}" } },
            { "status.initFailed", new[] { "初始化失败", "Start-up failed", "初期化に失敗しました", "초기화에 실패했습니다" } },
            { "status.languageSaveFailed", new[] { "无法保存语言设置", "Could not save the language", "言語設定を保存できませんでした", "언어 설정을 저장할 수 없습니다" } },
            { "status.loginBusy", new[] { "正在登录…", "Logging in…", "ログイン中…", "로그인 중…" } },
            { "status.permanent", new[] { "永久", "Permanent", "無期限", "영구" } },
            { "status.rememberFailed", new[] { "已登录，但无法保存卡密", "Logged in, but the card key could not be saved", "ログインしましたが、カードキーを保存できませんでした", "로그인했지만 카드 키를 저장할 수 없습니다" } },
            { "status.saveFailed", new[] { "保存失败", "Could not save", "保存できませんでした", "저장할 수 없습니다" } },
            { "status.saved", new[] { "已保存", "Saved", "保存しました", "저장했습니다" } },
            { "status.storageFailed", new[] { "无法准备配置文件夹", "Could not prepare the configuration folder", "設定フォルダーを準備できませんでした", "설정 폴더를 준비할 수 없습니다" } },
            { "ui.apiKey", new[] { "API 密钥", "API key", "API キー", "API 키" } },
            { "ui.back", new[] { "返回", "Back", "戻る", "뒤로" } },
            { "ui.card", new[] { "卡密", "Card key", "カードキー", "카드 키" } },
            { "ui.cardPlaceholder", new[] { "请输入卡密", "Enter your card key", "カードキーを入力", "카드 키를 입력하세요" } },
            { "ui.copy", new[] { "复制", "Copy", "コピー", "복사" } },
            { "ui.currentLanguage", new[] { "当前：{0}", "Current: {0}", "現在: {0}", "현재: {0}" } },
            { "ui.device", new[] { "设备", "Device", "デバイス", "기기" } },
            { "ui.diagnosticsExport", new[] { "导出诊断", "Export diagnostics", "診断をエクスポート", "진단 내보내기" } },
            { "ui.diagnosticsFolder", new[] { "打开诊断文件夹", "Open diagnostics folder", "診断フォルダーを開く", "진단 폴더 열기" } },
            { "ui.enter", new[] { "进入", "Enter", "開始", "시작" } },
            { "ui.expiry", new[] { "到期时间", "Expires", "有効期限", "만료" } },
            { "ui.health", new[] { "测试连接", "Test connection", "接続テスト", "연결 테스트" } },
            { "ui.language", new[] { "语言", "Language", "言語", "언어" } },
            { "ui.login", new[] { "登录", "Log in", "ログイン", "로그인" } },
            { "ui.managed", new[] { "语言由管理员设置", "The language is set by your administrator", "言語は管理者が設定しています", "언어는 관리자가 설정합니다" } },
            { "ui.remaining", new[] { "剩余时间", "Remaining", "残り時間", "남은 시간" } },
            { "ui.remember", new[] { "记住卡密", "Remember card key", "カードキーを保存", "카드 키 기억" } },
            { "ui.save", new[] { "保存", "Save", "保存", "저장" } },
            { "ui.server", new[] { "服务器地址", "Server address", "サーバーアドレス", "서버 주소" } },
            { "ui.settings", new[] { "设置", "Settings", "設定", "설정" } },
            { "ui.switch", new[] { "切换卡密", "Switch card key", "カードキーを切り替え", "카드 키 전환" } },
            { "ui.system", new[] { "跟随系统", "Follow system", "システムに合わせる", "시스템 설정 따르기" } },
            { "ui.title", new[] { "MO 启动器", "MO Launcher", "MO ランチャー", "MO 런처" } }
        };

        /// <summary>
        /// Exposes the table's own key collection in dictionary enumeration order, which is not
        /// sorted; callers cannot add or remove keys through it.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Texts.Keys; } }

        /// <summary>
        /// A language that is not held reads as English, and a key that is not held as the key.
        /// </summary>
        public static string Get(string language, string key)
        {
            string[] texts;
            // The null check comes first because TryGetValue throws ArgumentNullException for a
            // null key.
            if (key == null || !Texts.TryGetValue(key, out texts))
            {
                // An unknown key comes back unchanged, so a misspelt key such as "ui.titel"
                // appears on screen as that text instead of throwing; a null key returns null.
                return key;
            }
            // A language that is not in Supported, such as "fr-FR", yields -1 here.
            int index = Array.IndexOf(LanguageCodes.Supported, language);
            // -1 selects index 1, the English column. A match is used as the index directly, so
            // Supported must not list more codes than each array has texts; a match at position 2
            // returns the third text, the Japanese one in this table.
            return texts[index < 0 ? 1 : index];
        }

        /// <summary>
        /// Looks up the text with Get and formats it under the language's culture, which decides
        /// how numbers and dates inside placeholders are written. Example: Format("en-US",
        /// "error.http", 503) gives "The server returned HTTP 503", and "status.hours" with 5, 7
        /// and 9 gives "05:07:09" in every language. A text whose placeholder index goes beyond the
        /// arguments passed makes string.Format throw FormatException.
        /// </summary>
        public static string Format(string language, string key, params object[] args)
        {
            // A language outside Supported is formatted under en-US, which matches the English
            // text Get falls back to. A supported code goes straight to GetCultureInfo, so every
            // code in Supported must be a culture name .NET recognizes, or this throws
            // CultureNotFoundException.
            string culture = Array.IndexOf(LanguageCodes.Supported, language) < 0 ? "en-US" : language;
            // A null args array, from an explicit null argument, is replaced by an empty one so
            // string.Format does not throw ArgumentNullException.
            return string.Format(CultureInfo.GetCultureInfo(culture), Get(language, key), args ?? new object[0]);
        }
    }
}
