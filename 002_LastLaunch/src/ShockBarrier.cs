using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;
using SDL2;

namespace LastLaunch;

/// <summary>
/// An arc weld barrier: a wall of electricity that carries no body (Wren walks
/// through it like they would through air) and shocks whoever shares its
/// volume while it is up. It runs on a cycle, on for a while and then off for
/// a random time. It warns first too, sparking until the moment it is live.
/// Each barrier is its own circuit unless a level links several of them to one
/// breaker (ShockCircuit).
/// </summary>
public sealed class ShockBarrier : IWorldDrawable
{
    /// <summary>The governing cycle: on for OnTicks, then off for a random
    /// time between MinOff and MaxOff.</summary>
    public const int OnTicks = 90;

    public const int MinOff = 120;

    public const int MaxOff = 180;

    /// <summary>How long the glowing cables warn before the arc is live.</summary>
    public const int WarnTicks = 50;

    /// <summary>Longest run one barrier shocks over; longer walls are several
    /// barriers.</summary>
    public const int MaxSpanTiles = 40;

    /// <summary>The field's width across its run.</summary>
    public const int Thickness = 6;

    /// <summary>What standing in it costs each second.</summary>
    public const float HollisDrainPerSecond = 30f;

    /// <summary>How often an on barrier is heard buzzing. Warning does NOT sound:
    /// the sparking is the warning.</summary>
    public const int SoundEvery = 84;

    // Length of one kink segment along the run, the number of strands, and how
    // many ticks apart the strands are reshuffled.
    private const int Segment = 5;
    private const int Strands = 3;
    private const int Reshape = 2;

    // The colour names a level can give a barrier.
    public static readonly IReadOnlyDictionary<string, SDL.SDL_Color> ColourNames = new Dictionary<string, SDL.SDL_Color>(StringComparer.OrdinalIgnoreCase)
    {
        ["blue"] = ELVIRO.SDLColors.FromRgb(70, 120, 255, 255),
        ["cyan"] = ELVIRO.SDLColors.FromRgb(40, 210, 255, 255),
        ["green"] = ELVIRO.SDLColors.FromRgb(60, 230, 90, 255),
        ["yellow"] = ELVIRO.SDLColors.FromRgb(255, 215, 50, 255),
        ["orange"] = ELVIRO.SDLColors.FromRgb(255, 135, 30, 255),
        ["red"] = ELVIRO.SDLColors.FromRgb(255, 55, 50, 255),
        ["pink"] = ELVIRO.SDLColors.FromRgb(255, 80, 190, 255),
        ["magenta"] = ELVIRO.SDLColors.FromRgb(240, 60, 255, 255),
        ["purple"] = ELVIRO.SDLColors.FromRgb(165, 80, 255, 255),
        ["violet"] = ELVIRO.SDLColors.FromRgb(165, 80, 255, 255),
        ["white"] = ELVIRO.SDLColors.FromRgb(200, 210, 230, 255),
    };

    private static readonly SDL.SDL_Color Housing = ELVIRO.SDLColors.FromRgb(92, 98, 114, 255);
    private static readonly SDL.SDL_Color Coil = ELVIRO.SDLColors.FromRgb(176, 112, 54, 255);
    private static readonly SDL.SDL_Color TipCold = ELVIRO.SDLColors.FromRgb(40, 52, 80, 255);

    private readonly Timing _offTime;
    private readonly ShockColours _colours;
    private readonly Timing _onTime;
    private readonly bool _always;
    private readonly Random _random;

    // Kink offsets, one array per strand, one entry per segment boundary across the span.
    private int _age;
    private readonly int[][] _strands = new int[Strands][];
    private bool _powered = true;
    private int _sinceSound;
    private int _tick;
    private int _on;
    private int _off;
    private int _warmup;

