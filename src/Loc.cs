/*
 * Picks the UI language, Russian or English, and looks up display strings by key. Init takes the
 * language from the saved "lang" setting in AppSettings, or from the OS UI language if nothing
 * valid is saved. SetLanguage changes it, saves it and raises LanguageChanged so open views can
 * refresh their text. T returns the string for a key in the current language. F formats that
 * string with the matching culture. Init should run before the first lookup; until then Language
 * stays Russian.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KioskInstaller
{
    public static class Loc
    {
        /// <summary>
        /// Language always holds one of these two lowercase codes.
        /// </summary>
        public const string Ru = "ru";
        public const string En = "en";

        /// <summary>
        /// Russian is the default until Init or SetLanguage runs.
        /// </summary>
        public static string Language { get; private set; } = Ru;
        /// <summary>
        /// Any language other than English maps to ru-RU, so dates and numbers formatted through F
        /// always use one of these two cultures.
        /// </summary>
        public static CultureInfo Culture => string.Equals(Language, En, StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Raised only when SetLanguage actually switches language, never from Init, and on the
        /// thread that called SetLanguage.
        /// </summary>
        public static event Action LanguageChanged;

        public static void Init()
        {
            // A saved value counts only if it is exactly "en" or "ru", ignoring case. Anything
            // else, including a missing file or a null value, falls through to the OS check.
            var saved = AppSettings.Get("lang");
            if (string.Equals(saved, En, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(saved, Ru, StringComparison.OrdinalIgnoreCase))
            {
                // The saved value is lowercased so later comparisons and the stored code stay
                // canonical: a saved "EN" becomes "en".
                Language = saved.ToLowerInvariant();
                return;
            }
            // The OS choice is not saved here, so it is detected again on each start until the
            // user picks a language.
            var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Any OS UI language other than English gets Russian. A German system, for example,
            // starts in Russian.
            Language = string.Equals(os, En, StringComparison.OrdinalIgnoreCase) ? En : Ru;
        }

        public static void SetLanguage(string lang)
        {
            // Any input that is not "en" in some casing becomes Russian, so "de" or null selects
            // "ru".
            var next = string.Equals(lang, En, StringComparison.OrdinalIgnoreCase) ? En : Ru;
            // Choosing the current language does nothing: the setting is not written again and no
            // event fires.
            if (string.Equals(Language, next, StringComparison.Ordinal)) return;
            Language = next;
            // The setting is written before listeners run, so a handler that reads it back sees
            // the new value. A failed write is ignored by AppSettings, so the switch still applies
            // for this session.
            AppSettings.Set("lang", next);
            // Handlers run synchronously; an exception in one propagates back to the SetLanguage
            // caller.
            if (LanguageChanged != null) LanguageChanged();
        }

        /// <summary>
        /// Russian strings keyed by name with ordinal, case-sensitive matching. Entries with {0} or
        /// {1} are format strings for F. The size suffixes start with a space so they can follow a
        /// number directly. The filter entries use the file dialog's "label|pattern" form. Each key
        /// here needs an English twin in EnMap, because a key found in only one map shows as its
        /// raw name in the other language.
        /// </summary>
        private static readonly Dictionary<string, string> RuMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["subtitle"]        = "Установка киоска",
            ["loading"]         = "Загружаем список версий…",
            ["retry"]           = "Повторить",
            ["system"]          = "СИСТЕМА",
            ["installType"]     = "ТИП УСТАНОВКИ",
            ["modeRegular"]     = "Обычная",
            ["modeDemo"]        = "Demo",
            ["modeAndroid"]     = "Android",
            ["kioskVersion"]    = "ВЕРСИЯ КИОСКА",
            ["androidVersion"]  = "ВЕРСИЯ APK",
            ["androidHint"]     = "Сброс планшета → 6 тапов на «Привет» → сканировать QR. Киоск установится сам.",
            ["androidSaveQr"]   = "Сохранить QR",
            ["androidDownloadApk"] = "Скачать APK",
            ["androidApkSaved"] = "APK сохранён: {0}",
            ["androidApkFilter"]= "Android APK|*.apk",
            ["androidSaveApkTitle"] = "Сохранить APK",
            ["apk"]             = "APK",
            ["clearCache"]      = "Очистить кеш",
            ["clearCacheTip"]   = "Удалить скачанные установщики из временной папки",
            ["refreshVersions"] = "Обновить версии",
            ["refreshVersionsTip"] = "Заново загрузить список версий с сервера",
            ["refreshVersionsBusy"] = "Обновляем список версий…",
            ["refreshVersionsOk"] = "Список версий обновлён.",
            ["androidSaved"]    = "QR сохранён: {0}",
            ["cacheCleared"]    = "Кеш очищен: {0}, освобождено {1}",
            ["cacheEmpty"]      = "Кеш уже пуст",
            ["cacheClearFailed"]= "Не удалось очистить кеш",
            ["androidPickVersion"] = "Выберите версию APK",
            ["androidNoApk"]    = "Для этой версии нет APK в каталоге",
            ["androidNoPublicUrl"] = "Нет пути APK в манифесте — перепубликуйте APK.",
            ["androidNoChecksum"] = "В манифесте нет signatureChecksum — перепубликуйте APK через publish-apk-to-minio.ps1.",
            ["androidQrFailed"] = "Не удалось построить QR",
            ["androidRefreshLink"] = "Обновить ссылку",
            ["androidLinkValidUntil"] = "Ссылка действует до {0} (7 дней). Перед сканом нажмите «Обновить ссылку».",
            ["androidLinkRefreshed"] = "Новая ссылка готова — сканируйте QR.",
            ["androidZoomQr"]   = "QR для скана",
            ["androidZoomTip"]  = "Увеличить QR",
            ["saveDialogTitle"] = "Сохранить QR Device Owner",
            ["pngFilter"]       = "PNG|*.png",
            ["latest"]          = "последняя",
            ["frontApi"]        = "FRONT API",
            ["demoStand"]       = "Демо-стенд",
            ["demoDetails"]     = "Без iiko Front · FakeIikoPlugin",
            ["demoDetailsVer"]  = "Версия {0} · без iiko Front · FakeIikoPlugin",
            ["pickFront"]       = "Выберите версию Front API",
            ["demoUnavailable"] = "Демо-установщик пока недоступен",
            ["install"]         = "Скачать и установить",
            ["cancel"]          = "Отменить",
            ["minimize"]        = "Свернуть",
            ["close"]           = "Закрыть",
            ["notConfigured"]   = "Программа не настроена",
            ["contactSupport"]  = "Обратитесь в техническую поддержку.",
            ["noVersions"]      = "Пока нет доступных версий",
            ["tryLater"]        = "Попробуйте позже или обратитесь в техническую поддержку.",
            ["loadFailed"]      = "Не удалось получить список версий",
            ["timeout"]         = "Сервер не ответил за 20 секунд.",
            ["connecting"]      = "Подключение…",
            ["launching"]       = "Запускаем установщик…",
            ["downloadCancelled"] = "Загрузка отменена.",
            ["launchCancelled"] = "Запуск установщика отменён. Нажмите кнопку ещё раз — файл уже скачан.",
            ["cached"]          = "Файл уже скачан и проверен",
            ["of"]              = "из",
            ["perSec"]          = "/с",
            ["etaMin"]          = "ещё {0} мин {1} с",
            ["etaSec"]          = "ещё {0} с",
            ["noNetwork"]       = "Нет связи с сервером. Проверьте подключение к интернету.",
            ["badConfig"]       = "Программа настроена некорректно. Обратитесь в техническую поддержку.",
            ["unexpected"]      = "Непредвиденная ошибка. Попробуйте ещё раз.",
            ["gb"]              = " ГБ",
            ["mb"]              = " МБ",
            ["kb"]              = " КБ",
            ["b"]               = " Б",
            ["frontApiCount"]   = "Front API: {0}",
            ["catalog"]         = "Каталог версий",
            ["demoInstaller"]   = "Демо-установщик",
            ["notFound"]        = "{0}: файл не найден на сервере.",
            ["accessDenied"]    = "{0}: сервер отказал в доступе. Проверьте дату и время на компьютере.",
            ["unavailable"]     = "{0}: сервер временно недоступен (код {1}). Попробуйте позже.",
            ["demoEmpty"]       = "Демо-установщик: сервер вернул пустые данные.",
            ["checksum"]        = "Контрольная сумма не совпала — файл повреждён при загрузке. Попробуйте ещё раз.",
            ["installer"]       = "Установщик",
        };

        /// <summary>
        /// English strings under the same keys as RuMap. The placeholders must match in number and
        /// position, since callers pass the same arguments whichever language is active.
        /// </summary>
        private static readonly Dictionary<string, string> EnMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["subtitle"]        = "Self-service kiosk setup",
            ["loading"]         = "Loading version list…",
            ["retry"]           = "Retry",
            ["system"]          = "SYSTEM",
            ["installType"]     = "INSTALL TYPE",
            ["modeRegular"]     = "Standard",
            ["modeDemo"]        = "Demo",
            ["modeAndroid"]     = "Android",
            ["kioskVersion"]    = "KIOSK VERSION",
            ["androidVersion"]  = "APK VERSION",
            ["androidHint"]     = "Factory reset → tap Welcome 6 times → scan this QR. The kiosk installs itself.",
            ["androidSaveQr"]   = "Save QR",
            ["androidDownloadApk"] = "Download APK",
            ["androidApkSaved"] = "APK saved: {0}",
            ["androidApkFilter"]= "Android APK|*.apk",
            ["androidSaveApkTitle"] = "Save APK",
            ["apk"]             = "APK",
            ["clearCache"]      = "Clear cache",
            ["clearCacheTip"]   = "Delete downloaded installers from the temp folder",
            ["refreshVersions"] = "Refresh versions",
            ["refreshVersionsTip"] = "Reload the version list from the server",
            ["refreshVersionsBusy"] = "Refreshing version list…",
            ["refreshVersionsOk"] = "Version list updated.",
            ["androidSaved"]    = "QR saved: {0}",
            ["cacheCleared"]    = "Cache cleared: {0}, freed {1}",
            ["cacheEmpty"]      = "Cache is already empty",
            ["cacheClearFailed"]= "Could not clear the cache",
            ["androidPickVersion"] = "Select an APK version",
            ["androidNoApk"]    = "No APK in the catalog for this version",
            ["androidNoPublicUrl"] = "APK path is missing in the manifest — republish the APK.",
            ["androidNoChecksum"] = "manifest is missing signatureChecksum — republish the APK with publish-apk-to-minio.ps1.",
            ["androidQrFailed"] = "Could not build the QR code",
            ["androidRefreshLink"] = "Refresh link",
            ["androidLinkValidUntil"] = "Link valid until {0} (7 days). Tap Refresh before scanning.",
            ["androidLinkRefreshed"] = "New link ready — scan the QR.",
            ["androidZoomQr"]   = "QR for scanning",
            ["androidZoomTip"]  = "Enlarge QR",
            ["saveDialogTitle"] = "Save Device Owner QR",
            ["pngFilter"]       = "PNG|*.png",
            ["latest"]          = "latest",
            ["frontApi"]        = "FRONT API",
            ["demoStand"]       = "Demo stand",
            ["demoDetails"]     = "No iiko Front · FakeIikoPlugin",
            ["demoDetailsVer"]  = "Version {0} · no iiko Front · FakeIikoPlugin",
            ["pickFront"]       = "Select a Front API version",
            ["demoUnavailable"] = "Demo installer is not available yet",
            ["install"]         = "Download and install",
            ["cancel"]          = "Cancel",
            ["minimize"]        = "Minimize",
            ["close"]           = "Close",
            ["notConfigured"]   = "App is not configured",
            ["contactSupport"]  = "Please contact technical support.",
            ["noVersions"]      = "No versions available yet",
            ["tryLater"]        = "Try again later or contact technical support.",
            ["loadFailed"]      = "Could not load version list",
            ["timeout"]         = "The server did not respond within 20 seconds.",
            ["connecting"]      = "Connecting…",
            ["launching"]       = "Starting installer…",
            ["downloadCancelled"] = "Download cancelled.",
            ["launchCancelled"] = "Installer launch cancelled. Click again — the file is already downloaded.",
            ["cached"]          = "File already downloaded and verified",
            ["of"]              = "of",
            ["perSec"]          = "/s",
            ["etaMin"]          = "{0} min {1} s left",
            ["etaSec"]          = "{0} s left",
            ["noNetwork"]       = "No connection to the server. Check your internet connection.",
            ["badConfig"]       = "App is misconfigured. Please contact technical support.",
            ["unexpected"]      = "Unexpected error. Please try again.",
            ["gb"]              = " GB",
            ["mb"]              = " MB",
            ["kb"]              = " KB",
            ["b"]               = " B",
            ["frontApiCount"]   = "Front API: {0}",
            ["catalog"]         = "Version catalog",
            ["demoInstaller"]   = "Demo installer",
            ["notFound"]        = "{0}: file not found on the server.",
            ["accessDenied"]    = "{0}: access denied. Check the date and time on this computer.",
            ["unavailable"]     = "{0}: server temporarily unavailable (code {1}). Try again later.",
            ["demoEmpty"]       = "Demo installer: server returned empty data.",
            ["checksum"]        = "Checksum mismatch — the file was corrupted during download. Try again.",
            ["installer"]       = "Installer",
        };

        public static string T(string key)
        {
            // Language is always stored lowercase, but the check ignores case anyway. Any value
            // other than English uses the Russian map.
            var dict = string.Equals(Language, En, StringComparison.OrdinalIgnoreCase) ? EnMap : RuMap;
            string value;
            // An unknown key returns the key itself, so T("nosuch") gives "nosuch". A mistyped key
            // shows up as visible raw text instead of throwing.
            return dict.TryGetValue(key, out value) ? value : key;
        }

        public static string F(string key, params object[] args)
        {
            // Formatting uses Culture, so a number argument such as 1.5 appears as "1.5" in
            // English and "1,5" in Russian. Passing fewer arguments than the string's placeholders
            // makes string.Format throw FormatException. An unknown key becomes the format string
            // itself.
            return string.Format(Culture, T(key), args);
        }
    }
}
