using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

/// The outcome of pressing attention on a lift's panel. The pass is used automatically, so the
/// Locked verdicts come from Press itself while beside a locked lift.
public enum LiftPress { NotHere, Moved, Locked, Unlocked }

/// A platform between two stops - moved from its panels or running on its own.
public sealed class Lift : IWorldDrawable
{
  public const int Width = 24;
  /// Pixels a tick. It settles by at most `Speed` a tick, so it can't overshoot a stop.
  private const float Speed = 1f;
  /// The default wait of an automatic lift between trips.
  public const int AutoWaitTicks = 120;
  /// The timed wait - one period for stops and departures alike.
  private readonly Timing _autoWait;
  private const int PanelW = 6, PanelH = 9;

  private static LiftArt _art;

  public int Left { get; }
  public bool Automatic { get; }
  /// The platform's top face.
  public float Top { get; private set; }
  /// <summary>
  /// Riders are matched against this rounded pixel exactly, so a fractional Top never leaves a gap
  /// under their feet.
  /// </summary>
  public int TopPixel => (int)Math.Round(Top);
  /// The two stops.
  private readonly float[] _stops = new float[2];
  /// Each stop's panel - left of the shaft for most, right when the left collides, so a panel never
  /// spawns inside masonry.
  private readonly Rectangle[] _panels = new Rectangle[2];
  /// <summary>
  /// An automatic lift has no panels to press or to zoom toward.
  /// </summary>
  public IReadOnlyList<Rectangle> Panels => Automatic ? Array.Empty<Rectangle>() : _panels;
  /// The platform's pass lock. An automatic lift with one waits until unlocked.
  private readonly KeyLock _lock = new();
  /// The top platform surface - the thing the lift carries things on and crushes against.
  public Rectangle Surface => new(Left, TopPixel, Width, 1);

  public Lift(int centerX, int startTop, int otherTop, bool automatic, Room room, Timing? wait = null)
  {
    Left = centerX - Width / 2;
    // By default the wait is a fixed 120 ticks.
    _autoWait = wait ?? new Timing(AutoWaitTicks, AutoWaitTicks);
    Automatic = automatic;
    _stops[0] = startTop;
    _stops[1] = otherTop;
    Top = startTop;
    // WaitRandom is static, so it is set before any constructor runs, even though it is declared
    // further down.
    _wait = _autoWait.Next(WaitRandom);
    for (int i = 0; i < 2; i++)
    {
      // The left panel sits 5 px left of the shaft, its bottom 6 px above the stop's top. The
      // right one mirrors it at the same height.
      Rectangle left = new(Left - PanelW - 5, (int)_stops[i] - PanelH - 6, PanelW, PanelH);
      Rectangle right = new(Left + Width + 5, left.Y, PanelW, PanelH);
      // The right side is used only when the left is solid and the right is not. When both are
      // solid, the left stays.
      _panels[i] = room.Map.IsSolid(left) && !room.Map.IsSolid(right) ? right : left;
    }
  }

  /// The name the lift's state is saved under.
  public string Id { get; set; }
  /// The stop the lift is at or heading for.
  public int AtStop => _at;
  /// <summary>
  /// This only ever unlocks, never relocks. The stop is clamped to 0 or 1, the platform snaps to
  /// it, any trip is dropped, and a fresh wait starts.
  /// </summary>
  public void Restore(bool unlocked, int stop)
  {
    if (unlocked) _lock.Unlock();
    _at = Math.Clamp(stop, 0, 1);
    Top = _stops[_at];
    _moving = false;
    _wait = _autoWait.Next(WaitRandom);
  }
  private int _at;
  private bool _moving;
  private int _wait;
  private float _lastDelta;
  private int _sound;
  private const int SoundEvery = 45;   /// A moving drive's hum, not a continuous loop.

  /// The pass lock (a null key = any key pass).
  public bool Locked => _lock.Locked;
  public string Key => Locked ? _lock.Key : null;
  public void Lock(string key) => _lock.Lock(key);

