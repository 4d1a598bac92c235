/*
 * Builds the list of connection countries, filters and ranks it for search, draws country flags,
 * and paints a button showing the chosen country. CountryFlags reads its catalog once into a
 * shared static list, which always begins with AUTO and gains JP, US and DE if they are missing;
 * Find, Filter and Paint all work from that list. Flag images load lazily into a static cache
 * keyed by code. CountryButton maps AUTO to JP before it looks up a name or paints a flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TorneLix.WindowsClient {
	internal sealed class CountryChoice {
		internal string Code; internal string Russian; internal string English;
		/// <summary>
		/// Only AUTO and JP count as available, so ToString marks every other entry as unavailable.
		/// </summary>
		internal bool Available { get { return Code == "AUTO" || Code == "JP"; } }
		internal string Name { get { return I18n.Text(Russian, English); } }
		internal CountryChoice(string code,string ru,string en) { Code = code; Russian = ru; English = en; }
		public override string ToString() { return Name + (Available ? "" : I18n.Text(" — недоступно", " — unavailable")); }
	}
	internal static class CountryFlags {
		static readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
		static readonly List<CountryChoice> all = LoadCountries();
		static List<CountryChoice> LoadCountries() {
			List<CountryChoice> result = new List<CountryChoice>{new CountryChoice("AUTO","Автоматически","Automatic")};
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "flags", "countries.txt");
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
					string[] parts = line.Split('|');
					// A line needs exactly three fields and a two-letter uppercase code, so
					// "FR|Франция|France" is added while "fr|…" or a four-field line is skipped;
					// duplicate codes from the file are kept.
					if (parts.Length==3 && ValidCode(parts[0])) result.Add(new CountryChoice(parts[0],parts[0]=="US"?"США":parts[1],parts[2]));
				}
			// Keep the client usable if the optional flag catalog is absent.
			CountryChoice[] fallback = {new CountryChoice("JP","Япония","Japan"),new CountryChoice("US","США","United States"),new CountryChoice("DE","Германия","Germany")};
			// File entries win, and the fallback adds only the codes the file lacked.
			foreach (CountryChoice item in fallback) if (!result.Exists(c=>c.Code==item.Code)) result.Add(item);
			return result;
		}
		static bool ValidCode(string c) { return c != null && c.Length==2 && c[0] >= 'A' && c[0] <= 'Z' && c[1] >= 'A' && c[1] <= 'Z'; }
		internal static IList<CountryChoice> All { get { return all.AsReadOnly(); } }
		/// <summary>
		/// JP is always in the list because of the fallback, so unknown codes resolve to JP rather
		/// than null.
		/// </summary>
		internal static CountryChoice Find(string code) { var result = all.Find(c=>c.Code==code); return result ?? all.Find(c=>c.Code=="JP"); }
		// Matching countries are ranked: preferred countries first,
		// then an alphabetical tie-break.
		internal static List<CountryChoice> Filter(string query) {
			string q = (query ?? "").Trim();
			// An empty query matches every entry. Russian names compare with current-culture
			// rules, while English names and codes compare ordinally, ignoring case.
			List<CountryChoice> matches = all.FindAll(c=>q.Length == 0 || c.Russian.IndexOf(q,StringComparison.CurrentCultureIgnoreCase) >= 0
				|| c.English.IndexOf(q,StringComparison.OrdinalIgnoreCase) >= 0 || c.Code.IndexOf(q,StringComparison.OrdinalIgnoreCase) >= 0);
			// Entries sort by position in the preferred list, for example AUTO 0, JP 1, RU 39.
			// Entries with the same rank, including every unlisted code at 1000, fall back to
			// display-name order.
			matches.Sort((a,b)=>Rank(a.Code).CompareTo(Rank(b.Code))==0 ? string.Compare(a.Name,b.Name,StringComparison.CurrentCultureIgnoreCase) : Rank(a.Code).CompareTo(Rank(b.Code)));
			return matches;
		}
		static readonly string[] preferred = {"AUTO","JP","US","DE","AE","ES","DK","NL","GB","FR","SG","CA","CH","SE","FI","NO","AU","HK","KR","PL","TR","IT","AT","CZ","BE","IE","IN","BR","ID","TH","PT","RO","HU","MX","NZ","KZ","AM","GE","RS","RU"};
		static int Rank(string c) { int i = Array.IndexOf(preferred,c); return i >= 0 ? i : 1000; }
		internal static void Paint(Graphics g, string code, Rectangle bounds) {
			if (code == "AUTO") {
				using (SolidBrush fill = new SolidBrush(Color.FromArgb(24,65,56)))
				using (GraphicsPath path = PremiumSurface.Rounded(bounds,10)) g.FillPath(fill,path);
				// The globe is inset from the tile. For 36×27 bounds the inset is max(3,7)
				// horizontally and max(3,4) vertically, which leaves a 22×19 ellipse.
				Rectangle r = bounds; r.Inflate(-Math.Max(3,bounds.Width/5),-Math.Max(3,bounds.Height/6));
				using (Pen p=new Pen(Color.FromArgb(50,220,168),1.5f)) { g.DrawEllipse(p,r); g.DrawEllipse(p,r.Left+r.Width/4,r.Top,r.Width/2,r.Height); g.DrawLine(p,r.Left,r.Top+r.Height/2,r.Right,r.Top+r.Height/2); }
				return;
			}
			Image image;
			if (!images.TryGetValue(code,out image)) {
				// An invalid code gets an empty path, which fails the existence check below.
				string path = ValidCode(code) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "flags", code.ToLowerInvariant()+".png") : "";
				// Copying into a new Bitmap lets the file handle close, because Image.FromFile
				// keeps the file locked. A missing file is cached as null, so the disk is checked
				// only once per code.
				if (File.Exists(path)) using (Image f=Image.FromFile(path)) image=new Bitmap(f); images[code]=image;
			}
			// Saving and restoring the state keeps the clip and interpolation mode from leaking
			// into the caller's drawing.
			GraphicsState saved = g.Save();
			using (GraphicsPath path = PremiumSurface.Rounded(bounds,8)) {
				g.SetClip(path); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				if (image != null) g.DrawImage(image,bounds);
				else { g.FillRectangle(Brushes.DimGray,bounds); using (Font f=new Font("Segoe UI",9f,FontStyle.Bold)) TextRenderer.DrawText(g,code,f,bounds,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter); }
			}
			g.Restore(saved);
		}
	}
	internal sealed class CountryButton : Button {
		internal string CountryCode = "JP"; internal bool Expanded; bool hover;
		/// <summary>
		/// AUTO is shown and painted as Japan.
		/// </summary>
		internal string ResolvedCountryCode { get { return CountryCode=="AUTO"?"JP":CountryCode; } }
		internal string Caption { get { return CountryFlags.Find(ResolvedCountryCode).Name + (CountryCode=="AUTO"?I18n.Text(" (авто)"," (auto)"):""); } }
		internal CountryButton() {
			FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = Theme.Bg; ForeColor = Theme.Text; Cursor = Cursors.Hand;
			AccessibleName = I18n.Text("Страна подключения","Connection country");
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true);
		}
		/// <summary>
		/// The hover flag only changes the border colour, so each change forces a repaint.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
			Rectangle rect = new Rectangle(1,1,Width-3,Height-3);
			using (GraphicsPath path = PremiumSurface.Rounded(rect,18)) {
				using (LinearGradientBrush fill = new LinearGradientBrush(rect,Color.FromArgb(26,32,37),Color.FromArgb(15,19,23),100f)) g.FillPath(fill,path);
				using (Pen border = new Pen(Expanded || hover ? Color.FromArgb(54,140,113) : Color.FromArgb(57,73,76))) g.DrawPath(border,path);
			}
			// The flag keeps a 4:3 shape with its height capped at 27. A 56-pixel-high button
			// gives a 27×36 flag at top 14; a 40-pixel-high button gives 22×29 at top 9.
			int flagH = Math.Min(27,Height-18); int flagW = flagH*4/3; Rectangle flag = new Rectangle(17,(Height-flagH)/2,flagW,flagH);
			CountryFlags.Paint(g,ResolvedCountryCode,flag);
			// The text box ends 37 pixels from the right edge, which leaves room for the chevron
			// centred at Width−25.
			using (Font f=new Font("Segoe UI",11f,FontStyle.Bold)) TextRenderer.DrawText(g,Caption,f,new Rectangle(flag.Right+14,0,Width-flag.Right-51,Height),Enabled?Theme.Text:Theme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);
			// dir flips the chevron: its middle point sits lower when collapsed, so it points
			// down, and points up when expanded.
			using (Pen arrow=new Pen(Theme.Text,1.6f)) { float rx=Width-25,ry=Height/2f,dir=Expanded?-1:1; g.DrawLines(arrow,new[]{new PointF(rx-5,ry-2*dir),new PointF(rx,ry+3*dir),new PointF(rx+5,ry-2*dir)}); }
			if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g,new Rectangle(7,7,Width-14,Height-14),Theme.Text,Theme.Card);
		}
	}
}
