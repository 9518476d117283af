using System;
using System.Drawing;
using ELVIRO;
using SDL2;

namespace LastLaunch;

/// <summary>
/// A small creature that walks the ground until it runs out of floor or walls,
/// then turns around. When it hits the player it freezes and grinds sparks for a
/// while before setting off again in the same direction.
/// </summary>
public sealed class Crawler : IWorldDrawable
{
    public const int Width = 14;
    public const int Height = 8;
    public const int MaxHealth = 3;

    public const float Damage = 20f;

    const float Speed = 0.45f;
    const float Gravity = 0.2f;
    const float MaxFall = 4f;
    const int PauseAfterHit = 40;
    const int FlipMinTicks = 180;
    const int FlipMaxTicks = 260;
    const float PixelsPerWalkFrame = 3f;
    const int SkitterEvery = 45;

    // One frame is 20x14, drawn centred on the crawler's feet. Four walking frames and
    // two upside-down ones face right; the next six are the same facing left.
    const int CellW = 20, CellH = 14, Frames = 6;
    const int FlippedFrame = 4;

    static IntPtr _texture;
    static bool _textureTried;

    readonly Random _random;
    float _x, _y, _vy;
    int _dir;
    float _walked;
    int _pause;
    int _flipped; // ticks left upside down; while this runs Hit deals double and the touch hurts no one
    bool _onGround;
    int _flash;
    int _skitter;
    int _health = MaxHealth;

    public Crawler(Point feet, int direction, Random random)
    {
        _random = random;
        _x = feet.X - Width / 2f;
        _y = feet.Y - Height;
        _dir = direction >= 0 ? 1 : -1;
    }

    /// <summary>
    /// Flooring rather than casting keeps negative positions right: an _x of -0.5 lands in pixel
    /// column -1, not 0.
    /// </summary>
    public Rectangle Bounds => new(
        (int)Math.Floor(_x), (int)Math.Floor(_y), Width, Height);

    public bool Dead { get; private set; }

    /// <summary>An id for this crawler, set by whoever places it.</summary>
    public string? Id { get; set; }

