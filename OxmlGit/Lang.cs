/*
 * Maps each message key to an English and a Japanese text. The flat Table holds triples of key,
 * English and Japanese. Build folds these once, when the class is first used, into a dictionary
 * from each key to a two-element array. T looks a key up, takes index 1 when the current UI
 * culture's two-letter language name is "ja" and index 0 otherwise, and fills placeholders with
 * string.Format. The culture is read on every call rather than when the dictionary is built, so a
 * change of CurrentUICulture at run time takes effect on the next call.
 */
using System.Collections.Generic;
using System.Globalization;

namespace OxmlGit
{
    /// <summary>
    /// Every text a user sees, in English and Japanese. Japanese is chosen when the current UI
    /// culture is Japanese, English otherwise; the arguments fill {0}, {1}... in order.
    /// </summary>
    public static class Lang
    {
        // key, English, Japanese
        private static readonly string[] Table =
        {
            "app.name", "DocSnap", "DocSnap",
            "app.deleteConfirmTitle", "Delete version", "版の削除",
            "app.licenseTitle", "DocSnap licence", "DocSnap ライセンス",
            "app.supportTitle", "DocSnap support", "DocSnap サポート",
            "tab.docsnap", "DocSnap", "DocSnap",
            "group.version", "Versions", "版管理",
            "btn.save", "Save version", "版を保存",
            "btn.restore", "Restore version", "版を復元",
            "btn.delete", "Delete version", "版を削除",
            "btn.support", "Support", "サポート",
            "btn.license", "Licence...", "ライセンス...",
            "btn.close", "Close", "閉じる",
            "btn.ok", "OK", "OK",
            "btn.cancel", "Cancel", "キャンセル",
            "list.time", "Time", "日時",
            "list.comment", "Comment", "コメント",
            "list.user", "User", "ユーザー",
            "dialog.comment", "Comment for this version:", "この版のコメント:",
            "dialog.checkout", "Check out: start a new history from this version", "チェックアウト: この版から新しい履歴を始める",
            "dialog.licenseKey", "Licence key:", "ライセンスキー:",
            "mode.binary", "binary (saved file)", "バイナリ (保存済みファイル)",
            "mode.text", "text", "テキスト",
            "mode.xml", "XML", "XML",
            "save.noDocument", "No document is open, so no version can be saved.", "文書が開かれていないため、版を保存できません。",
            "save.trial", "Without a licence, {0} more version(s) of this document can be saved.", "ライセンスなしでは、この文書にあと {0} 版を保存できます。",
            "save.licenseInvalid", "This document already holds the 3 versions allowed without a valid licence ({0}).", "この文書には有効なライセンスなしで保存できる 3 版がすでにあります ({0})。",
            "save.completed", "Version saved: {0}", "版を保存しました: {0}",
            "save.failed", "The version could not be saved: {0}", "版を保存できませんでした: {0}",
            "restore.noDocument", "No document is open, so there is nothing to restore.", "文書が開かれていないため、復元できません。",
            "restore.noVersions", "This document has no saved versions to restore.", "この文書には復元できる版がありません。",
            "restore.checkoutPrefix", "Check out: ", "チェックアウト: ",
            "restore.confirm", "{0}Restore the version of {1} ({2}) in {3} mode?", "{0}{1} の版 ({2}) を{3}モードで復元しますか?",
            "restore.unsavedWarning", "The document has unsaved changes, which will be lost.", "文書に未保存の変更があります。変更は失われます。",
            "restore.completed", "The version was restored and verified.", "版を復元し、内容を確認しました。",
            "restore.verifyFailed", "The restored document does not match the version: {0}", "復元した文書が版と一致しません: {0}",
            "restore.failed", "The version could not be restored: {0}", "版を復元できませんでした: {0}",
            "delete.noDocument", "No document is open, so there is nothing to delete.", "文書が開かれていないため、削除できません。",
            "delete.noVersions", "This document has no saved versions.", "この文書には保存された版がありません。",
            "delete.confirm", "Delete the version of {0} ({1})?", "{0} の版 ({1}) を削除しますか?",
            "delete.completed", "The version of {0} was deleted.", "{0} の版を削除しました。",
            "delete.failed", "The version could not be deleted: {0}", "版を削除できませんでした: {0}",
            "support.title", "Support", "サポート",
            "support.company", "Vendor: vendor.example", "提供元: vendor.example",
            "support.contact", "Contact: info@vendor.example", "お問い合わせ: info@vendor.example",
            "support.web", "Web: https://vendor.example", "Web: https://vendor.example",
            "support.licenseState", "Licence state", "ライセンスの状態",
            "mailto.subject", "DocSnap enquiry", "DocSnap お問い合わせ",
            "license.valid", "Licence: valid", "ライセンス: 有効",
            "license.invalid", "Licence: not valid (trial)", "ライセンス: 無効 (試用版)",
            "license.verifySuccess", "The licence key is valid. {0}", "ライセンスキーは有効です。{0}",
            "license.verifyFailed", "The licence key is not valid: {0}", "ライセンスキーが無効です: {0}",
            "license.verifyError", "The licence key could not be checked: {0}", "ライセンスキーを確認できませんでした: {0}",
            "license.noKey", "no licence key is stored", "ライセンスキーが登録されていません",
            "license.badFormat", "the key is not two base64 parts joined by a dot", "キーの形式が正しくありません",
            "license.badSignature", "the key's signature does not verify", "キーの署名を確認できません",
            "license.licensedTo", "Licensed to {0}.", "使用者: {0}",
            "file.name", "{0} ({1})", "{0} ({1})",
            "err.writeFailed", "The version history could not be written.", "版の履歴を書き込めませんでした。",
            "err.binNoSave", "the document is not saved as a file: {0}", "文書がファイルとして保存されていません: {0}",
            "err.versionNotFound", "No version of {0} was found.", "{0} の版が見つかりません。",
            "err.versionNoContent", "The version of {0} holds no content to restore.", "{0} の版には復元できる内容がありません。",
            "err.hashMismatch", "the text differs (stored {0}..., now {1}...)", "テキストが異なります (保存時 {0}...、現在 {1}...)",
            "err.binHashMismatch", "the text of the restored file differs (stored {0}..., now {1}...)", "復元したファイルのテキストが異なります (保存時 {0}...、現在 {1}...)",
            "err.paraMismatch", "the paragraph count differs (stored {0}, now {1})", "段落数が異なります (保存時 {0}、現在 {1})",
            "err.binImageMismatch", "the images differ (stored {0} inline and {1} floating, now {2} and {3})", "画像の数が異なります (保存時 インライン {0}・浮動 {1}、現在 {2}・{3})",
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below Table; placed
        /// above it, Build would read a Table that is still null.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = Build();

        /// <summary>
        /// Table's length must stay a multiple of three, or Table[i + 2] runs past the end on the
        /// last, partial entry.
        /// </summary>
        private static Dictionary<string, string[]> Build()
        {
            var texts = new Dictionary<string, string[]>();
            // The entry "btn.ok", "OK", "OK" becomes Texts["btn.ok"] = { "OK", "OK" }. A key
            // listed twice keeps its last triple, because the indexer overwrites where Add would
            // throw.
            for (int i = 0; i < Table.Length; i += 3) texts[Table[i]] = new[] { Table[i + 1], Table[i + 2] };
            return texts;
        }

        /// <summary>The text for the key in the current UI language; an unknown key comes back as itself.</summary>
        public static string T(string key, params object[] args)
        {
            // An unknown key is returned as it is, and its arguments are ignored: T("no.such", 5)
            // gives "no.such". A null key makes TryGetValue throw ArgumentNullException.
            if (!Texts.TryGetValue(key, out var texts)) return key;
            // "ja-JP" and plain "ja" both give "ja" and so index 1. Every other culture, the
            // invariant culture included, gets the English text at index 0.
            string text = texts[CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? 1 : 0];
            // With no arguments the text comes back untouched, so T("save.completed") keeps a
            // literal "{0}". With arguments, T("save.completed", "v1") gives "Version saved: v1".
            // Passing fewer arguments than the text has placeholders makes string.Format throw
            // FormatException; "restore.confirm", for example, needs four.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
