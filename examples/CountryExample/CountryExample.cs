using System;
using System.Drawing;
using System.Windows.Forms;
using TorneLix.WindowsClient;

// Shows a CountryButton for the code given first (default AUTO) and the countries that
// CountryFlags.Filter finds for the query given second (default empty).
internal static class CountryExample {
	[STAThread]
	static void Main(string[] args) {
		Application.EnableVisualStyles();
		Form form = new Form { Text = "TORNELIX", BackColor = Theme.Bg, ForeColor = Theme.Text, ClientSize = new Size(360,420) };
		CountryButton button = new CountryButton { CountryCode = args.Length > 0 ? args[0] : "AUTO", Bounds = new Rectangle(12,12,336,48) };
		ListBox list = new ListBox { BackColor = Theme.Bg, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Bounds = new Rectangle(12,72,336,336) };
		list.Items.AddRange(CountryFlags.Filter(args.Length > 1 ? args[1] : "").ToArray());
		form.Controls.Add(button); form.Controls.Add(list);
		Application.Run(form);
	}
}
