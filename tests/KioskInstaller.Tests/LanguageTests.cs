using System;
using Xunit;

namespace KioskInstaller.Tests
{
    [Collection("Cache and language")]
    public class LanguageTests
    {
        [Fact]
        public void SetLanguageSwitchesTextsAndInitReadsTheChoiceBack()
        {
            var saved = AppSettings.Get("lang");
            var changed = 0;
            Action count = () => changed++;
            try
            {
                AppSettings.Set("lang", Loc.Ru);
                Loc.Init();
                Assert.Equal("Повторить", Loc.T("retry"));

                Loc.LanguageChanged += count;
                Loc.SetLanguage("en");
                Assert.Equal("Retry", Loc.T("retry"));
                Assert.Equal(1, changed);

                Loc.SetLanguage("ru");
                AppSettings.Set("lang", Loc.En);
                Loc.Init();
                Assert.Equal("Retry", Loc.T("retry"));
            }
            finally
            {
                Loc.LanguageChanged -= count;
                AppSettings.Set("lang", saved);
                Loc.Init();
            }
        }
    }
}
