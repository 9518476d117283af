using System;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

/// A piece of scrap thrown out by a junk chute. It lies where it falls and is cleared away after a while;
/// it only hurts while it falls fast. Lava burns it.
public sealed class JunkPiece : IWorldDrawable
{
  public const float Damage = 10f;

  private const int Size = 6;
  private const float HitSpeed = 1.2f;
  public const int LifeTicks = 1800;
  private const int BlinkTicks = 120;     /// It flickers for the last couple of seconds before going.

  private static readonly SDL.SDL_Color Lump = SDLColors.FromRgb(110, 104, 100, 255);
  private static readonly SDL.SDL_Color LumpEdge = SDLColors.FromRgb(30, 28, 30, 255);

  private static (IntPtr Texture, Size Size)? _art;

  public int Life { get; private set; } = LifeTicks;
  public bool Done { get; private set; }
  public bool Burned { get; private set; }
  /// Falling fast enough to cut the Pilot.
  public bool Dangerous => !Done && _body.VY >= HitSpeed;
  public Rectangle Bounds => _body.Bounds;

  private readonly LooseBody _body;
  /// Which column of the junk strip this piece wears.
  private readonly int _kind;
  private readonly bool _flip;

  public JunkPiece(PointF from, float vx, Random random)
  {
    /// Centred under the fall point and dropped from the mouth.
    _body = new LooseBody(from.X - Size / 2, from.Y, Size, Size, vx, 0.5f);
    _kind = random.Next(64);
    _flip = random.Next(2) == 0;
  }

  public void Update(Room room)
  {
    if (Done) return;
    // Life drops before the body moves, so on the last tick the piece is removed without moving
    // again.
    if (--Life <= 0)
    {
      Done = true;
      return;
    }
    _body.Update(room);
    // The sound plays only above these landing and wall-hit amounts, so gentler contacts stay
    // silent.
    if (_body.Landed > 1.5f || _body.HitWall > 0.6f)
    {
      Rectangle b = _body.Bounds;
      Sfx.PlayAt("junkland", new PointF(b.X + Size / 2f, b.Bottom));
    }
    // Lava is checked after the move. Burned tells this end apart from running out of Life.
    if (room.Lava.Touches(Bounds)) { Done = true; Burned = true; }
  }

  /// It glances off the Pilot: thrown away from `awayFromX` and up, with no more bouncing.
  public void Glance(float awayFromX)
  {
    float centre = _body.X + Size / 2f;
    // A piece centred exactly on awayFromX is thrown right.
    _body.VX = centre >= awayFromX ? 0.8f : -0.8f;
    // An upward speed is below HitSpeed, so the piece stops being Dangerous at once.
    _body.VY = -1.2f;
    _body.NoMoreBounce();
  }

  public void Draw(DrawLayer layer, in DrawContext view)
    => Draw(view.ScrollX, view.ScrollY, view.Tick);

  public void Draw(int scrollX, int scrollY, int tick)
  {
    // In the last BlinkTicks the piece hides for 4 ticks, then shows for 4.
    if (Done || (Life < BlinkTicks && (tick / 4) % 2 == 0)) return;
    _art ??= MachineArt.Load("sprites/junk.png", "junk is drawn as grey lumps");
    Rectangle b = _body.Bounds;
    int x = b.X - scrollX, y = b.Y - scrollY;
    if (_art.Value.Texture != IntPtr.Zero)
    {
      /// One square frame per lump; the frame is centred on the piece and sits on its bottom edge.
      int frame = _art.Value.Size.Height;
      // The Max stops a strip narrower than it is tall from giving 0 frames and a modulo by zero.
      int frames = Math.Max(1, _art.Value.Size.Width / frame);
      SDL.SDL_Rect src = new() { x = _kind % frames * frame, y = 0, w = frame, h = frame };
      // With an 8-pixel frame: x + 3 - 4 = x - 1, and y + 6 - 8 = y - 2.
      SDL.SDL_Rect dst = new() { x = x + Size / 2 - frame / 2, y = y + Size - frame, w = frame, h = frame };
      SDL.SDL_RenderCopyEx(LastLaunchGame.SdlRenderer, _art.Value.Texture, ref src, ref dst, 0.0, IntPtr.Zero,
        _flip ? SDL.SDL_RendererFlip.SDL_FLIP_HORIZONTAL : SDL.SDL_RendererFlip.SDL_FLIP_NONE);
      return;
    }
    // If the texture did not load, a dark 6x6 square is drawn with a 4x4 grey core.
    Palette.Fill(x, y, Size, Size, LumpEdge);
    Palette.Fill(x + 1, y + 1, Size - 2, Size - 2, Lump);
  }

  public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Pickups;
}