  /// A rider standing on the platform top, or someone right by a panel. Forgiving of a pixel of offset
  /// either way - a lift that ignores the button the player pressed is the worse rub.
  private bool Within(Rectangle who, out bool riding, out int panel)
  {
    // Feet must rest exactly on the rounded top and overlap the platform sideways.
    riding = who.Bottom == TopPixel && who.Right > Left && who.Left < Left + Width;
    panel = -1;
    for (int i = 0; i < 2 && !Automatic; i++)
    {
      Rectangle p = _panels[i];
      // The grown panel, 30 by 25 from 6 by 9, is the reach of someone by it.
      p.Inflate(12, 8);
      if (p.IntersectsWith(who)) { panel = i; break; }
    }
    /// Automatic lifts have no panel - a locked one is reached by standing by its platform.
    bool shaft = Automatic && who.IntersectsWith(new Rectangle(Left - 12, TopPixel - Width, 48, 30));
    return riding || panel >= 0 || shaft;
  }

  /// A locked lift is opened with the pass while beside it; an unlocked manual one is sent to its
  /// other stop by a rider or from a panel.
  public LiftPress Press(Rectangle who, bool keyPass, bool up = true)
  {
    if (!Locked)
    {
      // While unlocked, only Up moves a manual, parked lift. The pass on the action key alone does
      // nothing here.
      if (!up || Automatic || _moving) return LiftPress.NotHere;
      bool riding = who.Bottom == TopPixel && who.Right > Left && who.Left < Left + Width;
      for (int i = 0; i < 2; i++)
      {
        Rectangle panel = _panels[i];
        panel.Inflate(12, 8);
        if (!riding && !panel.IntersectsWith(who)) continue;
        /// A rider, or the panel of the stop the lift is at, sends it to the other stop.
        _at = riding || i == _at ? 1 - _at : i;
        _moving = true;
        return LiftPress.Moved;
      }
      return LiftPress.NotHere;
    }
    // The `up` flag is ignored while locked, so the pass on the action key can open it.
    if (!Within(who, out _, out _)) return LiftPress.NotHere;
    if (!_lock.TryUnlock(keyPass))
    {
      Sfx.PlayAt("doordenied", new PointF(Left + Width / 2f, Top));
      return LiftPress.Locked;
    }
    /// An unlocked automatic lift sets off soon.
    _wait = Math.Min(_wait, AutoWaitTicks / 4);
    Sfx.PlayAt("doorunlock", new PointF(Left + Width / 2f, Top));
    return LiftPress.Unlocked;
  }

  public void Update()
  {
    // The lock is updated before any move.
    _lock.Update();
    float before = Top;
    if (_moving)
    {
      float target = _stops[_at];
      // Each step is at most Speed. From 10 to a stop at 12.5 it goes 11, 12, 12.5.
      Top += Math.Clamp(target - Top, -Speed, Speed);
      // Snapping removes float drift, so Top equals the stop exactly.
      if (Math.Abs(Top - target) < 0.001f)
      {
        // Each arrival draws a new wait, so an automatic lift pauses at both ends.
        Top = target;
        _moving = false;
        _wait = _autoWait.Next(WaitRandom);
      }
    }
    else if (Automatic && !Locked && --_wait <= 0)
    {
      _at = 1 - _at;
      _moving = true;
    }
    // This tick's move is what UndoMove takes back.
    _lastDelta = Top - before;
    if (_sound > 0) _sound--;
    // When the hum is not played, it is retried after 15 ticks instead of 45.
    if (_moving && _sound == 0) _sound = Sfx.PlayAt("lift", new PointF(Left + Width / 2f, Top)) ? SoundEvery : 15;
  }

  /// How far the platform top moved this tick.
  public float Delta => _lastDelta;
  /// <summary>
  /// Only Top is put back. The destination and the moving flag stay, so it tries again next tick.
  /// </summary>
  public void UndoMove() { Top -= _lastDelta; _lastDelta = 0; }

  private static readonly Random WaitRandom = new();
  private static readonly SDL.SDL_Color Outline = Palette.Ink;
  private static readonly SDL.SDL_Color Plate = SDLColors.FromRgb(132, 138, 152, 255);
  private static readonly SDL.SDL_Color PlateLight = SDLColors.FromRgb(186, 192, 204, 255);
  private static readonly SDL.SDL_Color PlateDark = SDLColors.FromRgb(70, 74, 88, 255);
  private static readonly SDL.SDL_Color Stripe = SDLColors.FromRgb(226, 168, 60, 255);
  private static readonly SDL.SDL_Color Cable = SDLColors.FromRgb(46, 48, 58, 255);
  private static readonly SDL.SDL_Color PanelBody = SDLColors.FromRgb(58, 62, 76, 255);

