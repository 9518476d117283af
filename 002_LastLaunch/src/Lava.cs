using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

/// Lava cells of a room. The Pilot dies on touching it; Wren takes WrenDamage from it instead.
public sealed class Lava : IWorldDrawable
{
  public const float WrenDamage = 35f;

  private const int TicksPerFrame = 9;
  private static (IntPtr Texture, Size Size)? _art;

  private readonly bool[,] _cells;
  private readonly int _tw, _th;
  private readonly List<Point> _surface = [];
  private int _bubble;
  private const int BubbleEvery = 90;     /// Ticks between bubbling sounds.
  private readonly Random _random = new();

  public Lava(bool[,] cells, int tileWidth, int tileHeight)
  {
    _cells = cells;
    _tw = tileWidth;
    _th = tileHeight;
    // A cell is surface when it is lava and has no lava above it, or lies in the top row. The grid
    // is indexed [row, column].
    for (int row = 0; row < cells.GetLength(0); row++)
      for (int column = 0; column < cells.GetLength(1); column++)
        if (cells[row, column] && (row == 0 || !cells[row - 1, column])) _surface.Add(new Point(column, row));
  }

  public bool Any => _surface.Count > 0;
  /// <summary>
  /// Anything outside the grid is never lava.
  /// </summary>
  public bool At(int column, int row) =>
    row >= 0 && row < _cells.GetLength(0) && column >= 0 && column < _cells.GetLength(1) && _cells[row, column];

  public bool Touches(Rectangle box)
  {
    // An empty box touches nothing. Without this, (Right - 1) could fall left of Left.
    if (box.Width <= 0 || box.Height <= 0) return false;
    // Right and Bottom are exclusive, so the last pixel is at -1. With 8 px tiles, a box at X = 6
    // and 4 wide covers pixels 6 to 9, which is columns 0 and 1. Both ends are clamped into the
    // grid.
    int left = Math.Max(0, box.Left / _tw), right = Math.Min(_cells.GetLength(1) - 1, (box.Right - 1) / _tw);
    int top = Math.Max(0, box.Top / _th), bottom = Math.Min(_cells.GetLength(0) - 1, (box.Bottom - 1) / _th);
    for (int row = top; row <= bottom; row++)
      for (int column = left; column <= right; column++)
        if (_cells[row, column]) return true;
    return false;
  }

  /// Whether lava lies within `margin` of the box at its sides or below it.
  public bool Near(Rectangle box, int margin) => Touches(new Rectangle(box.X - margin, box.Y, box.Width + margin * 2, box.Height + margin));

  /// A sizzle, sparks and smoke where something falls into the lava.
  public void Burn(PointF where, ELVIRO.EffectSystem effects, Room room)
  {
    Sfx.PlayAt("sizzle", where);
    for (int i = 0; i < 12; i++)
    {
      // Screen y grows downward, so -π/2 points up. The spread is ±0.9 radians.
      double angle = -Math.PI / 2 + (_random.NextDouble() * 2 - 1) * 0.9;   /// Up, roughly, with a spread.
      float speed = 0.5f + (float)_random.NextDouble() * 1.4f;
      // Gravity is 0.06, life is 12 to 25 ticks, and every third particle is the pale colour.
      effects.AddColorParticle(PrimitiveShape.Point, where.X, where.Y, (float)Math.Cos(angle) * speed,
        (float)Math.Sin(angle) * speed, 0.06f, _random.Next(12, 26), i % 3 == 0 ? White : EmberColour, 4f);
    }
    /// A few grey puffs of smoke.
    for (int i = 0; i < 4; i++)
      effects.Add<SmokePuff>(new SmokePuff(room, where.X + _random.Next(-3, 4), where.Y - 2f,
        (float)(_random.NextDouble() - 0.5) * 0.4f, 0.35f + (float)_random.NextDouble() * 0.3f,
        _random.Next(50, 90), SDLColors.FromRgb(90, 84, 80, 150), 3f, 8f));
  }

