using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Timer = System.Windows.Forms.Timer;

namespace ScamCheckPro;

/// <summary>
/// A top-most banner that tells the user a remote-control tool is open, connected, or sharing the
/// screen. It sits just below the window it concerns when there is one, otherwise at the top of the
/// primary screen. For a known support session it only confirms the connection, and it hides itself
/// after a while or when clicked.
/// </summary>
internal sealed class SessionBanner : Form
{
	/// <summary>
	/// The watch decides what state the banner shows. The banner only reports the user's choices
	/// back to it through Dismiss and Disconnect.
	/// </summary>
	private readonly RemoteSessionWatch _watch;
	private readonly AppConfig _cfg;

	private const int H = 104;
	private const int BtnW = 196;
	private readonly GlyphBadge _badge = new();
	private readonly Label _title = new(), _body = new();
	private readonly BrandButton _primary = new();
	private readonly BrandButton _secondary = new();
	/// <summary>
	/// Every 1.5 s while visible, the window is pushed back on top and re-placed, so other top-most
	/// windows can't bury it and it follows a moved anchor.
	/// </summary>
	private readonly Timer _keepTop = new() { Interval = 1500 };
	private readonly Timer _autoHide = new() { Interval = 30000 };
	private RemoteSessionWatch.State _state = RemoteSessionWatch.State.Nothing;

	/// <summary>
	/// Any click on the badge, the text or the bar itself dismisses only a Support state. In every
	/// other state the user has to pick one of the buttons.
	/// </summary>
	public SessionBanner(RemoteSessionWatch watch, AppConfig cfg)
	{
		_watch = watch; _cfg = cfg;
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false; TopMost = true;
		StartPosition = FormStartPosition.Manual;
		Text = "Northwind Scam Check Pro"; Font = BrandFonts.Body;

		_title.AutoSize = false; _title.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
		_title.ForeColor = Color.White; _title.TextAlign = ContentAlignment.MiddleLeft;
		_body.AutoSize = false; _body.Font = new Font("Segoe UI", 11f);
		_body.ForeColor = Color.White;
		_primary.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
		_secondary.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
		_primary.Click += (_, _) => OnPrimary();
		_secondary.Click += (_, _) => _watch.Dismiss(_state);
		Controls.AddRange([_badge, _title, _body, _primary, _secondary]);

		_keepTop.Tick += (_, _) => { if (Visible) { Native.KeepOnTop(Handle); Place(); } };
		// The timer stops itself so it fires once. It checks the current state again, because a
		// different state may have replaced the Support one within the 30 s.
		_autoHide.Tick += (_, _) => { _autoHide.Stop(); if (_state.Kind == RemoteSessionWatch.Kind.Support) _watch.Dismiss(_state); };
		foreach (Control c in new Control[] { this, _badge, _title, _body })
			c.Click += (_, _) => { if (_state.Kind == RemoteSessionWatch.Kind.Support) _watch.Dismiss(_state); };
	}

	// The banner must never take focus away from what the user is doing.
	protected override bool ShowWithoutActivation => true;

	protected override CreateParams CreateParams
	{
		get
		{
			var cp = base.CreateParams;
			// NOACTIVATE stops clicks from taking focus, and TOOLWINDOW keeps the banner out of
			// the taskbar and Alt+Tab. TOPMOST applies from the moment the window is created, not
			// only after Show.
			cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/ | 0x00000008 /*WS_EX_TOPMOST*/;
			return cp;
		}
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		BrandUi.RoundWindowCorners(Handle);
	}