    /// <summary>One barrier along the segment a to b. on/off override the cycle's
    /// timings (defaults OnTicks and MinOff to MaxOff); start sets how far into
    /// its off time the barrier begins, and null picks a random point in the
    /// cycle. always keeps it live instead of cycling.</summary>
    public ShockBarrier(PointF a, PointF b, bool vertical, Random random, Timing? on = null, Timing? off = null, int? start = null, bool always = false, SDL.SDL_Color? colour = null)
    {
        _colours = colour.HasValue ? ShockColours.From(colour.Value) : ShockColours.Default;
        A = a;
        B = b;
        Vertical = vertical;
        _random = random;
        _always = always; // a wall instead of a cycle
        _onTime = on ?? new Timing(OnTicks, OnTicks);
        _offTime = off ?? new Timing(MinOff, MaxOff);
        _on = _onTime.Next(random);
        _off = _offTime.Next(random);
        if (start is { } offset)
        {
            _off = Math.Max(_off, offset);
            _tick = _on + _off - offset;
        }
        else
        {
            _tick = random.Next(_on + _off);
        }

        int segments = Math.Max(2, (int)Math.Round(Length / Segment));
        for (int s = 0; s < Strands; s++)
        {
            _strands[s] = new int[segments + 1];
        }

        Reshuffle();
        _sinceSound = SoundEvery; // buzz as soon as it goes on
    }

