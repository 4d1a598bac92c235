using System;
using System.IO;
using TorneLix.WindowsClient;
using Xunit;

public class I18nTests {
    static void InLanguage(string language, Action body) {
        string original = I18n.Preference;
        I18n.Select(language);
        try { body(); } finally { I18n.Select(original); }
    }

    [Fact]
    public void ResolveFollowsChoiceThenCulture() {
        Assert.Equal("ru", I18n.Resolve("ru", "en-US"));
        Assert.Equal("en", I18n.Resolve("en", "ru-RU"));
        Assert.Equal("ru", I18n.Resolve("system", "ru"));
        Assert.Equal("ru", I18n.Resolve("system", "RU-ru"));
        Assert.Equal("en", I18n.Resolve("system", "uk-UA"));
        Assert.Equal("en", I18n.Resolve("system", "rus"));
    }

    [Fact]
    public void PreferenceFileIsReadAndReplaced() {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "language.txt");
        Assert.Equal("system", I18n.ReadPreference(path));
        Assert.Throws<ArgumentException>(() => I18n.SavePreference(path, "de"));
        I18n.SavePreference(path, "ru");
        Assert.Equal("ru", I18n.ReadPreference(path));
        I18n.SavePreference(path, "en");
        Assert.Equal("en", I18n.ReadPreference(path));
        File.WriteAllText(path, "de");
        Assert.Equal("system", I18n.ReadPreference(path));
        File.WriteAllText(path, "ru" + new string(' ', 31));
        Assert.Equal("system", I18n.ReadPreference(path));
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    [Fact]
    public void SelectSetsTheLanguage() {
        InLanguage("ru", () => Assert.Equal("ru", I18n.Language));
        InLanguage("en", () => Assert.Equal("en", I18n.Language));
    }

    [Fact]
    public void ErrorTextInEnglish() {
        InLanguage("en", () => {
            Assert.Equal("Incorrect username or password.", I18n.Error(new ApiFailure("invalid_login", "Неверный логин")));
            Assert.Equal("The operation failed. Try again or open error diagnostics.", I18n.Error(new ApiFailure("unknown", "Сбой")));
            Assert.Equal("Server said no  twice", I18n.Error(new IOException(" Server said no\r\ntwice\t")));
        });
    }

    [Fact]
    public void ErrorTextInRussianIsTheMessage() {
        InLanguage("ru", () => Assert.Equal("Неверный логин", I18n.Error(new ApiFailure("invalid_login", "Неверный логин\n"))));
    }

    [Fact]
    public void PortalLinksCarryTheLanguage() {
        InLanguage("en", () => {
            Assert.Equal("https://portal.example/account?lang=en&tab=2", I18n.PortalUrl(new Uri("https://portal.example/account?lang=ru&tab=2")));
            Assert.Equal("https://portal.example/?lang=en", I18n.PortalUrl(new Uri("https://portal.example/")));
            Assert.Equal("https://example.org/?lang=ru", I18n.PortalUrl(new Uri("https://example.org/?lang=ru")));
        });
    }
}