  private static readonly SDL.SDL_Color Crust = SDLColors.FromRgb(120, 30, 16, 255);
  private static readonly SDL.SDL_Color Hot = SDLColors.FromRgb(236, 96, 30, 255);
  private static readonly SDL.SDL_Color White = SDLColors.FromRgb(255, 214, 120, 255);
  private static readonly SDL.SDL_Color EmberColour = SDLColors.FromRgb(255, 150, 60, 255);

  /// Every so often a bubbling sound from the loudest surface cell, and now and then a spark off a random
  /// surface cell that is on screen.
  public void Update(EffectSystem effects, Camera camera, Room room)
  {
    if (_bubble > 0) _bubble--;
    else if (_surface.Count > 0)
    {
      // With nothing audible, loudest stays 0 and the sound is not tried.
      PointF mouth = PointF.Empty;
      float loudest = 0;
      foreach (Point tile in _surface)
      {
        // This is the top centre of the cell.
        PointF at = new(tile.X * _tw + _tw / 2f, tile.Y * _th);
        float near = Sfx.VolumeAt(at);
        // Only a strictly louder cell replaces the pick, so the first of equally loud cells wins.
        if (near <= loudest) continue;
        loudest = near;
        mouth = at;
      }
      // When nothing is heard or the sound does not play, it tries again in 30 ticks instead of
      // 90.
      _bubble = loudest > 0.01f && Sfx.PlayAt("lavaloop", mouth) ? BubbleEvery : 30;
    }
    // On average one tick in six tries a spark.
    if (_surface.Count == 0 || _random.Next(6) != 0) return;
    Point cell = _surface[_random.Next(_surface.Count)];
    // The spark starts one pixel below the surface, somewhere across the cell's width.
    float x = cell.X * _tw + (float)_random.NextDouble() * _tw, y = cell.Y * _th + 1;
    if (!camera.IsVisible(new Rectangle((int)x - 4, (int)y - 16, 8, 20), 0)) return;   /// Off screen, nobody sees it.
    effects.Add<Ember>(new Ember(room, x, y, 0.5f + (float)_random.NextDouble() * 0.5f, _random.Next(30, 60), _random));
  }

  public void Draw(DrawLayer layer, in DrawContext view)
    => Draw(view.ScrollX, view.ScrollY, view.ViewWidth, view.ViewHeight, view.Tick);

  /// An animated, glowing surface, with crust below it.
  public void Draw(int scrollX, int scrollY, int viewW, int viewH, int tick)
  {
    if (_surface.Count == 0) return;
    _art ??= MachineArt.Load("sprites/lava.png", "lava is drawn as plain colours");
    // Only the cells within the view are visited. (scrollX + viewW) / _tw includes a partly shown
    // last column, clamped to the grid.
    int first = Math.Max(0, scrollX / _tw), last = Math.Min(_cells.GetLength(1) - 1, (scrollX + viewW) / _tw);
    int firstRow = Math.Max(0, scrollY / _th), lastRow = Math.Min(_cells.GetLength(0) - 1, (scrollY + viewH) / _th);
    for (int row = firstRow; row <= lastRow; row++)
      for (int column = first; column <= last; column++)
      {
        if (!_cells[row, column]) continue;
        bool surface = row == 0 || !_cells[row - 1, column];
        // Offsetting by column * 3 + row keeps neighbouring cells out of step. A frame lasts 9
        // ticks and there are four of them.
        int frame = (tick / TicksPerFrame + column * 3 + row) % 4;
        int x = column * _tw - scrollX, y = row * _th - scrollY;
        if (_art.Value.Texture != IntPtr.Zero)
        {
          int w = _art.Value.Size.Width / 8, h = _art.Value.Size.Height;   /// Eight frames: four surface, then four crust.
          MachineArt.Blit(_art.Value.Texture, ((surface ? 0 : 4) + frame) * w, 0, w, h, x, y);
          continue;
        }
        Palette.Fill(x, y, _tw, _th, surface ? Hot : Crust);
        if (!surface) continue;
        Palette.Fill(x, y, _tw, 1, White);
        // `*` binds before `%`, so the tooth sits at 0, 2, 4 or 6 px, wrapped to the tile width.
        Palette.Fill(x + frame * 2 % _tw, y + 2, 2, 1, White);   /// A different bright tooth each frame.
      }
  }

  public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Surfaces;
}
