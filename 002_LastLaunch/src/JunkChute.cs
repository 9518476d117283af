using System;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

/// A mouth in a wall: every few seconds it spits out a scrap, and sometimes a power cell - in with the
/// junk so it can't be read from across the yard.
public sealed class JunkChute : IWorldDrawable
{
  public const int MinWait = 150;
  public const int MaxWait = 270;
  public const int PowerCellOneIn = 7;
  public const int MaxPieces = 12;
  private const int OpenTicks = 14;
  public Point Mouth { get; }
  /// <summary>
  /// The box is the playfield's width, centred on the mouth, and reaches from 108 px above the
  /// mouth to 308 px below it. The chute spits only while the camera can see some of this box.
  /// </summary>
  public Rectangle ActiveArea => new(Mouth.X - 192, Mouth.Y - 108, 384, 416);
  public int Alive { get; set; }

  private static readonly SDL.SDL_Color Outline = Palette.Ink;
  private static readonly SDL.SDL_Color Pipe = SDLColors.FromRgb(92, 84, 76, 255);
  private static readonly SDL.SDL_Color PipeLight = SDLColors.FromRgb(136, 124, 108, 255);
  private static readonly SDL.SDL_Color MouthDark = SDLColors.FromRgb(30, 26, 26, 255);

  public void Draw(DrawLayer layer, in DrawContext view)
    => Draw(view.ScrollX, view.ScrollY, view.ViewHeight);

  private readonly Random _random;
  private readonly Timing _every;
  private readonly int _pipeTop;
  private int _wait;
  private int _open;

  public JunkChute(Point mouth, int pipeTop, Random random, Timing? every = null, int? start = null)
  {
    Mouth = mouth;
    _pipeTop = pipeTop;
    _random = random;
    _every = every ?? new Timing(MinWait, MaxWait);
    // The first wait runs from half the minimum (never below 1) up to the maximum. Random.Next
    // leaves out its upper bound, hence the +1. The default gives 75 to 270 ticks, so chutes in a
    // room do not fire in step.
    _wait = start ?? random.Next(Math.Max(1, _every.Min / 2), _every.Max + 1);
  }

  /// Whatever came out, this tick: scrap to crunch the Pilot, a cell to fall to the lava, nothing.
  public (JunkPiece Junk, PowerCell Cell) Update(bool nearScreen)
  {
    // The mouth closes even while nothing can come out.
    if (_open > 0) _open--;
    // The wait counts down only while below the cap and near the screen. The short circuit keeps
    // `--_wait` from running otherwise, so the countdown freezes rather than running out unseen.
    if (Alive >= MaxPieces || !nearScreen || --_wait > 0) return (null, null);
    _wait = _every.Next(_random);
    _open = OpenTicks;
    // The spawn point is two pixels above the bottom of the chute art, or of the plain 10 px
    // shape.
    PointF from = new(Mouth.X, Mouth.Y + ChuteHeight - 2);
    Sfx.PlayAt("junkchute", from);
    // The sideways speed falls in [-0.4, 0.4).
    float vx = (float)(_random.NextDouble() - 0.5) * 0.8f;
    // Next(7) is 0 one time in seven, so PowerCellOneIn = 7 gives a cell on about one spit in
    // seven.
    return _random.Next(PowerCellOneIn) == 0 ? (null, PowerCell.Dropped(from, vx)) : (new JunkPiece(from, vx, _random), null);
  }

  private static (IntPtr Texture, Size Size)? _chuteArt, _pipeArt;

  /// <summary>
  /// This is 10 until the art loads or when it fails, which matches the 10 px plain shape drawn
  /// below.
  /// </summary>
  private static int ChuteHeight => _chuteArt is { Texture: var t } && t != IntPtr.Zero ? _chuteArt.Value.Size.Height : 10;

  /// A mouth, and behind it a drop pipe going up to the machinery floor. The pipe is stacked copies of one
  /// cell, drawn from the bottom so a gap cut off by the top of the screen shows the end of the image rather
  /// than its middle.
  public void Draw(int scrollX, int scrollY, int viewH)
  {
    _chuteArt ??= MachineArt.Load("sprites/junk_chute.png", "junk chutes are drawn as plain shapes");
    _pipeArt ??= MachineArt.Load("sprites/junk_pipe.png", "junk chute pipes are drawn as plain shapes");
    // The pipe top is clamped to 8 px above the view, so the tiling loop never walks far off
    // screen.
    int x = Mouth.X - scrollX, y = Mouth.Y - scrollY, top = Math.Max(_pipeTop - scrollY, -8);
    // Nothing is drawn when the mouth is more than 16 px above the view or the pipe begins below
    // it.
    if (y < -16 || top > viewH) return;
    if (_pipeArt.Value.Texture != IntPtr.Zero)
    {
      int pw = _pipeArt.Value.Size.Width, ph = _pipeArt.Value.Size.Height;
      // Copies stack upward from the mouth. The loop stops once a copy's bottom edge is at or
      // above the top.
      for (int cy = y - ph; cy + ph > top; cy -= ph)
      {
        // Rows above the top are cut from the top of the source. With ph = 16, top = 5 and cy =
        // -3, rows 8 to 15 are drawn at y = 5.
        int from = Math.Max(0, top - cy);
        MachineArt.Blit(_pipeArt.Value.Texture, 0, from, pw, ph - from, x - pw / 2, cy + from);
      }
    }
    else if (y > top)
    {
      Palette.Fill(x - 4, top, 8, y - top, Outline);
      Palette.Fill(x - 3, top, 6, y - top, Pipe);
      Palette.Fill(x - 2, top, 1, y - top, PipeLight);
    }

    if (_chuteArt.Value.Texture != IntPtr.Zero)
    {
      // The art holds two frames side by side: closed on the left, open on the right.
      int w = _chuteArt.Value.Size.Width / 2, h = _chuteArt.Value.Size.Height;
      // The open frame shows for OpenTicks ticks after each spit.
      MachineArt.Blit(_chuteArt.Value.Texture, _open > 0 ? w : 0, 0, w, h, x - w / 2, y);
      return;
    }
    Palette.Fill(x - 7, y, 14, 10, Outline);
    Palette.Fill(x - 6, y + 1, 12, 7, Pipe);
    Palette.Fill(x - 6, y + 1, 12, 1, PipeLight);
    Palette.Fill(x - 4, y + 8, 8, 2, _open > 0 ? MouthDark : Pipe);
  }

  public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Machinery;
}
