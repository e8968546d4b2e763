/*
 * Keeps a small borderless, non-activating, always-on-top window that shows a shield button in one
 * of three shapes: a full door, a small tab tucked against a screen edge, or a wider Peek shape
 * that slides out when the cursor nears that edge. Render draws each look into a 32-bit ARGB
 * bitmap and hands it to UpdateLayeredWindow, so ordinary painting is never used. The mouse
 * handlers run a press, drag, drop and tap sequence: a drop near an edge tucks the button, a tap
 * starts a screen check or opens the app on the host form's thread, and the × tucks or hides it.
 * The placement and a user-hide flag are kept as files under Log.Dir, and the placement is read at
 * construction. Two timers re-apply the placement and fold Peek back into a tab.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScamCheckPro
{
    /// <summary>
    /// The always-on-top Check Button: a small trusted-blue shield tucked into a screen
    /// corner that stays above any app or game. One tap captures the screen and opens
    /// the check window; its × tucks it onto the screen edge - the tray menu or a
    /// right-click menu brings a hidden button back.
    ///
    /// The shield is drawn by BrandUi.DrawShieldMark. The window is layered and painted
    /// with per-pixel alpha, so the rounded door shows no square corners.
    /// </summary>
    sealed class FloatingCheckButton : Form
    {
        /// <summary>
        /// Passed unchanged to ScreenCheck.Start on every check this button starts.
        /// </summary>
        readonly AppConfig _cfg;
        /// <summary>
        /// The form whose thread runs the check and app-open actions; the button BeginInvokes onto
        /// it rather than running them inside its own mouse handlers.
        /// </summary>
        readonly Form _uiHost;
        /// <summary>
        /// Runs every 3 seconds while shown, re-applying the layout and the topmost state;
        /// ShowButton starts it and HideQuietly stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer _keepTop;
        /// <summary>
        /// The cursor is over the window; Render lightens the door to a shade of 0.9.
        /// </summary>
        bool _hover;
        /// <summary>
        /// The cursor is over the × zone; Render draws a translucent highlight disc behind it.
        /// </summary>
        bool _hoverClose;
        /// <summary>
        /// The cursor is over the Peek "Open app" pill; Render raises the pill's fill alpha from 40
        /// to 90.
        /// </summary>
        bool _hoverOpen;
        /// <summary>
        /// A left press began inside the window and has not been released; Render darkens the door
        /// to 0.82, and OnMouseUp only treats a left release as a tap when this is set.
        /// </summary>
        bool _down;
        /// <summary>
        /// When set, SetLayeredBitmap uses a constant alpha of 0, so the window stays shown and
        /// keeps its place but draws nothing.
        /// </summary>
        bool _captureHidden;
        /// <summary>A context menu is open - hold Peek so the button isn't fighting the cursor.</summary>
        bool _menuOpen;

        // ---- docking ----------------------------------------------------------
        /// <summary>Where the door is right now (Full / Tucked / Peek).</summary>
        ButtonDock.Mode _mode;
        /// <summary>Saved spot: side, fraction, and whether it rests tucked away.</summary>
        ButtonDock.Placement _place;
        /// <summary>
        /// Polls the cursor while in Peek and folds back to Tucked after 900 ms outside. Example:
        /// if the cursor leaves at t=0, the ticks at 250, 500 and 750 ms find less than 900 ms
        /// elapsed and the tick near 1000 ms tucks, so the fold happens 900–1150 ms after leaving.
        /// </summary>
        readonly System.Windows.Forms.Timer _peekWatch = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// The last time the cursor was inside, or a drag or menu held Peek open; SetMode
        /// overwrites it whenever Peek starts, so the MinValue start never causes an instant fold.
        /// </summary>
        DateTime _lastInside = DateTime.MinValue;
        // manual drag
        System.Drawing.Point _downScreen;
        /// <summary>
        /// The window location at the press; during a drag the new location is this plus the
        /// cursor's offset from _downScreen.
        /// </summary>
        System.Drawing.Point _downLoc;
        /// <summary>
        /// Set only once the pointer has moved past D(6); while set, the keep-top tick skips
        /// repositioning and the Peek watch keeps Peek open.
        /// </summary>
        bool _dragging;

        /// <summary>Opens the app's main window.</summary>
        public Action OpenApp;
        /// <summary>User dismissal - restore it from the tray menu.</summary>
        static string HiddenFlag => Path.Combine(Log.Dir, "checkbutton-hidden.flag");

        /// <summary>
        /// Holds the serialized Placement; LoadPlacement falls back to defaults when it is missing
        /// or cannot be read.
        /// </summary>
        static string PlacementFile => Path.Combine(Log.Dir, "checkbutton.json");

        /// <summary>
        /// Raised after HideByUser has written the flag and hidden the window; any exception a
        /// handler throws is logged and swallowed.
        /// </summary>
        public event Action Hidden;
        /// <summary>
        /// Only the file's presence counts; its timestamp content is not read here, and any I/O
        /// error reads as "not hidden".
        /// </summary>
        public static bool UserHid() { try { return File.Exists(HiddenFlag); } catch { return false; } }
        public static void ClearHidden()
        {
            // Failures are logged and leave the flag in place, so UserHid keeps returning true.
            try { if (File.Exists(HiddenFlag)) File.Delete(HiddenFlag); }
            catch (Exception ex) { Log.Error("check-button flag: " + ex.Message); }
        }

        /// <summary>
        /// Makes the button invisible without calling Hide, so its bounds, mode and timers stay as
        /// they are. When it is not shown, the next Render picks up the new alpha.
        /// </summary>
        public void SetCaptureHidden(bool hidden)
        {
            // A repeated call with the same value does nothing and causes no re-render.
            if (_captureHidden == hidden) return;
            _captureHidden = hidden;
            if (IsHandleCreated && Visible) Render();
        }
        protected override void OnPaintBackground(PaintEventArgs e) { /* layered - never paint */ }

        // ---- sizing (DPI-aware, owned here) -------------------------------------------

        static float S => BrandUi.K;
        /// <summary>
        /// Sets up the window, loads the saved placement and subscribes to display changes. No
        /// timer starts here; ShowButton starts the keep-top timer, and Dispose removes the display
        /// subscription.
        /// </summary>
        public FloatingCheckButton(AppConfig cfg, Form uiHost)
        {
            _cfg = cfg; _uiHost = uiHost;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // All sizes come from D(), so WinForms auto-scaling is switched off to avoid scaling
            // them a second time.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Is this safe?";

            // placement first, so the window is created already the right shape
            _place = LoadPlacement();
            // A saved tucked state starts as a tab. Peek is never stored, so it can never be
            // restored from disk.
            _mode = _place.Tucked ? ButtonDock.Mode.Tucked : ButtonDock.Mode.Full;
            Size = SizeFor(_mode);
            _keepTop = new System.Windows.Forms.Timer { Interval = 3000 };
            _keepTop.Tick += (_, __) =>
            {
                // Skipped while hidden or mid-drag; repositioning during a drag would snap the
                // window back to its saved spot under the cursor.
                if (!Visible || _dragging) return;
                Reposition();                 // screen layout can change under us
                Native.KeepOnTop(Handle);
            };
            _peekWatch.Tick += (_, __) =>
            {
                // Stops itself if the mode left Peek some other way, for example through a tap or
                // a menu action.
                if (_mode != ButtonDock.Mode.Peek) { _peekWatch.Stop(); return; }
                // A drag, an open menu or a cursor inside the bounds refreshes the timestamp,
                // which keeps Peek open.
                if (_dragging || _menuOpen || Bounds.Contains(System.Windows.Forms.Cursor.Position))
                { _lastInside = DateTime.UtcNow; return; }
                if ((DateTime.UtcNow - _lastInside).TotalMilliseconds >= 900)
                {
                    _peekWatch.Stop();
                    SetMode(ButtonDock.Mode.Tucked);
                }
            };
            // A static event; Dispose unsubscribes so the handler does not keep this form
            // referenced.
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                // Because of the layered bit, nothing appears until the first UpdateLayeredWindow
                // call, which only Render makes.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00080000             // WS_EX_LAYERED - painted per-pixel via UpdateLayeredWindow
                            | 0x00000080             // WS_EX_TOOLWINDOW - never in taskbar/alt-tab
                            | 0x00000008             // WS_EX_TOPMOST
                            | 0x08000000;            // WS_EX_NOACTIVATE - never steals focus
                return cp;
            }
        }

        // ---- lifecycle ----------------------------------------------------------------

        /// <summary>Show it in its corner. clearHidden=true when the USER asked to see it
        /// (tray menu / right-click); false leaves a deliberate user-hide alone.</summary>
        public void ShowButton(bool clearHidden)
        {
            // Passing false keeps the flag file, so a later UserHid check still reports the user's
            // hide.
            if (clearHidden) ClearHidden();
            if (_mode == ButtonDock.Mode.Peek) _mode = ButtonDock.Mode.Tucked;   // always come back as a door
            // Laying out before Show makes the window appear straight at its target bounds;
            // Reposition's own render is skipped while the window is not visible, so the explicit
            // Render below is still needed.
            Reposition();
            if (!Visible) Show();
            Render();
            Native.KeepOnTop(Handle);     // once, not every render - SWP per paint was flicker
            _keepTop.Start();
        }

        /// <summary>Hide for this media-capture session without clearing user preference.</summary>
        public void HideQuietly()
        {
            // Leaves the flag file alone, so ShowButton(false) can bring the button back later.
            _keepTop.Stop();
            _peekWatch.Stop();
            if (Visible) Hide();
        }

        void HideByUser()
        {
            // If the flag cannot be written, the error is logged and the button is still hidden
            // for this run.
            try { Directory.CreateDirectory(Log.Dir); File.WriteAllText(HiddenFlag, DateTime.UtcNow.ToString("o")); }
            catch (Exception ex) { Log.Error("check-button hide: " + ex.Message); }
            HideQuietly();
            if (_mode == ButtonDock.Mode.Peek) _mode = ButtonDock.Mode.Tucked;
            try { Hidden?.Invoke(); } catch (Exception ex) { Log.Error("check-button hidden: " + ex.Message); }
        }

        // ---- layout -------------------------------------------------------------------

        string Edge => ButtonDock.CleanEdge(_place.Edge);

        /// <summary>
        /// The tab's size depends on the docked edge, which is handed to ButtonDock.TabSize; Full
        /// and Peek have fixed sizes.
        /// </summary>
        Size SizeFor(ButtonDock.Mode m)
        {
            switch (m)
            {
                case ButtonDock.Mode.Tucked: return ButtonDock.TabSize(Edge, TabSideSize);
                case ButtonDock.Mode.Peek: return PeekSize;
                default: return FullSize;
            }
        }

        Screen CurrentScreen()
        {
            // Monitors are matched by DeviceName. If the saved monitor is gone, or no name was
            // saved, the button falls back to the primary screen.
            return Screen.AllScreens.FirstOrDefault(x => x.DeviceName == _place.Screen) ?? Screen.PrimaryScreen;
        }

        /// <summary>The dock area: the screen's WORKING AREA (above the taskbar) with the
        /// screen's bottom edge restored.</summary>
        static System.Drawing.Rectangle DockArea(Screen s)
        {
            // Example: a 1920×1080 screen with a 40 px taskbar at the bottom has the working area
            // 0,0–1920,1040, and the dock area becomes 0,0–1920,1080.
            var wa = s.WorkingArea;
            var b = s.Bounds;
            return System.Drawing.Rectangle.FromLTRB(wa.Left, wa.Top, wa.Right, b.Bottom);
        }

        void Reposition()
        {
            // Bounds are only assigned and re-rendered when the computed target differs, so the
            // 3-second timer does nothing when nothing has moved. A re-render is needed after a
            // move because the layered bitmap must match the new size.
            System.Drawing.Rectangle target = ButtonDock.Layout(DockArea(CurrentScreen()), _mode, _place, SizeFor(_mode), EdgeMargin);
            bool moved = Bounds != target;
            if (moved) Bounds = target;
            if (moved && Visible) Render();
        }

        void SetMode(ButtonDock.Mode m)
        {
            if (_mode == m) return;
            _mode = m;
            // The × and the pill move or vanish between shapes, so stale hover flags would
            // highlight the wrong zone.
            _hoverClose = _hoverOpen = false;
            // Stamping the time here starts the 900 ms grace from the moment Peek opens.
            if (m == ButtonDock.Mode.Peek) { _lastInside = DateTime.UtcNow; _peekWatch.Start(); }
            else _peekWatch.Stop();
            Reposition();
            Render();
        }

        void SetTucked(bool tucked)
        {
            // Asking to untuck a door that is already full and not marked tucked returns early,
            // with no save and no re-render.
            if (!tucked && !_place.Tucked && _mode == ButtonDock.Mode.Full) return;
            if (tucked && _mode == ButtonDock.Mode.Full)
            {
                // remember what was docked to, so a later de-hide knows where to go back
                var scr = Screen.FromPoint(Center);
                // The int.MaxValue threshold picks the nearest side whatever its distance; "right"
                // is used if NearestEdge still returns null.
                RememberSpot(scr, ButtonDock.NearestEdge(DockArea(scr), Bounds, int.MaxValue) ?? "right");
            }
            // The tucked flag is saved before the mode switch, so the file always matches the
            // shape that is about to be shown.
            _place.Tucked = tucked;
            SavePlacement();
            SetMode(tucked ? ButtonDock.Mode.Tucked : ButtonDock.Mode.Full);
        }

        /// <summary>
        /// Used with Screen.FromPoint, so after a drag the monitor holding the button's middle
        /// wins, even when the window straddles two monitors.
        /// </summary>
        System.Drawing.Point Center => new System.Drawing.Point(Left + Width / 2, Top + Height / 2);

        /// <summary>Remember where the door sits: the screen always; side + fraction when docked.</summary>
        void RememberSpot(Screen scr, string dockedTo)
        {
            _place.Screen = scr.DeviceName;
            // Full mode, or a known edge, stores the spot through ButtonDock.Remember. Otherwise
            // only the bottom gap is kept: a dock bottom of 1080 and a window bottom of 1000 give
            // 80, and a window that reaches below the dock area gives 0.
            if (_mode == ButtonDock.Mode.Full || dockedTo != null)
            {
                var b = Bounds;
                // Tab and Peek bounds are not the door's size, so FullSize is put at the same
                // location to make the stored resting spot describe the full door.
                if (_mode != ButtonDock.Mode.Full) b = new System.Drawing.Rectangle(b.Location, FullSize); // rest = the full door
                ButtonDock.Remember(_place, DockArea(scr), b, dockedTo, EdgeMargin);
            }
            else _place.BottomGap = Math.Max(0, DockArea(scr).Bottom - Bottom);
        }

        /// <summary>
        /// A file holding the JSON literal null deserializes to null, and a missing file or a read
        /// or parse failure is logged; each of these gives a fresh default Placement.
        /// </summary>
        static ButtonDock.Placement LoadPlacement()
        {
            try
            {
                if (File.Exists(PlacementFile))
                    return JsonSerializer.Deserialize<ButtonDock.Placement>(File.ReadAllText(PlacementFile)) ?? new ButtonDock.Placement();
            }
            catch (Exception ex) { Log.Error("check-button placement: " + ex.Message); }
            return new ButtonDock.Placement();
        }

        void SavePlacement()
        {
            try
            {
                // Log.Dir may not exist yet. If the save fails, the in-memory _place still drives
                // the layout for this run.
                Directory.CreateDirectory(Log.Dir);
                File.WriteAllText(PlacementFile, JsonSerializer.Serialize(_place));
            }
            catch (Exception ex) { Log.Error("check-button save placement: " + ex.Message); }
        }

        /// <summary>Resolution / orientation / monitor changes: re-render for the new scale too.</summary>
        void OnDisplayChanged(object sender, EventArgs e)
        {
            try
            {
                // BeginInvoke moves the work onto the form's thread. Render is called explicitly
                // because Reposition only re-renders when the bounds change, and a display change
                // can alter the drawing without moving the window.
                if (IsHandleCreated) BeginInvoke(new Action(() => { Reposition(); Render(); }));
            }
            catch { /* form closing */ }
        }

        // ---- zones --------------------------------------------------------------------

        RectangleF CloseRect
        {
            get
            {
                // A tab has no ×. An empty rectangle contains no point, so every tap on a tab
                // falls through to the screen-check branch.
                if (_mode == ButtonDock.Mode.Tucked) return RectangleF.Empty;
                // In Peek on the right edge, the × moves to the left end because the pill sits at
                // the edge end. Example with D as identity and a height of 58: y = (58−6−26)/2+1 =
                // 14, giving a 26 px square at (12,14); otherwise it sits at x = 214−40 = 174.
                if (_mode == ButtonDock.Mode.Peek && Edge == "right")
                    return new RectangleF(D(12), (Height - D(6) - D(26)) / 2f + D(1), D(26), D(26));
                return new RectangleF(Width - D(40), (Height - D(6) - D(26)) / 2f + D(1), D(26), D(26));
            }
        }
        RectangleF OpenRect
        {
            get
            {
                // Example for Peek on the right, with a width of 290 and a height of 58: y =
                // (58−7−34)/2+1 = 9.5 and x = 290−10−68 = 212, so the pill ends 10 px short of the
                // edge.
                if (_mode != ButtonDock.Mode.Peek) return RectangleF.Empty;
                float w = D(68), h = D(34);
                float y = (Height - D(7) - h) / 2f + D(1);
                return Edge == "right"
                    ? new RectangleF(Width - D(10) - w, y, w, h)
                    : new RectangleF(D(10), y, w, h);
            }
        }

        // ---- mouse (manual drag, Peek on edge-hover, tap actions) ----------------------

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Cursor = Cursors.Hand;
            _lastInside = DateTime.UtcNow;
            // A tab pops to Peek only when the cursor is also within PopZone of the docked edge,
            // and never during a drag.
            if (_mode == ButtonDock.Mode.Tucked && !_dragging && NearScreenEdge())
                SetMode(ButtonDock.Mode.Peek);
            else Render();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = _hoverClose = _hoverOpen = false;
            // _down survives a leave during a drag, so a fast move that briefly outruns the window
            // does not end the drag.
            if (!_dragging) _down = false;
            Render();
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _down = true;
                _downScreen = System.Windows.Forms.Cursor.Position;
                _downLoc = Location;
                _dragging = false;
                // Capturing the mouse keeps the move and release events coming even when the
                // pointer leaves the small window.
                Capture = true;
                Render();
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Checking the live button state, and not just _down, means a missed release does not
            // leave the window following the cursor.
            if (_down && (System.Windows.Forms.Control.MouseButtons & MouseButtons.Left) != 0)
            {
                var now = System.Windows.Forms.Cursor.Position;
                int dx = now.X - _downScreen.X, dy = now.Y - _downScreen.Y;
                // A press that starts on the × or the pill never becomes a drag, so shaky taps on
                // them still count as taps.
                var pt = PointToClient(_downScreen);
                if (!_dragging && (Math.Abs(dx) > D(6) || Math.Abs(dy) > D(6))
                    && !CloseRect.Contains(pt) && !OpenRect.Contains(pt))
                {
                    _dragging = true;
                    _peekWatch.Stop();
                    // Leaving a tab or Peek resizes to the full door and re-centres it under the
                    // cursor. Example: with the cursor at (1900,500) and a 214×58 door, _downLoc
                    // becomes (1793,471), and the offsets restart at zero.
                    if (_mode != ButtonDock.Mode.Full)
                    {
                        _mode = ButtonDock.Mode.Full;
                        Size = FullSize;
                        _downLoc = new System.Drawing.Point(now.X - Width / 2, now.Y - Height / 2);
                        _downScreen = now;
                        dx = dy = 0;
                    }
                }
                if (_dragging)
                {
                    Location = new System.Drawing.Point(_downLoc.X + dx, _downLoc.Y + dy);
                    Render();
                    return;
                }
            }
            else if (_mode == ButtonDock.Mode.Tucked && !_down && NearScreenEdge())
            {
                SetMode(ButtonDock.Mode.Peek);
                base.OnMouseMove(e);
                return;
            }
            bool c = CloseRect.Contains(e.Location), o = OpenRect.Contains(e.Location);
            // Re-renders only when a hover zone actually changes, not on every mouse move.
            if (c != _hoverClose || o != _hoverOpen) { _hoverClose = c; _hoverOpen = o; Render(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Both flags are captured before they are cleared, because the branches below need the
            // state as it was at the press.
            bool wasDragging = _dragging; bool was = _down;
            _down = false; _dragging = false;
            Capture = false;
            if (wasDragging)
            {
                var scr = Screen.FromPoint(Center);
                // Dropping within D(16) of a dock-area side counts as docking to that side.
                string edgeHit = ButtonDock.NearestEdge(DockArea(scr), Bounds, D(16));
                // The drag forced _mode to Full, so RememberSpot stores the real dropped bounds as
                // the resting door.
                RememberSpot(scr, edgeHit);
                _place.Tucked = edgeHit != null;       // dropped on the edge = tucked away
                SavePlacement();
                _mode = edgeHit != null ? ButtonDock.Mode.Tucked : ButtonDock.Mode.Full;
                // Hover is recomputed because shrinking to a tab can leave the cursor outside the
                // new bounds.
                _hover = Bounds.Contains(System.Windows.Forms.Cursor.Position);
                Size = SizeFor(_mode);
                Reposition();
                Render();
                return;
            }
            Render();
            if (e.Button == MouseButtons.Right) { ShowMenu(); return; }
            // A left release only acts when its press began inside this window.
            if (e.Button != MouseButtons.Left || !was) return;
            if (CloseRect.Contains(e.Location))
            {
                // On the full door, × tucks the button away; in Peek it hides the button, and a
                // tab has no × at all.
                if (_mode == ButtonDock.Mode.Full) SetTucked(true);   // × on the full door: tuck it onto the edge
                else HideByUser();
                return;
            }
            else if (OpenRect.Contains(e.Location))
            {
                // The button folds back into a tab first, so it does not linger in Peek while the
                // app opens.
                SetMode(ButtonDock.Mode.Tucked);                        // Peek's "Open" pill: a plain open, not a capture
                try { _uiHost.BeginInvoke(new Action(() => OpenApp?.Invoke())); }
                catch (Exception ex) { Log.Error("check-button open app: " + ex.Message); }
                return;
            }
            else
            {
                if (_mode == ButtonDock.Mode.Peek) SetMode(ButtonDock.Mode.Tucked);
                // Any other tap starts a screen check on the host's thread; a Peek folds back into
                // a tab first.
                try { _uiHost.BeginInvoke(new Action(() => ScreenCheck.Start(_cfg, this, 120))); }
                catch (Exception ex) { Log.Error("check-button open: " + ex.Message); }
            }
            base.OnMouseUp(e);
        }

        /// <summary>True when the cursor is near the screen edge the door is docked to.</summary>
        bool NearScreenEdge()
        {
            // Any exception from the screen or layout lookup counts as "not near", so hovering
            // never pops Peek by mistake.
            try { return ButtonDock.NearEdge(DockArea(CurrentScreen()), Edge, System.Windows.Forms.Cursor.Position, PopZone); }
            catch { return false; }
        }

        /// <summary>Right-click: check the screen, open the app, tuck / untuck, back to the corner, hide.</summary>
        void ShowMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Check what's on my screen", null, (_, __) =>
                _uiHost.BeginInvoke(new Action(() => ScreenCheck.Start(_cfg, this, 200))));
            // Open On Spot Scam Check Pro - reachable WITHOUT going back to the taskbar
            // (which can't even be reached while a game covers the screen).
            if (OpenApp != null)
                menu.Items.Add("Open On Spot Scam Check Pro", null, (_, __) =>
                    _uiHost.BeginInvoke(new Action(() => OpenApp?.Invoke())));
            // Offers tucking or untucking depending on whether the full door is showing now.
            if (_mode == ButtonDock.Mode.Full)
                menu.Items.Add("Tuck it into the nearest side of the screen", null, (_, __) => SetTucked(true));
            else
                menu.Items.Add("Show the full button", null, (_, __) => SetTucked(false));
            menu.Items.Add("Put it back in the corner", null, (_, __) =>
            {
                // Replaces the placement with a fresh default, which also clears the tucked flag
                // and the saved screen, saves it and forces the full door.
                _place = new ButtonDock.Placement();
                SavePlacement();
                _mode = ButtonDock.Mode.Full;
                Reposition();
                Render();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Hide it (the tray menu brings it back)", null, (_, __) => HideByUser());
            // Holds Peek open while the menu is up. Closed clears the flag and restamps the time,
            // so the 900 ms grace restarts after the menu instead of folding at once.
            _menuOpen = true;
            // Dispose is deferred with BeginInvoke, so the menu is not torn down inside its own
            // Closed event.
            menu.Closed += (_, __) => { _menuOpen = false; _lastInside = DateTime.UtcNow; BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(System.Windows.Forms.Cursor.Position);
        }

        // ---- rendering (per-pixel alpha on a layered bitmap) --------------------------

        void Render()
        {
            // Nothing is drawn before the handle exists, and a zero-sized bitmap cannot be
            // created.
            if (!IsHandleCreated || Width <= 0 || Height <= 0) return;
            try
            {
                using (var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        BrandUi.Smooth(g);
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        g.Clear(Color.Transparent);

                        float shade = _down ? 0.82f : _hover ? 0.9f : 1f;
                        // The door: a rounded rectangle wider than it is tall (Full); Tucked/Peek grow it outward with a tail
                        bool peek = _mode != ButtonDock.Mode.Full;
                        string edge = Edge;
                        // In Tucked and Peek the card is stretched D(40) past the window on the
                        // docked side, so its rounded end is clipped off and the shape seems to
                        // come out of the screen edge.
                        float tail = peek ? D(40) : 0;
                        bool horizTab = _mode == ButtonDock.Mode.Tucked && ButtonDock.Horizontal(edge);
                        // The inset leaves space on the right and bottom for the shadow, which is
                        // drawn offset by D(1) and D(3).
                        var card = new RectangleF(D(1), D(1), Width - D(5), Height - D(7));
                        if (horizTab)
                            card = new RectangleF(D(1), D(1), Width - D(5), Height - D(4));
                        if (peek)
                        {
                            if (edge == "right") card.Width += tail;
                            else if (edge == "left") { card.X -= tail - D(3); card.Width += tail; }
                            else if (edge == "top") { card.Y -= tail; card.Height += tail; }
                            else card.Height += tail;
                        }
                        // Half the card's short side gives full semicircular ends: the width for a
                        // top or bottom tab, the height otherwise.
                        float r = horizTab ? (Width - D(5)) / 2f : (Height - D(7)) / 2f;   // capsule radius
                        using (var cardRound = BrandUi.Round(new RectangleF(card.X + D(1), card.Y + D(3), card.Width, card.Height), r))
                        using (var shadow = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
                            g.FillPath(shadow, cardRound);
                        using (var path = BrandUi.Round(card, r))
                        {
                            using (var brush = new LinearGradientBrush(card,
                                BrandUi.Shade(BrandColors.Primary, shade),
                                BrandUi.Shade(System.Drawing.ColorTranslator.FromHtml("#1F8FE0"), shade),
                                LinearGradientMode.Horizontal))
                                g.FillPath(brush, path);
                            using (var border = new Pen(Color.FromArgb(90, 255, 255, 255), 1f))
                                g.DrawPath(border, path);
                        }

                        // The shield is 62% of the card height, with a width of 0.84 of that.
                        // Example: a height of 58 gives a card of 51, a shield of 31.62 and a
                        // width of about 26.56.
                        float markH = (Height - D(7)) * 0.62f;
                        if (_mode == ButtonDock.Mode.Tucked)
                        {
                            // a small white shield, centred in its little door
                            float markW = markH * 0.84f;
                            float x;
                            switch (edge)
                            {
                                // On a tab, the shield sits on the inner side away from the docked
                                // edge, and is centred along top and bottom tabs.
                                case "left": x = Width - D(14) - markW; break;
                                case "top": case "bottom": x = (Width - markW) / 2f; break;
                                default: x = D(14); break;
                            }
                            float y = edge == "top" ? (Height - markH) / 2f + D(3)
                                    : edge == "bottom" ? (Height - markH) / 2f - D(3)
                                    : (Height - D(7) - markH) / 2f + D(1);
                            BrandUi.DrawShieldMark(g, new RectangleF(x, y, markW, markH), Color.White, BrandColors.Primary);
                        }
                        else
                        {
                            RectangleF closeR = CloseRect, openR = OpenRect;
                            bool isPeek = _mode == ButtonDock.Mode.Peek;
                            // shield sits by the screen edge - Peek's "Open" slides out first, so leave room for it
                            float markX = isPeek ? (edge == "right" ? closeR.Right + D(8) : openR.Right + D(10))
                                                 : D(17);
                            var markR = new RectangleF(markX, D(1) + (Height - D(7) - markH) / 2f, markH * 0.84f, markH);
                            BrandUi.DrawShieldMark(g, markR, Color.White, BrandColors.Primary);

                            // The caption stops D(6) before the pill in right-docked Peek, and
                            // otherwise D(2) before the ×.
                            float textEnd = isPeek && edge == "right" ? openR.Left - D(6) : closeR.Left - D(2);
                            // Peek's own "Open" pill
                            if (isPeek)
                            {
                                using (var pill = BrandUi.Round(openR, openR.Height / 2f))
                                {
                                    using (var white = new SolidBrush(Color.FromArgb(_hoverOpen ? 90 : 40, 255, 255, 255)))
                                        g.FillPath(white, pill);
                                    using (var ring = new Pen(Color.FromArgb(200, 255, 255, 255), Math.Max(1f, 1.4f * S)))
                                        g.DrawPath(ring, pill);
                                }
                                using (var f = new Font("Segoe UI", 12.5f * S, FontStyle.Bold, GraphicsUnit.Pixel))
                                using (var w = new SolidBrush(Color.White))
                                using (var sf = new StringFormat { LineAlignment = StringAlignment.Center,
                                                                   Alignment = StringAlignment.Center,
                                                                   FormatFlags = StringFormatFlags.NoWrap })
                                    g.DrawString("Open app", f, w, openR, sf);
                            }
                            using (var f = new Font("Segoe UI", 17.5f * S, FontStyle.Bold, GraphicsUnit.Pixel))
                            using (var w = new SolidBrush(Color.White))
                            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap })
                            {
                                // The caption fills the space from the shield to textEnd, and
                                // NoWrap clips an overlong caption instead of wrapping it.
                                var textR = new RectangleF(markR.Right + D(10), D(1), textEnd - markR.Right - D(10), Height - D(7));
                                g.DrawString("Is this safe?", f, w, textR, sf);
                            }

                            if (_hoverClose)
                                using (var hl = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                                    g.FillEllipse(hl, closeR);
                            // The × strokes are inset 32% of the zone's width; a 26 px zone gives
                            // an inset of about 8.3 px.
                            float inset = closeR.Width * 0.32f;
                            using (var x = new Pen(Color.FromArgb(isPeek ? 220 : 255, 255, 255, 255), Math.Max(1.6f, 2f * S)))
                            {
                                x.StartCap = LineCap.Round; x.EndCap = LineCap.Round;
                                g.DrawLine(x, closeR.Left + inset, closeR.Top + inset, closeR.Right - inset, closeR.Bottom - inset);
                                g.DrawLine(x, closeR.Right - inset, closeR.Top + inset, closeR.Left + inset, closeR.Bottom - inset);
                            }
                        }
                    }
                    // The bitmap is pushed while still inside its using block, so it is disposed
                    // only after the window has taken the pixels.
                    SetLayeredBitmap(bmp);
                }
            }
            catch (Exception ex)
            {
                // A drawing failure is logged and the window keeps its last bitmap.
                Log.Error("check-button render: " + ex.Message);
            }
        }

        void SetLayeredBitmap(Bitmap bmp)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                // GetHbitmap creates a separate GDI bitmap that must be freed with DeleteObject in
                // the finally block.
                hBitmap = bmp.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(memDc, hBitmap);
                var size = new SIZE { cx = bmp.Width, cy = bmp.Height };
                var src = new POINT { x = 0, y = 0 };
                // Passing the current Left and Top means each update also places the window at its
                // current bounds.
                var dst = new POINT { x = Left, y = Top };
                var blend = new BLENDFUNCTION
                {
                    BlendOp = 0, BlendFlags = 0,
                    SourceConstantAlpha = (byte)(_captureHidden ? 0 : 255),
                    AlphaFormat = 1 // AC_SRC_ALPHA
                };
                UpdateLayeredWindow(Handle, screenDc, ref dst, ref size, memDc, ref src, 0, ref blend, 2 /* ULW_ALPHA */);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
                // The original object is selected back before DeleteObject, because GDI cannot
                // delete a bitmap while it is selected into a DC. Each handle is freed with the
                // call matching how it was made: ReleaseDC for GetDC, DeleteDC for
                // CreateCompatibleDC.
                if (hBitmap != IntPtr.Zero) { SelectObject(memDc, old); DeleteObject(hBitmap); }
                DeleteDC(memDc);
            }
        }

        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x; public int y; }
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx; public int cy; }
        /// <summary>
        /// Four packed bytes, in the same field order as the native BLENDFUNCTION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION { public byte BlendOp; public byte BlendFlags; public byte SourceConstantAlpha; public byte AlphaFormat; }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst,
            ref SIZE psize, IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr hObject);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the handler from the static SystemEvents event, which would otherwise
                // keep this form alive after disposal.
                try { SystemEvents.DisplaySettingsChanged -= OnDisplayChanged; } catch { }
                try { _keepTop.Dispose(); } catch { }
                try { _peekWatch.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        // ---- sizes (DPI-scaled) ----

        static int D(float v) => (int)Math.Round(v * S);
        /// <summary>
        /// With S at 1.5, for example, this door becomes 321×87.
        /// </summary>
        static System.Drawing.Size FullSize => new System.Drawing.Size(D(214), D(58));
        static System.Drawing.Size PeekSize => new System.Drawing.Size(D(290), D(58));   // + Open pill
        /// <summary>
        /// The margin handed to ButtonDock.Layout and ButtonDock.Remember for the gap from the dock
        /// area's sides.
        /// </summary>
        static int EdgeMargin => D(18);
        static int PopZone => D(8);                                        // cursor this close to a screen edge = Peek
        static System.Drawing.Size TabSideSize => new System.Drawing.Size(D(54), D(58));
    }
}