	public void ShowState(RemoteSessionWatch.State s)
	{
		_state = s;
		// A blank business name falls back to the built-in name, so the sentences never read "  is
		// connected".
		var biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Northwind Computer Care" : _cfg.BusinessName;
		var phone = _cfg.BusinessPhone;
		Color bg; int buttons;
		switch (s.Kind)
		{
			case RemoteSessionWatch.Kind.Support:
				bg = BrandColors.Success; _badge.Symbol = "✓"; buttons = 0;
				_title.Text = $"{biz} is connected";
				_body.Text = $"A technician is helping you through {s.Tool}. You can keep using your computer. " +
					$"Didn't ask {biz} for help? {Cap(ServiceArea.CallUs(_cfg))}.";
				break;
			case RemoteSessionWatch.Kind.Live:
				bg = BrandColors.Danger; _badge.Symbol = "!"; buttons = 2;
				_title.Text = "Someone can see and control your computer";
				_body.Text = $"{s.Tool} is connected. If someone called you or a pop-up told you to do this, " +
					$"it's a scam. Disconnect, then {ServiceArea.CallUs(_cfg)}.";
				_primary.Text = "Disconnect now";
				_secondary.Text = "I know this person";
				break;
			case RemoteSessionWatch.Kind.Sharing:
				bg = BrandColors.Warn; _badge.Symbol = "!"; buttons = 2;
				_title.Text = $"You're sharing your screen in {s.Tool}";
				_body.Text = $"Only share with people you know. Never share with a caller who says they're " +
					$"from your bank, Microsoft, Amazon, or the government.";
				_primary.Text = "Stop sharing";
				_secondary.Text = "It's OK";
				break;
			default:
				bg = BrandColors.Warn; _badge.Symbol = "!"; buttons = 2;
				_title.Text = $"{s.Tool} is open on your computer";
				_body.Text = $"It lets someone else control your computer. If a stranger asked you to open it, " +
					$"close it now and {ServiceArea.CallUs(_cfg)}.";
				_primary.Text = "Close it"; _secondary.Text = "I know this person";
				break;
		}

		BackColor = bg;
		_title.BackColor = _body.BackColor = bg; // label HWNDs don't inherit the window colour — would leave a strip through the white circle
		// The circle stays white in every state; only the glyph inside it takes the state's colour.
		_badge.Ring = Color.White; _badge.Glyph = bg;
		// The primary button is white with the state's colour as its text; the secondary is outlined
		// in white on the bar's colour. Buttons a state doesn't use are hidden.
		_primary.CustomFill = Color.White;
		// The Success state keeps its own colour for the button text. The other states use a shade
		// of the bar colour.
		_primary.CustomText = bg == BrandColors.Success ? BrandColors.Success : BrandUi.Shade(bg, 0.85f);
		_primary.CustomBorder = null;
		_secondary.CustomFill = bg;
		_secondary.CustomText = Color.White; _secondary.CustomBorder = Color.White;
		_primary.Visible = buttons >= 1; _secondary.Visible = buttons >= 2;
		// With no buttons the whole banner dismisses on click, so it shows a hand cursor.
		Cursor = buttons == 0 ? Cursors.Hand : Cursors.Default;

		// Layout2 must run before Place, because Place centres the banner using the Width that
		// Layout2 has just set.
		Layout2(buttons);
		Place();
		if (!Visible) Show();
		Native.KeepOnTop(Handle);
		_keepTop.Start();

		// Stopping and then restarting gives each new Support state a full 30 s. Any other state
		// cancels a hide that is still pending.
		_autoHide.Stop();
		if (s.Kind == RemoteSessionWatch.Kind.Support) _autoHide.Start();
		// Invalidating the controls makes the labels and buttons repaint with the new colours and
		// text.
		foreach (Control c in Controls) c.Invalidate(); // statics don't repaint without this
	}