    public PointF A { get; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    public bool Powered => _powered;
    public bool PowerReturning { get; set; }
    public PointF B { get; }
    public bool Vertical { get; }

    /// <summary>Length along its run.</summary>
    public float Length => Vertical ? B.Y - A.Y : B.X - A.X;

    /// <summary>The middle of its run, where the hum comes from.</summary>
    public PointF Middle => new((A.X + B.X) / 2f, (A.Y + B.Y) / 2f);

    /// <summary>True while the arc is live.</summary>
    public bool Firing => _powered && _warmup == 0 && (_always || _tick < _on);

    /// <summary>True in the run-up to the next live arc (and up to the first).</summary>
    public bool Warning => _powered && !Firing && (_warmup > 0 || (!_always && _tick >= _on + _off - WarnTicks));

    /// <summary>How far into the warning it is, 0 to just under 1.</summary>
    public float WarnProgress => Warning
        ? _warmup > 0 ? 1f - (_warmup / (float)WarnTicks) : 1f - ((_on + _off - _tick) / (float)WarnTicks)
        : 0f;

    /// <summary>
    /// Switch the whole barrier off, or back on. A barrier switched back on
    /// comes up sparking rather than live.
    /// </summary>
    public void SetPower(bool on)
    {
        if (on == _powered)
        {
            return;
        }

        _powered = on;
        PowerReturning = false;
        _warmup = on ? WarnTicks : 0;

        // A switch says what it did: the charge coming on from one end, the
        // power going off from the other.
        Sfx.PlayAt(Sfx.ElectricSpark, on ? A : B);
    }

    public void RestorePower(bool on)
    {
        _powered = on;
        PowerReturning = false;
        _warmup = on ? WarnTicks : 0;
    }

    /// <summary>The volume the arc does harm in: the span of its run, Thickness
    /// wide and centred on the line between the emitters.</summary>
    public Rectangle Zone
    {
        get
        {
            int g = Thickness / 2;
            return Vertical
                ? new Rectangle((int)A.X - g, (int)A.Y, Thickness, (int)Math.Ceiling(Length))
                : new Rectangle((int)A.X, (int)A.Y - g, (int)Math.Ceiling(Length), Thickness);
        }
    }

    public Rectangle ActiveArea
    {
        get
        {
            Rectangle area = Zone;
            area.Inflate(24, 24);
            return area;
        }
    }

    public static bool TryParseColour(string? text, out SDL.SDL_Color colour)
    {
        colour = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (ColourNames.TryGetValue(text.Trim(), out colour))
        {
            return true;
        }

        string hex = text.Trim();
        if (hex.StartsWith("#", StringComparison.Ordinal))
        {
            hex = hex[1..];
        }

        if (hex.Length != 6 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value))
        {
            return false;
        }

        colour = ELVIRO.SDLColors.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value, 255);
        return true;
    }

    /// <summary>True when something standing in that volume gets shocked this instant.</summary>
    public bool Catches(Rectangle who)
    {
        return Firing && Zone.IntersectsWith(who);
    }

    /// <summary>Advance the cycle and emit the barrier's particles.</summary>
    public void Update(EffectSystem effects, Room room, bool nearScreen)
    {
        _age++;
        if (!_powered)
        {
            return;
        }

        // Coming back on, the barrier warms up first and then starts its cycle live.
        if (_warmup > 0)
        {
            if (--_warmup == 0)
            {
                _tick = 0;
                _sinceSound = SoundEvery;
            }
        }
        else if (!_always)
        {
            _tick++;
            if (_tick >= _on + _off)
            {
                _tick = 0;
                _on = _onTime.Next(_random);
                _off = _offTime.Next(_random);
                _sinceSound = SoundEvery;
            }

            if (_tick == _on + _off - WarnTicks)
            {
                Sfx.PlayAt(Sfx.ElectricSpark, A);
            }
        }

        if (Firing)
        {
            // One buzz every SoundEvery ticks while live, from the middle of the run.
            if (++_sinceSound >= SoundEvery)
            {
                _sinceSound = 0;
                Sfx.PlayAt(Sfx.Shock, Middle);
            }
        }

        if (!nearScreen)
        {
            return;
        }

        // The flicker: the strands take a new shape every few ticks.
        if ((Firing || Warning) && _age % Reshape == 0)
        {
            Reshuffle();
        }

        if (Firing && _random.Next(5) == 0)
        {
            // A pop right at an emitter, off to one side.
            PointF point = _random.Next(2) == 0 ? A : B;
            Sparks(effects, room, point, 1 + _random.Next(2), _random.Next(2) == 0 ? 1 : -1);
        }
        else if (Warning && _random.Next(9) == 0)
        {
            // A little static, not a burst.
            PointF point = _random.Next(2) == 0 ? A : B;
            Sparks(effects, room, point, 1, _random.Next(2) == 0 ? 1 : -1);
        }
    }

    /// <summary>Throw sparks and a flash where the arc meets something, at a
    /// random point of the overlap (or of the target, when there is none).</summary>
    public void Zap(EffectSystem effects, Room room, Rectangle who, int count)
    {
        Rectangle hit = Rectangle.Intersect(Zone, who);
        if (hit.IsEmpty)
        {
            hit = who;
        }

        var point = new PointF(
            hit.X + (float)_random.NextDouble() * hit.Width,
            hit.Y + (float)_random.NextDouble() * hit.Height);

        Sparks(effects, room, point, count, 0);
        var flash = new ColorParticle(PrimitiveShape.Circle, point.X, point.Y, 0, 0, 0, 6, _colours.Core, 7)
        {
            EndColor = ELVIRO.SDLColors.FromRgb(_colours.Glow.r, _colours.Glow.g, _colours.Glow.b, 0),
            EndSize = 1,
        };
        effects.Add(flash);
    }

    private void Sparks(EffectSystem effects, Room room, PointF at, int count, int side)
    {
        for (int i = 0; i < count; i++)
        {
            double angle = (_random.NextDouble() * Math.PI * 2);
            float speed = 0.5f + ((float)_random.NextDouble() * 1.4f);
            float vx = (float)Math.Cos(angle) * speed;
            float vy = (float)Math.Sin(angle) * speed - 0.4f;
            if (side != 0 && !Vertical)
            {
                vx = Math.Abs(vx) * (at.X <= Middle.X ? 1 : -1);
            }
            else if (side != 0)
            {
                vy = Math.Abs(vy) * (at.Y <= Middle.Y ? 1 : -1) - 0.2f;
            }

            effects.Add(new Spark(room, at.X, at.Y, vx, vy, _random.Next(18, 40), _colours.SparkHot, _colours.SparkCool));
        }
    }

    // Fresh kink offsets across the span; the two endpoints (on the emitters) never move.
    // Each interior kink is drawn from a window that grows with its distance from the
    // nearest end, up to half the field's width.
    private void Reshuffle()
    {
        foreach (int[] strand in _strands)
        {
            int last = strand.Length - 1;
            for (int i = 1; i < last; i++)
            {
                int window = Math.Min(Thickness / 2, Math.Min(i, last - i) + 1);
                strand[i] = _random.Next(-window, window + 1);
            }

            strand[0] = strand[last] = 0;
        }
    }

    public bool DrawsOn(DrawLayer layer)
    {
        // The emitters draw with the wall fixtures, the arc with the effects.
        return layer == DrawLayer.WallFixtures || layer == DrawLayer.Effects;
    }

    public void Draw(DrawLayer layer, in DrawContext view)
    {
        if (!ActiveArea.IntersectsWith(new Rectangle(view.ScrollX, view.ScrollY, view.ViewWidth, view.ViewHeight)))
        {
            return;
        }

        if (layer == DrawLayer.WallFixtures)
        {
            DrawEmitter(A, true, in view);
            DrawEmitter(B, false, in view);
            return;
        }

        // Effects: wandering tendrils while warning, the arc while live.
        if (Firing)
        {
            DrawArc(in view);
        }
        else if (Warning)
        {
            DrawTendrils(in view);
        }
    }

    private void DrawEmitter(PointF end, bool first, in DrawContext view)
    {
        int x = (int)Math.Round(end.X) - view.ScrollX;
        int y = (int)Math.Round(end.Y) - view.ScrollY;
        SDL.SDL_Color tip = Firing ? _colours.Core : Warning
            ? (view.Tick / 3 % 2 == 0 ? _colours.Outer : _colours.Tendril)
            : !_powered
                ? (PowerReturning && view.Tick / 8 % 2 == 0 ? Palette.Amber : Palette.ChargeDead)
                : TipCold;
        if (!Vertical)
        {
            int plate = first ? x : x - 5;
            Palette.Plate(plate, y - 4, 5, 8, Housing);
            Palette.Fill(first ? plate + 1 : plate + 2, y - 3, 2, 6, Coil);
            Palette.Fill(first ? plate + 1 : plate + 2, y - 2, 2, 1, Palette.Ink);
            Palette.Fill(first ? plate + 1 : plate + 2, y + 1, 2, 1, Palette.Ink);
            Palette.Fill(first ? plate + 4 : plate, y - 1, 1, 2, tip);
        }
        else
        {
            int plate = first ? y : y - 5;
            Palette.Plate(x - 4, plate, 8, 5, Housing);
            Palette.Fill(x - 3, first ? plate + 1 : plate + 2, 6, 2, Coil);
            Palette.Fill(x - 2, first ? plate + 1 : plate + 2, 1, 2, Palette.Ink);
            Palette.Fill(x + 1, first ? plate + 1 : plate + 2, 1, 2, Palette.Ink);
            Palette.Fill(x - 1, first ? plate + 4 : plate, 2, 1, tip);
        }

        if (Firing || (Warning && view.Tick / 3 % 2 == 0))
        {
            // A glow in front of the emitter: steady while live, blinking and fainter while warning.
            int bx = Vertical ? x : (first ? x + 5 : x - 5);
            int by = Vertical ? (first ? y + 5 : y - 5) : y;
            Palette.FillTranslucent(bx - 3, by - 3, 6, 6, ELVIRO.SDLColors.FromRgb(_colours.Outer.r, _colours.Outer.g, _colours.Outer.b, (byte)(Firing ? 90 : 50)));
        }
    }

    private void DrawArc(in DrawContext view)
    {
        Rectangle area = Zone;
        byte alpha = (byte)(_colours.Glow.a + (view.Tick * 37 % 25));
        if (Vertical)
        {
            Palette.FillTranslucent(area.X - 2 - view.ScrollX, area.Y - view.ScrollY, area.Width + 4, area.Height, ELVIRO.SDLColors.FromRgb(_colours.Glow.r, _colours.Glow.g, _colours.Glow.b, alpha));
        }
        else
        {
            Palette.FillTranslucent(area.X - view.ScrollX, area.Y - 2 - view.ScrollY, area.Width, area.Height + 4, ELVIRO.SDLColors.FromRgb(_colours.Glow.r, _colours.Glow.g, _colours.Glow.b, alpha));
        }

        // The two outer strands are pushed one pixel to either side of their kinks;
        // the core is drawn on top, unshifted.
        DrawStrand(_strands[1], 1f, _colours.Outer, 1, in view); // outer strand, shifted one way
        DrawStrand(_strands[2], 1f, _colours.Outer, -1, in view); // outer strand, shifted the other way
        DrawStrand(_strands[0], 1f, _colours.Core, 0, in view);
    }

    private void DrawTendrils(in DrawContext view)
    {
        // Tendrils that reach further along the span as the arc nears, one from
        // each end, flickering out on some frames.
        if (view.Tick % 5 == 0 || view.Tick % 7 == 0)
        {
            return;
        }

        float share = 0.1f + (0.35f * WarnProgress);
        DrawStrand(_strands[0], share, _colours.Tendril, 0, in view);
        DrawStrand(_strands[1], share, _colours.Tendril, 0, in view, fromB: true);
    }

    /// <summary>Draws the first share of a strand as connected lines, from A or
    /// from B. shift pushes every interior kink sideways by that much.</summary>
    private void DrawStrand(int[] kinks, float share, SDL.SDL_Color colour, int shift, in DrawContext view, bool fromB = false)
    {
        int n = kinks.Length - 1;
        int steps = Math.Max(1, (int)Math.Ceiling(n * share));
        SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, colour.a == 255 ? SDL.SDL_BlendMode.SDL_BLENDMODE_NONE : SDL.SDL_BlendMode.SDL_BLENDMODE_ADD);
        SDL.SDL_SetRenderDrawColor(LastLaunchGame.SdlRenderer, colour.r, colour.g, colour.b, colour.a);
        Point last = Kink(kinks, fromB ? n : 0, n, shift, in view);
        for (int t = 1; t <= steps; t++)
        {
            Point next = Kink(kinks, fromB ? n - t : t, n, shift, in view);
            SDL.SDL_RenderDrawLine(LastLaunchGame.SdlRenderer, last.X, last.Y, next.X, next.Y);
            last = next;
        }

        SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);
    }

    private Point Kink(int[] kinks, int i, int n, int shift, in DrawContext view)
    {
        float along = i / (float)n;
        int off = kinks[i] + (i == 0 || i == n ? 0 : shift);
        float x = A.X + ((B.X - A.X) * along);
        float y = A.Y + ((B.Y - A.Y) * along);
        if (Vertical)
        {
            x += off;
        }
        else
        {
            y += off;
        }

        return new Point((int)Math.Round(x) - view.ScrollX, (int)Math.Round(y) - view.ScrollY);
    }
}