    /// <summary>
    /// Loses health. Upside down it takes double.
    /// </summary>
    public void Hit(int damage, EffectSystem effects, Room room)
    {
        if (Dead) return;
        // A flipped crawler takes double, so a 2-point hit upside down costs 4 and kills outright
        // from full health.
        _health -= Flipped ? damage * 2 : damage;
        _flash = 10;
        var c = Bounds;
        float cx = c.X + Width / 2f, cy = c.Y + Height / 2f;
        // A hit that does not kill only flashes. On the kill shot the body bursts
        // apart instead, and the core puffs off on its own.
        if (_health > 0)
        {
            Sfx.PlayAt("bolthit", new PointF(cx, cy));
            return;
        }
        Dead = true;
        Sfx.PlayAt("crawlerdie", new PointF(cx, cy));
        var armor = new[]
        {
            SDLColors.FromRgb(214, 128, 70),
            SDLColors.FromRgb(170, 90, 52),
            SDLColors.FromRgb(118, 124, 138),
            SDLColors.FromRgb(74, 76, 88)
        };
        for (int i = 0; i < 14; i++)
        {
            // Aimed straight up (-π/2) and spread up to 1.4 radians either way, so the armour
            // flies mostly upward.
            double angle = -Math.PI / 2 + (_random.NextDouble() * 2 - 1) * 1.4;
            float speed = 0.8f + (float)_random.NextDouble() * 1.8f;
            var colour = armor[i % armor.Length];
            effects.Add(new Spark(room, cx, cy,
                (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed,
                _random.Next(50, 90), colour, SDLColors.FromRgb(60, 50, 50))
            {
                Shape = PrimitiveShape.Rect,
                StartSize = 2f,
                EndSize = 1f
            });
        }
        for (int i = 0; i < 8; i++)
        {
            double angle = _random.NextDouble() * Math.PI * 2;
            float speed = 0.5f + (float)_random.NextDouble() * 1.5f;
            effects.AddColorParticle(PrimitiveShape.Circle, cx, cy,
                (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed,
                0.04f, _random.Next(8, 16), Bolt.Core, 4f);
        }
    }

    /// <summary>Upside down and sparking. Cannot be stopped once it starts.</summary>
    public bool Flipped => _flipped > 0;

    public void Flip()
    {
        if (Flipped) return;
        // Next excludes its upper bound, hence the +1 so FlipMaxTicks itself can come up.
        _flipped = _random.Next(FlipMinTicks, FlipMaxTicks + 1);
        _vy = -1.6f;
        // Cleared so that after landing it walks on instead of finishing a grind left from before
        // the flip.
        _pause = 0;
    }

    public void Update(Room room, Character[] characters, EffectSystem effects)
    {
        if (Dead) return;
        if (_flash > 0) _flash--;
        float dx = 0;
        // Only one of flip, grind pause and walking runs in a tick, in that order of priority.
        if (_flipped > 0)
        {
            if (--_flipped == 0) _vy = -1.2f; // drops off the ceiling
        }
        else if (_pause > 0)
        {
            _pause--;
            // A pair of sparks every 6 ticks, the last one on the tick the pause reaches 0.
            if (_pause % 6 == 0) GrindSparks(effects);
        }
        else if (_onGround)
        {
            if (BlockedAhead(room)) _dir = -_dir;
            dx = _dir * Speed;
        }
        // A belt carries it in any state, flipped or paused included.
        if (_onGround) dx += room.BeltSpeedUnder(Bounds);

        // From rest, 0.2 a tick reaches the 4-pixel cap after 20 ticks.
        _vy = Math.Min(_vy + Gravity, MaxFall);
        Move(room, dx, _vy);

        if (room.Lava.Touches(Bounds))
        {
            Dead = true;
            var lavaC = Bounds;
            room.Lava.Burn(new PointF(lavaC.X + Width / 2f, lavaC.Y + Height / 2f), effects, room);
            return;
        }

        if (_skitter > 0) _skitter--;
        if (dx != 0 && _skitter == 0)
        {
            var cc = Bounds;
            // When the sound plays the next waits 45 ticks; when it does not, it tries again after
            // 10.
            _skitter = Sfx.PlayAt("crawler",
                new PointF(cc.X + Width / 2f, cc.Y + Height / 2f)) ? SkitterEvery : 10;
        }

        // Touch damage is checked after the move, so it uses this tick's position.
        if (Flipped || _pause > 0) return;

        // An upside-down crawler is harmless, and so is one that has just hit someone.
        var bounds = Bounds;
        foreach (var character in characters)
            if (character.Bounds.IntersectsWith(bounds) &&
                character.Hurt(_x + Width / 2f, Damage))
            {
                // Only the first character whose Hurt returns true pauses it; a refused Hurt
                // leaves it walking.
                _pause = PauseAfterHit;
                return;
            }
    }

    bool BlockedAhead(Room room)
    {
        var bounds = Bounds;
        // A one-pixel strip just outside the leading edge; Right is already one past the last
        // column.
        int frontX = _dir > 0 ? bounds.Right : bounds.X - 1;
        var ahead = new Rectangle(frontX, bounds.Y, 1, bounds.Height);
        return room.Map.IsSolid(ahead) || !room.IsGround(ahead); // at a ledge, turn around
    }

    void Move(Room room, float dx, float dy)
    {
        var bounds = Bounds;
        // Steps are whole pixels between floored positions: _x 10.8 plus 0.45 floors to 11, a step
        // of 1.
        int stepX = (int)Math.Floor(_x + dx) - bounds.X;
        int stepY = (int)Math.Floor(_y + dy) - bounds.Y;
        var hit = default(MoveHit);
        var stopped = room.Map.MoveAndCollide(bounds, stepX, stepY, out hit, false);
        // Without a collision the fractional position is kept, so slow speeds still add up.
        _x = hit.HitX ? stopped.X : _x + dx;
        _y = hit.HitY ? stopped.Y : _y + dy;
        // A lift passes up through the floor from below but stands on the way down.
        if (dy >= 0 && !hit.HitY && room.LandOnLift(stopped.X, Width, bounds.Bottom, stopped.Bottom, out var surface))
        {
            _y = surface - Height;
            hit.HitY = true;
        }
        // Upside down, a wall stops it without turning it round.
        if (hit.HitX && !Flipped) _dir = -_dir;
        if (hit.HitY) _vy = 0;

        // Counts whole pixels actually moved sideways, belt included; it drives the walking
        // frames.
        _walked += Math.Abs(stopped.X - bounds.X);
        _onGround = room.IsGround(Bounds);
    }

    /// <summary>A lift under it moved it up or down.</summary>
    public void Carry(int dy, Room room)
    {
        var here = Bounds;
        int newTop = here.Y + dy;
        // The whole box is tested at the new height; if any of it is solid the lift leaves it
        // behind.
        if (!room.Map.IsSolid(new Rectangle(here.X, newTop, here.Width, here.Height)))
        {
            _y += dy;
            _vy = 0;
        }
    }

    /// <summary>Little sparks thrown off the ground in front of it, sliding along.</summary>
    void GrindSparks(EffectSystem effects)
    {
        float fromX = _dir > 0 ? _x + Width + 2 : _x - 2;
        for (int i = 0; i < 2; i++)
            effects.AddColorParticle(PrimitiveShape.Circle,
                fromX,
                _y + Height - 3,
                (float)(_random.NextDouble() - 0.5) * 1.2f,
                -0.4f - (float)_random.NextDouble() * 0.6f,
                0.08f, _random.Next(10, 20),
                Palette.Amber, 4f);
    }

    public void Draw(int scrollX, int scrollY)
    {
        if (Dead) return;
        // Blinks in two-tick steps while the flash runs out.
        if (_flash > 0 && _flash / 2 % 2 == 1) return;
        var b = Bounds;
        int cx = b.X + Width / 2 - scrollX;
        int bottom = b.Bottom - scrollY;
        var texture = Texture();
        if (texture == IntPtr.Zero)
        {
            Palette.Fill(b.X - scrollX, b.Y - scrollY, Width, Height, Palette.Red);
            return;
        }
        int frame = Flipped
            ? FlippedFrame + _flipped / 8 % 2 // waves its legs the other way round
            : (int)(_walked / PixelsPerWalkFrame) % 4;
        // Left-facing frames start at 6 in the same strip.
        if (_dir < 0) frame += Frames;
        var source = new SDL.SDL_Rect { x = frame * CellW, y = 0, w = CellW, h = CellH };
        // Bottom is one past the last row, so the cell's bottom row sits on the crawler's lowest
        // pixel row.
        var dest = new SDL.SDL_Rect { x = cx - CellW / 2, y = bottom - (CellH - 1), w = CellW, h = CellH };
        SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, texture, ref source, ref dest);
    }

    static IntPtr Texture()
    {
        if (!_textureTried)
        {
            // Set before loading so a failure is reported once and not retried every frame.
            _textureTried = true;
            // Made by tools/draw_crawler.py: twelve frames, six facing right and the
            // same six facing left.
            if (GameAssets.Exists("sprites/crawler.png"))
            {
                var (texture, size) = new SdlImageLoader(LastLaunchGame.SdlRenderer)
                    .LoadImage(GameAssets.Resource("sprites/crawler.png"));
                // The strip must be exactly 20*6*2 = 240 by 14.
                if (texture != IntPtr.Zero && size is { Width: CellW * Frames * 2, Height: CellH })
                    _texture = texture;
                else
                    Console.WriteLine($"Sprite sprites/crawler.png should be " +
                        $"{CellW * Frames * 2} x {CellH}; using a placeholder box.");
            }
            else Console.WriteLine("Sprite sprites/crawler.png is not embedded " +
                "(see tools/draw_crawler.py); using a placeholder box.");
        }
        return _texture;
    }

    public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Enemies;
    public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY);
}