  public void Draw(DrawLayer layer, in DrawContext view)
  {
    if (layer == DrawLayer.WallFixtures)
    {
      DrawPanels(view.ScrollX, view.ScrollY, view.Tick);
      return;
    }
    Draw(view.ScrollX, view.ScrollY, view.Tick);
  }

  /// The housing above the higher stop, the two cables down to the platform, and the platform itself.
  public void Draw(int scrollX, int scrollY, int tick)
  {
    _art ??= new LiftArt();
    int x = Left - scrollX;
    int y = TopPixel - scrollY;
    // The housing sits 34 px above the higher stop, which has the smaller y.
    int housing = (int)Math.Min(_stops[0], _stops[1]) - scrollY - 34;
    /// A locked automatic lift shows the key colour on its platform.
    bool locked = Locked && Automatic;
    if (_art.Complete)
    {
      _art.Cable(x + 4, housing + 5, y);
      _art.Cable(x + Width - 5, housing + 5, y);
      _art.Housing(x, housing);
      _art.Platform(x - 1, y - 1);
    }
    else
    {
      Palette.Fill(x + 4, housing + 4, 1, Math.Max(0, y - housing - 4), Cable);
      Palette.Fill(x + Width - 5, housing + 4, 1, Math.Max(0, y - housing - 4), Cable);
      Palette.Fill(x + 1, housing, 22, 4, Outline);
      Palette.Fill(x + 2, housing + 1, 20, 2, PlateDark);
      Palette.Fill(x - 1, y - 1, Width + 2, 7, Outline);
      Palette.Fill(x, y, Width, 5, Plate);
      Palette.Fill(x, y, Width, 1, PlateLight);
      for (int stripe = 0; stripe < Width; stripe += 4)
        Palette.Fill(x + stripe, y + 2, 2, 2, Stripe);
      Palette.Fill(x, y + 4, Width, 1, PlateDark);
    }
    if (locked)
    {
      Palette.Fill(x + Width / 2 - 3, y + 1, 6, 3, Outline);
      Palette.Fill(x + Width / 2 - 2, y + 2, 4, 1, _lock.Colour);
    }
  }

  /// The panels of a manual lift, with the pass lamp under each while locked.
  public void DrawPanels(int scrollX, int scrollY, int tick)
  {
    if (Automatic) return;
    _art ??= new LiftArt();
    for (int i = 0; i < 2; i++)
    {
      Rectangle p = _panels[i];
      int x = p.X - scrollX, y = p.Y - scrollY;
      /// A locked panel blinks after a refused pass; a moving lift blinks two-tone; a parked one lights
      /// the panel of its own stop ready and the other one red.
      if (_art.Complete)
      {
        // Frame 0 is ready, 1 is red, and 2 or 3 blink. A refusal flips every 6 ticks and a moving
        // lift every 10.
        int frame = Locked ? (_lock.Refused > 0 ? 2 + _lock.Refused / 6 % 2 : 1)
          : _moving ? 2 + tick / 10 % 2 : i == _at ? 0 : 1;
        _art.Panel(frame, x - 1, y - 1);
      }
      else
      {
        Palette.Plate(x, y, PanelW, PanelH, PanelBody);
        SDL.SDL_Color color = Locked ? (_lock.Refused > 0 && _lock.Refused / 6 % 2 == 0 ? Palette.Amber : Palette.Red)
          : _moving ? (tick / 10 % 2 == 0 ? Palette.Amber : PanelBody)
          : i == _at ? Palette.ChargeGood : Palette.Red;
        Palette.Fill(x + 1, y + 1, 4, 3, color);
        Palette.Fill(x + 2, y + 5, 2, 3, PlateLight);
      }
      // Each panel gets its own pass lamp.
      _lock.DrawLight(p, scrollX, scrollY, true);
    }
  }

  /// The panels are wall fixtures; the shaft and platform are machinery.
  public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.WallFixtures || layer == DrawLayer.Machinery;
}