public sealed class ShockCircuit : IMachine
{
    /// <summary>How long before a timed cut ends the barriers show that power
    /// is returning: two seconds at sixty ticks a second.</summary>
    public const int ReturnWarnTicks = 120;

    private readonly List<ShockBarrier> _barriers = new();
    private int _offLeft;
    private int _lastCut;

    public ShockCircuit(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IReadOnlyList<ShockBarrier> Barriers => _barriers;

    public bool Powered => _barriers.Count == 0 || _barriers[0].Powered;

    public bool CutForAWhile => !Powered && _offLeft > 0;

    /// <summary>Link a barrier to this circuit.</summary>
    public void Add(ShockBarrier barrier)
    {
        _barriers.Add(barrier);
    }

    /// <summary>Centre of the group, for placing the beep.</summary>
    public PointF Center
    {
        get
        {
            float x = 0, y = 0;
            foreach (ShockBarrier barrier in _barriers)
            {
                x += barrier.Middle.X;
                y += barrier.Middle.Y;
            }

            return _barriers.Count == 0 ? PointF.Empty : new PointF(x / _barriers.Count, y / _barriers.Count);
        }
    }

    /// <summary>
    /// Flip the power: off with no timer, or back on.
    /// </summary>
    public void NextSetting()
    {
        Toggle(null);
    }

    public void Toggle(int? offTicks)
    {
        if (Powered)
        {
            SetPower(false);
            _offLeft = offTicks is > 0 ? offTicks.Value : 0;
            _lastCut = _offLeft;
        }
        else
        {
            SetPower(true);
        }
    }

    // A timed cut brings every barrier in the group back up together.
    public void Update()
    {
        if (_offLeft <= 0)
        {
            return;
        }

        _offLeft--;
        foreach (ShockBarrier barrier in _barriers)
        {
            barrier.PowerReturning = _offLeft <= ReturnWarnTicks;
        }

        if (_offLeft == 0)
        {
            SetPower(true);
        }
    }

    // Put back the saved state: every barrier dark or live, and no pending relight.
    public void Restore(bool powered)
    {
        _offLeft = 0;
        foreach (ShockBarrier barrier in _barriers)
        {
            barrier.RestorePower(powered);
        }
    }


    private void SetPower(bool on)
    {
        if (on)
        {
            _offLeft = 0;
        }

        foreach (ShockBarrier barrier in _barriers)
        {
            barrier.SetPower(on);
        }
    }

    private string What => _barriers.Count > 1 ? "ARC BARRIERS" : "ARC BARRIER";

    public string Status
    {
        get
        {
            if (!Powered)
            {
                return _offLeft <= 0 ? What + " POWER CUT" : What + " POWER CUT FOR " + Math.Max(1, (int)Math.Round(_lastCut / 60f)) + " S";
            }

            return What + " POWER ON";
        }
    }

    public int Screen => Powered ? 5 : 6;
}

public readonly struct ShockColours
{
    // Every colour of a barrier's picture, all derived from the one colour the level gives it.

    /// <summary>The glow around the arc.</summary>
    public readonly SDL.SDL_Color Glow;

    public readonly SDL.SDL_Color Outer;

    public readonly SDL.SDL_Color Core;

    public readonly SDL.SDL_Color Tendril;

    public readonly SDL.SDL_Color SparkHot;

    public readonly SDL.SDL_Color SparkCool;

    private ShockColours(SDL.SDL_Color glow, SDL.SDL_Color outer, SDL.SDL_Color core, SDL.SDL_Color tendril, SDL.SDL_Color hot, SDL.SDL_Color cool)
    {
        Glow = glow;
        Outer = outer;
        Core = core;
        Tendril = tendril;
        SparkHot = hot;
        SparkCool = cool;
    }

    /// <summary>The blue a barrier gets when its level never says otherwise.</summary>
    public static readonly ShockColours Default = new(
        ELVIRO.SDLColors.FromRgb(70, 120, 255, 40),
        ELVIRO.SDLColors.FromRgb(90, 150, 255, 200),
        ELVIRO.SDLColors.FromRgb(232, 244, 255, 255),
        ELVIRO.SDLColors.FromRgb(120, 170, 255, 170),
        ELVIRO.SDLColors.FromRgb(225, 240, 255, 255),
        ELVIRO.SDLColors.FromRgb(50, 80, 190, 255));

    /// <summary>The whole visual vocabulary from one colour.</summary>
    public static ShockColours From(SDL.SDL_Color c) => new(
        Mix(c, 0f, 40),
        Mix(c, 0.15f, 200),
        Mix(c, 0.88f, 255),
        Mix(c, 0.3f, 170),
        Mix(c, 0.85f, 255),
        ELVIRO.SDLColors.FromRgb((byte)(c.r * 0.6f), (byte)(c.g * 0.6f), (byte)(c.b * 0.6f), 255));

    private static SDL.SDL_Color Mix(SDL.SDL_Color c, float white, byte alpha)
        => ELVIRO.SDLColors.FromRgb((byte)(c.r + ((255 - c.r) * white)), (byte)(c.g + ((255 - c.g) * white)), (byte)(c.b + ((255 - c.b) * white)), alpha);
}
