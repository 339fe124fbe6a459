// Test helper: draws postal barcodes as bitmaps (Postnet can carry a wrong check digit), built from the published specifications
// (USPS Publication 25 / USPS-B-3200, Royal Mail CBC, Australia Post Customer Barcoding).
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Obralio.Bars.Tests {
	internal static class PostalSymbols {
		// Geometry in pixels: bar n starts at x = Quiet + n * Pitch; heights are measured from y = Quiet.
		internal const int Quiet = 20, BarWidth = 3, Pitch = 6, FullHeight = 40;
		internal const int HalfHeight = 16;                   // POSTNET/PLANET short bar (0.050" of 0.125")
		internal const int TrackerTop = 13, TrackerHeight = 14; // 4-state tracker band; ascenders/descenders are 27

		// Pattern letters: F full, H half (bottom aligned), A ascender, D descender, T tracker.
		internal static Bitmap Draw(string bars) {
			// The width ends BarWidth after the last bar's start. For example, 52 POSTNET bars
			// give 40 + 51 * 6 + 3 = 349 px.
			var bmp = new Bitmap(2 * Quiet + (bars.Length - 1) * Pitch + BarWidth, 2 * Quiet + FullHeight, PixelFormat.Format24bppRgb);
			using (var g = Graphics.FromImage(bmp)) {
				g.Clear(Color.White);
				for (int i = 0; i < bars.Length; i++) {
					int top = 0, bottom = FullHeight;
					switch (bars[i]) {
						case 'F': break;
						// Half bars sit on the bottom edge, rows 24 to 39 of the 40.
						case 'H': top = FullHeight - HalfHeight; break;
						// Ascenders run from the top to the tracker's bottom (27 px). Descenders
						// run from the tracker's top to the bottom (40 - 13 = 27 px).
						case 'A': bottom = TrackerTop + TrackerHeight; break;
						case 'D': top = TrackerTop; break;
						case 'T': top = TrackerTop; bottom = TrackerTop + TrackerHeight; break;
						default: throw new ArgumentException("bar state " + bars[i]);
					}
					g.FillRectangle(Brushes.Black, Quiet + i * Pitch, Quiet + top, BarWidth, bottom - top);
				}
			}
			return bmp;
		}

		static void Digits(string s, string what) {
			foreach (char c in s) if (c < '0' || c > '9') throw new ArgumentException(what + " must be digits");
		}

		// ---- POSTNET / PLANET: 5 bars a digit, weights 7-4-2-1-0, two of five bars full (PLANET: two short).
		static readonly string[] TwoOfFive = { "11000", "00011", "00101", "00110", "01001", "01010", "01100", "10001", "10010", "10100" };

		internal static int Mod10Check(string digits) {
			int sum = 0;
			foreach (char c in digits) sum += c - '0';
			// For example, 123456789 sums to 45, so the check is 5. A sum that is a multiple of 10
			// gives 0, not 10.
			return (10 - sum % 10) % 10;
		}

		internal static string HeightPattern(string digits, bool planet, bool wrongCheck = false) {
			Digits(digits, "data");
			// wrongCheck shifts the check by one, wrapping 9 to 0, so the symbol always fails its
			// check.
			int check = (Mod10Check(digits) + (wrongCheck ? 1 : 0)) % 10;
			var sb = new StringBuilder("F");   // frame bar
			foreach (char c in digits + (char)('0' + check))
				foreach (char b in TwoOfFive[c - '0']) sb.Append((b == '1') != planet ? 'F' : 'H');
			return sb.Append('F').ToString();
		}

		internal static Bitmap Postnet(string digits, bool wrongCheck = false) => Draw(HeightPattern(digits, false, wrongCheck));
		internal static Bitmap Planet(string digits) => Draw(HeightPattern(digits, true));

		// ---- RM4SCC: char = 6 * row + col over "0-9A-Z"; the row picks 2 of 4 ascenders, the column 2 of 4 descenders.
		const string RmChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		static readonly string[] TwoOfFour = { "0011", "0101", "0110", "1001", "1010", "1100" }; // values 1..6 (weights 4-2-1-0)

		internal static char Rm4sccCheck(string text) {
			int top = 0, bottom = 0;
			foreach (char c in text.ToUpperInvariant()) {
				int k = RmChars.IndexOf(c);
				if (k < 0) throw new ArgumentException("RM4SCC takes 0-9 and A-Z");
				top += k / 6 + 1; bottom += k % 6 + 1;
			}
			// (sum + 5) % 6 maps a multiple of 6 to 5, the last row or column. For example, a sum
			// of 6 gives 11 % 6 = 5.
			return RmChars[(top + 5) % 6 * 6 + (bottom + 5) % 6]; // remainder 0 counts as 6
		}

		internal static string Rm4sccPattern(string text) {
			text = text.ToUpperInvariant();
			int check = RmChars.IndexOf(Rm4sccCheck(text));
			var sb = new StringBuilder("A");                        // start bar
			foreach (char c in text + RmChars[check]) {
				int k = RmChars.IndexOf(c);
				for (int i = 0; i < 4; i++) sb.Append(State(TwoOfFour[k / 6][i] == '1', TwoOfFour[k % 6][i] == '1'));
			}
			return sb.Append('F').ToString();                       // stop bar
		}

		internal static Bitmap Rm4scc(string text) => Draw(Rm4sccPattern(text));

		static char State(bool asc, bool desc) => asc ? (desc ? 'F' : 'A') : (desc ? 'D' : 'T');

		// ---- Australia Post standard customer barcode (37 bars). Bar values 0=F 1=A 2=D 3=T.
		// N table: digit d -> bars (d / 3, d % 3), i.e. 00 01 02 10 11 12 20 21 22 30.
		internal static string AustraliaPostPattern(string fcc, string dpid) {
			if (fcc.Length != 2 || dpid.Length != 8) throw new ArgumentException("FCC is 2 digits, DPID 8 digits");
			Digits(fcc + dpid, "FCC and DPID");
			var v = new int[33];
			int n = 0;
			// Each digit becomes two bars valued 0 to 2, so 10 digits give 20 bars.
			foreach (char c in fcc + dpid) { v[n++] = (c - '0') / 3; v[n++] = (c - '0') % 3; }
			v[n++] = 3;                                              // filler bar up to 21 bars = 7 symbols
			var msg = new int[7];
			// Three bars of 0 to 3 make one GF(64) symbol, the first weighted 16 and the second 4.
			for (int i = 0; i < 7; i++) msg[i] = v[3 * i] * 16 + v[3 * i + 1] * 4 + v[3 * i + 2];
			// Each parity symbol splits back into three bars. That gives 21 + 12 = 33 bars, and 2
			// start plus 2 stop bars make 37.
			foreach (int p in AusParity(msg)) { v[n++] = p >> 4; v[n++] = (p >> 2) & 3; v[n++] = p & 3; }
			var sb = new StringBuilder("AT");                        // start bars "13"
			for (int i = 0; i < n; i++) sb.Append("FADT"[v[i]]);
			return sb.Append("AT").ToString();                       // stop bars "13"
		}

		// Reed-Solomon over GF(64), primitive x^6 + x + 1, g(x) = (x - a^1)...(x - a^checks); Australia Post's four
		// give x^4 + 30x^3 + 29x^2 + 17x + 48 (the spec lists it low to high as 48 17 29 30 1). Parity is sent highest degree first.
		internal static int[] AusParity(int[] msg, int checks = 4) {
			int[] exp = new int[63], log = new int[64];
			// Past 63, the value is reduced by 0x43, which is x^6 + x + 1. log[0] is never set,
			// and mul never reads it because it returns 0 first.
			for (int i = 0, x = 1; i < 63; i++) { exp[i] = x; log[x] = i; x <<= 1; if (x > 63) x ^= 0x43; }
			Func<int, int, int> mul = (a, b) => a == 0 || b == 0 ? 0 : exp[(log[a] + log[b]) % 63];
			int[] gen = { 1 }, r = new int[checks];
			for (int k = 1; k <= checks; k++)
				gen = gen.Concat(new[] { 0 }).Select((c, i) => c ^ (i > 0 ? mul(gen[i - 1], exp[k]) : 0)).ToArray();
			foreach (int m in msg) {
				// This is LFSR division: the remainder shifts one place per message symbol, fed
				// back through the generator's lower coefficients.
				int f = m ^ r[0];
				for (int j = 0; j < checks - 1; j++) r[j] = r[j + 1] ^ mul(f, gen[j + 1]);
				r[checks - 1] = mul(f, gen[checks]);
			}
			return r;
		}

		internal static Bitmap AustraliaPost(string fcc, string dpid) => Draw(AustraliaPostPattern(fcc, dpid));

		// ---- Intelligent Mail (USPS-B-3200): 65 bars, 10 characters A..J of 13 bits.
		// Table 22: per bar, descender char/bit then ascender char/bit.
		const string BarMap =
			"H2E3 B10A0 J12C8 F5G11 I9D1 A1F12 C5B8 E4J11 G3I10 D9H6 F11B4 I5C12 J10A2 H1G7 D6E9 A3I6 G4C7 B1J9 H10F2 " +
			"E0D8 G2A4 I11B0 J8D12 C6H7 F1E10 B12G9 H3I0 F8J7 E6C10 D4A5 I4F7 H11B9 G0J6 A6E8 C1D2 F9I12 E11G1 J5H4 " +
			"D3B2 A7C0 B3E1 G10D5 I7J4 C11F6 A8H12 E2I1 F10D0 J3A9 G5C4 H8B7 F0E5 C3A10 G12J2 D11B6 I8H9 F4A11 B5C2 " +
			"J1E12 I3G6 H0D7 E7H5 A12B11 C9J0 G8F3 D10I2";

		static int[] table5, table2;

		// The N-of-13 tables as the spec builds them: pairs (x, reverse(x)) from the low end, palindromes from the high end.
		static int[] NOf13(int n, int length) {
			var t = new int[length];
			int lo = 0, hi = length - 1;
			for (int c = 0; c < 8192; c++) {
				int bits = 0, rev = 0;
				for (int i = 0; i < 13; i++) { bits += (c >> i) & 1; rev |= ((c >> i) & 1) << (12 - i); }
				// rev < c skips a value whose reverse came earlier, so each pair is stored only
				// once.
				if (bits != n || rev < c) continue;
				// Pairs fill from index 0 and palindromes from the end. The 5-of-13 table has 1287
				// entries and the 2-of-13 table 78.
				if (rev == c) t[hi--] = c; else { t[lo++] = c; t[lo++] = rev; }
			}
			return t;
		}

		static void MulAdd(byte[] v, int mul, long add) {
			// Big-endian multiply-add: the carry moves from the last byte toward byte 0.
			for (int i = v.Length - 1; i >= 0; i--) { long t = v[i] * (long)mul + add; v[i] = (byte)t; add = t >> 8; }
		}

		static int DivMod(byte[] v, int div) {
			int rem = 0;
			// Long division from the most significant byte. The quotient is left in v and the
			// remainder returned.
			for (int i = 0; i < v.Length; i++) { int t = rem * 256 + v[i]; v[i] = (byte)(t / div); rem = t % div; }
			return rem;
		}

		// 11-bit CRC, generator 0x0F35, preset 0x7FF, over the 102 low bits of the 13-byte value.
		internal static int ImbCrc(byte[] v) {
			int fcs = 0x7FF;
			for (int i = 0; i < 13; i++) {
				// Byte 0 gives only its low 6 bits: bit 5 is shifted to 0x400 and the loop starts
				// at b = 2. That makes 6 + 12 * 8 = 102 bits.
				int data = v[i] << (i == 0 ? 5 : 3);
				for (int b = i == 0 ? 2 : 0; b < 8; b++, data <<= 1)
					fcs = (((fcs ^ data) & 0x400) != 0 ? (fcs << 1) ^ 0x0F35 : fcs << 1) & 0x7FF;
			}
			return fcs;
		}

		internal static string IntelligentMailPattern(string tracking, string routing) {
			routing = routing ?? "";
			if (tracking.Length != 20 || tracking[1] > '4') throw new ArgumentException("tracking: 20 digits, second digit 0-4");
			if (routing.Length != 0 && routing.Length != 5 && routing.Length != 9 && routing.Length != 11)
				throw new ArgumentException("routing: 0, 5, 9 or 11 digits");
			Digits(tracking + routing, "tracking and routing");
			// The tables are built on the first call and reused afterwards.
			if (table5 == null) { table5 = NOf13(5, 1287); table2 = NOf13(2, 78); }

			// Offsets keep the routing lengths apart. 5 digits map to 1-100000, 9 digits start at
			// 100001, and 11 digits add 1000000000 on top.
			long r = routing.Length == 0 ? 0 : long.Parse(routing) + 1;
			if (routing.Length >= 9) r += 100000;
			if (routing.Length == 11) r += 1000000000;
			var v = new byte[13];
			MulAdd(v, 1, r);
			MulAdd(v, 10, tracking[0] - '0');
			// The second digit is 0 to 4, so it takes base 5. The other 19 digits take base 10.
			MulAdd(v, 5, tracking[1] - '0');
			for (int i = 2; i < 20; i++) MulAdd(v, 10, tracking[i] - '0');

			int fcs = ImbCrc(v);
			var cw = new int[10];
			// Codewords come least significant first: the last one is the value mod 636, and the
			// others are successive divisions by 1365.
			cw[9] = DivMod(v, 636);
			for (int i = 8; i >= 0; i--) cw[i] = DivMod(v, 1365);
			cw[9] *= 2;
			if ((fcs & 0x400) != 0) cw[0] += 659;

			var chars = new int[10];
			for (int i = 0; i < 10; i++) {
				// Codewords 0-1286 index the 5-of-13 table and 1287-1364 the 2-of-13 table (1287 +
				// 78 = 1365).
				chars[i] = cw[i] < 1287 ? table5[cw[i]] : table2[cw[i] - 1287];
				// Each of the low 10 CRC bits inverts all 13 bits of its character.
				if (((fcs >> i) & 1) != 0) chars[i] ^= 0x1FFF;
			}

			var sb = new StringBuilder();
			foreach (string bar in BarMap.Split(' ')) {
				// The second letter is searched from index 1, because bit numbers are digits and
				// never letters.
				int k = bar.IndexOfAny("ABCDEFGHIJ".ToCharArray(), 1);
				bool desc = Bit(chars, bar.Substring(0, k)), asc = Bit(chars, bar.Substring(k));
				sb.Append(State(asc, desc));
			}
			return sb.ToString();
		}

		static bool Bit(int[] chars, string cb) => ((chars[cb[0] - 'A'] >> int.Parse(cb.Substring(1))) & 1) != 0;

		internal static Bitmap IntelligentMail(string tracking20, string routing) =>
			Draw(IntelligentMailPattern(tracking20, routing));
	}
}
