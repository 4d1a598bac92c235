using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TorneLix.WindowsClient;
using Xunit;

public class CountryTests {
    [Fact]
    public void CatalogueHoldsAutoThenEachCountryOnce() {
        Assert.Equal("AUTO", CountryFlags.All[0].Code);
        Assert.Equal(40, CountryFlags.All.Count);
        Assert.Equal(40, CountryFlags.All.Select(c => c.Code).Distinct().Count());
        Assert.Equal("Germany", CountryFlags.Find("DE").English);
        Assert.Equal("JP", CountryFlags.Find("XX").Code);
        Assert.Equal("JP", CountryFlags.Find(null).Code);
    }

    [Fact]
    public void FilterMatchesNamesAndCodeAndRanksPreferredFirst() {
        Assert.Contains(CountryFlags.Find("DE"), CountryFlags.Filter("Герм"));
        Assert.Contains(CountryFlags.Find("DE"), CountryFlags.Filter("GERM"));
        Assert.Equal(new[] { "NZ" }, CountryFlags.Filter(" nz ").Select(c => c.Code));
        List<string> codes = CountryFlags.Filter("  ").Select(c => c.Code).ToList();
        Assert.Equal(40, codes.Count);
        // Rank wins over the name: United States before Germany, Germany before the United Kingdom.
        Assert.True(codes.IndexOf("US") < codes.IndexOf("DE") && codes.IndexOf("DE") < codes.IndexOf("GB"));
    }

    [Fact]
    public void ButtonNamesAutoAsJapanAndDraws() {
        var button = new CountryButton { CountryCode = "AUTO", Size = new Size(300, 48) };
        Assert.Equal(CountryFlags.Find("JP").Name + I18n.Text(" (авто)", " (auto)"), button.Caption);
        using (var bitmap = new Bitmap(300, 48)) {
            button.DrawToBitmap(bitmap, new Rectangle(0, 0, 300, 48));
            button.CountryCode = "ZZ";
            button.DrawToBitmap(bitmap, new Rectangle(0, 0, 300, 48));
            // A code with no flag file is drawn as its code on grey.
            Assert.Equal(Color.DimGray.ToArgb(), bitmap.GetPixel(20, 24).ToArgb());
            using (Graphics g = Graphics.FromImage(bitmap)) CountryFlags.Paint(g, "AUTO", new Rectangle(0, 0, 36, 27));
            Assert.Equal(Color.FromArgb(24, 65, 56).ToArgb(), bitmap.GetPixel(18, 2).ToArgb());
        }
        button.Dispose();
    }
}