	private void Layout2(int buttons)
	{
		// The banner is sized for the anchor window's screen, or for the primary screen when there
		// is no anchor.
		var screen = Screen.FromRectangle(_state.Anchor ?? Screen.PrimaryScreen!.Bounds);
		var p = screen.WorkingArea;
		// The width is capped at the working-area width minus 24 px (scaled). At scale 1 on an 800
		// px wide screen, 820 becomes 776.
		int w = Math.Min(BrandUi.S(buttons == 0 ? 640 : 820), p.Width - BrandUi.S(24));
		Size = new Size(w, BrandUi.S(buttons == 0 ? 92 : H));
		int pad = BrandUi.S(14), badge = BrandUi.S(54);
		_badge.Bounds = new Rectangle(pad, (Height - badge) / 2, badge, badge);
		int bw = buttons == 0 ? 0 : BrandUi.S(BtnW);
		int right = Width - pad - bw;
		if (buttons > 0)
		{
			if (buttons >= 2)
			{
				int h = BrandUi.S(38), gap = BrandUi.S(8);
				// Two 38 px buttons with an 8 px gap take 84 px. In the 104 px bar at scale 1,
				// that puts the top one at y 10.
				int top = (Height - (h * 2 + gap)) / 2;
				_primary.Bounds = new Rectangle(right, top, bw, h);
				_secondary.Bounds = new Rectangle(right, top + h + gap, bw, h);
			}
			else { int h = BrandUi.S(46); _primary.Bounds = new Rectangle(right, (Height - h) / 2, bw, h); }
		}
		int x = _badge.Right + BrandUi.S(14);
		// No buttons → the text spans the whole width
		int tw = (buttons == 0 ? Width - pad : right - BrandUi.S(14)) - x;
		_title.Bounds = new Rectangle(x, BrandUi.S(8), tw, BrandUi.S(34));
		_body.Bounds = new Rectangle(x, BrandUi.S(44), tw, Height - BrandUi.S(50));
	}

	/// Centred just below the anchor window when there is one, else at the top of the primary screen.
	private void Place()
	{
		Point loc;
		if (_state.Anchor is { } a)
		{
			var s = Screen.FromRectangle(a).WorkingArea;
			// Centred across the anchor's screen. Math.Max keeps the banner below the anchor and
			// never above the working area's top edge.
			loc = new(s.Left + (s.Width - Width) / 2, Math.Max(s.Top, a.Bottom) + BrandUi.S(8));
		}
		else
		{
			var w = Screen.PrimaryScreen!.WorkingArea;
			loc = new(w.Left + (w.Width - Width) / 2, w.Top + BrandUi.S(10));
		}
		// Assigning Location only when it differs avoids moving the window on every keep-on-top
		// tick.
		if (Location != loc) Location = loc;
	}

	private void OnPrimary()
	{
		var st = _state;
		var biz = string.IsNullOrWhiteSpace(_cfg.BusinessName) ? "Northwind Computer Care" : _cfg.BusinessName;
		if (st.Kind == RemoteSessionWatch.Kind.Support) return; // no buttons, nothing to disconnect
		_watch.Disconnect(st);
		// Stopping a screen share needs no follow-up advice. Closing a control tool goes on to the
		// scam warning.
		if (st.Kind == RemoteSessionWatch.Kind.Sharing) return; // just confirming, nothing to explain
		BrandUi.TopMessage($"Disconnected. {st.Tool} has been closed.\n\n" +
			"If someone is on the phone with you, hang up — even if they say they're from your bank, Microsoft, " +
			"or the government. Don't pay anything and don't open anything else they ask you to.\n\n" +
			(ServiceArea.Local(_cfg)
				? $"Then call {biz} at {_cfg.BusinessPhone} and we'll check your computer."
				: $"Then {ServiceArea.CallUs(_cfg)} and have your computer checked."),
			biz, MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	/// <summary>
	/// CallUs text is written for the middle of a sentence, so its first letter is raised when it
	/// starts one. An empty string is returned unchanged.
	/// </summary>
	private static string Cap(string s) =>
		s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

	protected override void Dispose(bool disposing)
	{
		// A failure while disposing a timer must not stop the form itself from being disposed.
		if (disposing) { try { _keepTop.Dispose(); } catch { } try { _autoHide.Dispose(); } catch { } }
		base.Dispose(disposing);
	}
}
