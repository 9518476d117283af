using ELVIRO;
using System.Drawing;
using SDL2;

namespace LastLaunch;

/// <summary>
/// One player body: an integer position for collision plus sub-pixel remainders. The Wren and
/// Hollis differ only in what their factory methods set.
/// </summary>
public sealed class Character
{
    // Gravity and jump arcs are measured in pixels per fixed-tick-squared.
    private const float Gravity = 0.22f;
    private const float MaxFall = 4.5f;
    /// <summary>
    /// Applied on every rising tick with jump released, not just once. From a Wren jump at -4.9,
    /// one released tick plus gravity gives about -2.0, and the next about -0.67.
    /// </summary>
    private const float JumpCutFactor = 0.45f;
    private const int CoyoteTicks = 6;       // jump still allowed after leaving a ledge
    private const int JumpBufferTicks = 6;   // jump still fires if pressed just before landing

    /// <summary>
    /// The remainders hold movement under one pixel that is not yet applied, so slow speeds still
    /// add up over ticks.
    /// </summary>
    private int _coyote;
    private int _jumpBuffer;
    private float _remX;
    private float _remY;

    // Horizontal distance run on the ground (drives the sprite's run
    // animation and the footsteps) and distance climbed on ladders.
    private float _runDistance;
    /// <summary>
    /// A run frame every 6 pixels. With 4 frames per step, that is a footstep every 24 pixels.
    /// </summary>
    private const float PixelsPerRunFrame = 6f;
    private const int RunFramesPerStep = 4;

    private const float PixelsPerClimbFrame = 5f;
    private float _climbDistance;

    // Battery cost and the low-charge slowdown (Hollis only).
    private const float DrainPerPixelWalked = 0.03f;
    private const float DrainPerPixelClimbed = 0.04f;
    private const float DrainPerJump = 0.5f;
    public const float LowCharge = 25f;             // below this, battery things slow
    private const float MinSpeedFactor = 0.4f;      // full slowdown at 0%

    // The Wren's health caps at MaxHealth and goes down at 0. The
    // "down" animation plays at LowHealth and below.
    public const float MaxHealth = 100f;
    public const float LowHealth = 25f;
    // Falls from up to SafeFallTiles are free; each tile beyond that costs
    // FallHealth* / FallBattery*.
    public const int SafeFallTiles = 10;
    private const float FallHealthBase = 15f;       // cost of a just-over-safe fall
    private const float FallHealthPerTile = 5f;     // each tile past the threshold
    private const float FallBatteryBase = 5f;       // Hollis only
    private const float FallBatteryPerTile = 2f;
    private int _airTop;                            // lowest height (highest tile) of this fall

    // Crouched speed.
    public const float CrawlSpeed = 0.45f;
    // Body height while crouched.
    public const int CrouchHeight = 11;

    public float BeltPush { get; private set; } = 1f;
    public CharacterId Id { get; }
    public string Name { get; }
    public SDL.SDL_Color Color { get; }
    public int Width { get; }
    public int Height { get; private set; }
    public int StandHeight { get; }
    public float RunSpeed { get; }
    public float Acceleration { get; }
    public float JumpSpeed { get; }
    public float ClimbSpeed { get; }
    public bool Climbing { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public float VX { get; set; }   // settable so a room can pin the player while scripted
    public float VY { get; set; }   // e.g. held against a descending elevator car
    public bool OnGround { get; private set; }
    public PointF Center { get { return new PointF(X + Width / 2f, Y + Height / 2f); } }
    public bool UsesBattery { get; private set; }
    public float Battery { get; set; } = 100f;
    private const int FireCooldownTicks = 14;   // about 0.23 seconds
    private const int ShootPoseTicks = 16;      // extra time holding the shoot pose after the last shot
    private int _fireCooldown;
    private int _shootPose;
    private Aim _aim;

    private int _stun;              // ticks of no control (hurt reaction, just respawned)
    private int _invulnerable;      // ticks of near-immunity after being hurt or respawned
    private const int InvulnerableTicks = 90;
    private const float HitBatteryCost = 8f;

    // Players don't blend into the belt: while airborne their own motion
    // dominates, and the belt's shove fades over a few ticks.
    private float _drift;
    private const float AirDriftKeep = 0.985f;

    /// <summary>
    /// Linear from 0.4 at empty to 1 at LowCharge, so 12.5% charge gives 0.7. It never goes below
    /// 0.4 because charge is clamped at 0, and it is always 1 without a battery.
    /// </summary>
    public float SpeedFactor { get { return UsesBattery && Battery < LowCharge ? MinSpeedFactor + (1f - MinSpeedFactor) * System.Math.Max(0f, Battery) / LowCharge : 1f; } }

    // 50% to 100% reads green, 25% to 50% yellow, below 25% red - and a darker, flashing red once things are really critical.
    public static SDL.SDL_Color ChargeColor(float charge)
    {
        // Exactly 50 reads yellow, and so does exactly 25.
        if (charge > 50f) return Palette.ChargeGood;
        if (charge >= 25f) return Palette.ChargeLow;
        // Below 10%, the colour alternates every 250 ms of wall-clock time, not game ticks.
        return charge < 10f && (System.Environment.TickCount64 / 250) % 2 == 0 ? Palette.ChargeDead : Palette.Red;
    }

    // The Wren has health; falls and hazards wear it down.
    public bool HasHealth { get; private set; }
    public float Health { get; set; } = MaxHealth;
    public bool Down { get { return HasHealth && Health <= 0f; } }

    // Set on the tick a fall exceeds the safe distance (the tiles past the
    // threshold); 0 otherwise.
    public float HardLanding { get; private set; }
    public bool CanCrouchAndShoot { get; private set; }
    public bool Crouching { get; private set; }
    public bool Crawling { get { return Crouching && OnGround && System.Math.Abs(VX) > 0.1f && _shootPose == 0; } }

    public string StepSound { get; set; }
    public CharacterSprite Sprite { get; set; }
    public Inventory Inventory { get; private set; }
    public bool Armed { get { return Inventory != null && Inventory.SelectedItem == ItemKind.ArcPistol; } }
    public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } }

    public int Facing { get; private set; } = 1;
    private int _lastStep = -1;

    // Pickups from the most recent Update: a medpatch the Wren just used, up
    // to 40 points actually restored (nothing when health is already full).
    public float Healed { get; private set; }
    public bool HealthAlreadyFull { get; private set; }

    // A shot fired during the most recent Update, if any: where the barrel
    // is, and which way it's pointing. Cleared at the start of every Update so
    // a caller always sees either exactly one shot, or nothing at all.
    public (PointF origin, PointF direction)? Shot { get; private set; }

    // An item the most recent Update threw away with Drop, if any - what it
    // is, where it fell, and the flavour line it came with. Same latched
    // convention as Shot.
    public (ItemKind item, PointF at, string context)? Dropped { get; private set; }

    // Where the barrel rises from relative to the feet, mirrored when facing left.
    private static Point MuzzleOffset(Aim aim, bool crouching)
    {
        if (crouching) return new Point(7, -7);
        return aim == Aim.Up ? new Point(4, -22)
            : aim == Aim.Diagonal ? new Point(7, -20)
            : new Point(7, -12);
    }

    private Character(CharacterId id, string name, SDL.SDL_Color color, int width, int height,
                     float runSpeed, float acceleration, float jumpSpeed, float climbSpeed)
    {
        ClimbSpeed = climbSpeed;
        Id = id;
        Name = name;
        Color = color;
        Width = width;
        Height = height;
        StandHeight = height;
        RunSpeed = runSpeed;
        Acceleration = acceleration;
        JumpSpeed = jumpSpeed;
    }

    // Wren: precise, carries an inventory and can crouch and shoot.
    public static Character CreateWren()
    {
        return new Character(CharacterId.Wren, "WREN", Palette.Wren,
            width: 8, height: 18,
            runSpeed: 1.6f, acceleration: 0.25f,   // her own (nimbler) feel
            jumpSpeed: 4.9f, climbSpeed: 1.3f)
        {
            Sprite = CharacterSprite.Wren,
            StepSound = "wrenstep",
            HasHealth = true,
            CanCrouchAndShoot = true,
            Inventory = new Inventory(),
        };
    }

    // Hollis: wider, slower, runs on a battery, pushed less by belts.
    public static Character CreateHollis()
    {
        return new Character(CharacterId.Hollis, "HOL-15", Palette.Hollis,
            width: 12, height: 22,
            runSpeed: 1.1f, acceleration: 0.15f,   // heavier and slower
            jumpSpeed: 3.6f, climbSpeed: 0.9f)
        {
            Sprite = CharacterSprite.Hollis,
            StepSound = "hollisstep",
            UsesBattery = true,
            BeltPush = 0.3f,
        };
    }

    // Carry by a belt or lift while standing still - the player body owns
    // integer positions, so the floor is never a source of drifting subpixels.
    public bool Carry(int dx, int dy, Room room)
    {
        var next = new Rectangle(X + dx, Y + dy, Width, Height);
        // A blocked move is refused whole, never shortened.
        if (room.Map.IsSolid(next)) return false;
        X += dx;
        Y += dy;
        // Being carried resets the fall start, so riding a lift down never counts as a fall.
        _airTop = Y;
        return true;
    }

    // Restore at the checkpoint, with a brief non-interruptible drop-in.
    public void Respawn(Point feet)
    {
        PlaceFeetAt(feet);
        _drift = 0f;
        _stun = 30;     // the drop in: unable to act for half a second or so
        _invulnerable = InvulnerableTicks;
        OnGround = true;
    }


    public bool Electrocute(float fromX)
    {
        if (!HasHealth || Down) return false;
        // Knocked away from the source. A source exactly at the centre pushes right.
        int direction = X + Width / 2f >= fromX ? 1 : -1;
        Climbing = false; VX = direction * 1.6f; VY = Crouching ? -1f : -1.8f;
        _remX = _remY = 0f; _stun = 60; _invulnerable = 0;
        // Takes all remaining health, so the Wren goes Down. Returns false for a body without
        // health or one already down.
        TakeDamage(Health);
        return true;
    }

    // Ongoing hazard contact: unlike a hit, this doesn't respect
    // invulnerability frames.
    public void Burn(float damage) => TakeDamage(damage);

    // Put both feet down at a point.
    public void PlaceFeetAt(Point feet)
    {
        X = feet.X - Width / 2;
        Y = feet.Y - Height;
        VX = VY = 0f;
        _remX = _remY = 0f;
        Climbing = false;
        Crouching = false;
        // Height is restored before Y is set again, so a crouched body also ends with its feet on
        // the point.
        Height = StandHeight;
        Y = feet.Y - Height;
        _airTop = Y;
    }

    public void UseBattery(float percent) => Drain(percent);

    // True when the hit landed (never while invulnerable).
    public bool Hurt(float fromX, float damage)
    {
        if (_invulnerable > 0) return false;
        int direction = X + Width / 2f >= fromX ? 1 : -1;
        Climbing = false;
        // Hollis gets lighter knockback and half the stun.
        VX = direction * (UsesBattery ? 1.2f : 2f);
        VY = Crouching ? -1f : -2f;
        _remX = _remY = 0f;
        _stun = UsesBattery ? 20 : 40;
        _invulnerable = InvulnerableTicks;
        // Drain affects only battery users and TakeDamage only health users, so each character
        // pays in its own resource.
        Drain(HitBatteryCost);
        TakeDamage(damage);
        if (UsesBattery) Sfx.PlayAt("hollishit", Center);
        return true;
    }

    private void TakeDamage(float damage)
    {
        // Zero or negative damage does nothing. Health never drops below 0, and the grunt plays
        // only when damage applies.
        if (HasHealth && damage > 0f)
        {
            Health = System.Math.Max(0f, Health - damage);
            Sfx.PlayAt("grunt", Center);
        }
    }

    // Punishing falls for both. Anything up to SafeFallTiles is free; beyond
    // that it costs 15 health plus 5 per further tile (and battery for Hollis).
    private void Landed(int tileHeight)
    {
        // Fall length in tiles, from the highest point reached. A 12-tile fall gives past 2 and
        // extra 1, costing 20 health and 7 battery. A 10.5-tile fall costs 15 and 5.
        float distance = (float)(Y - _airTop) / tileHeight;
        if (distance <= SafeFallTiles) return;
        float past = distance - SafeFallTiles;
        float extra = System.Math.Max(0f, past - 1f);      // each farther tile hurts more: 15, +5/tile
        TakeDamage(FallHealthBase + FallHealthPerTile * extra);
        Drain(FallBatteryBase + FallBatteryPerTile * extra);
        VX = 0f; _remX = 0f;
        // Max keeps any longer stun or invulnerability that is already running.
        _stun = System.Math.Max(_stun, UsesBattery ? 15 : 30);
        _invulnerable = System.Math.Max(_invulnerable, 45);
        HardLanding = past;
    }

    private void Drain(float percent)
    {
        if (UsesBattery) Battery = System.Math.Max(0f, Battery - percent);
    }

    // Fires the arc pistol while the action key is held, at most once per cooldown.
    private void TryFire(PlayerControls input)
    {
        // Counts down before the input checks, so the cooldown still runs while stunned or
        // unarmed. It pauses while climbing, since Update returns before TryFire.
        if (_fireCooldown > 0) _fireCooldown--;
        if (!Armed || input == null || !input.ActionHeld || _fireCooldown > 0) return;

        // Straight ahead unless up is held; diagonal when up and a direction
        // are held together, straight up when only up is held. Crouched shots
        // always go forward.
        int horizontal = (input.Right ? 1 : 0) - (input.Left ? 1 : 0);
        if (horizontal != 0) Facing = horizontal;
        _aim = Crouching || !input.Up ? Aim.Forward : horizontal != 0 ? Aim.Diagonal : Aim.Up;

        var muzzle = MuzzleOffset(_aim, Crouching);
        // Mirrors around the body's centre column: an offset of 7 becomes -8 facing left.
        int offsetX = Facing > 0 ? muzzle.X : -muzzle.X - 1;
        var origin = new PointF(X + Width / 2f + offsetX, Y + Height + muzzle.Y);
        var direction = _aim == Aim.Up ? new PointF(0, -1)
            : _aim == Aim.Diagonal ? new PointF(Facing * 0.70710678f, -0.70710678f)
            : new PointF(Facing, 0);
        Shot = (origin, direction);
        _fireCooldown = FireCooldownTicks;
        _shootPose = ShootPoseTicks;
    }

    public enum Aim { Forward, Diagonal, Up }

    // Hold down while on solid ground to crouch; stand back up only when
    // there's room, so ducking under something low works. Runs before
    // TryFire so the pose matches the body on the same tick.
    private void UpdateCrouch(PlayerControls input, Room room)
    {
        // Only a grounded, non-climbing body that can crouch.
        bool want = CanCrouchAndShoot && input != null && input.Down && OnGround && !Climbing;
        if (want && !Crouching)
        {
            // Y moves down by the height lost, so the feet keep their place.
            Y += StandHeight - CrouchHeight;   // feet stop where they are
            Height = CrouchHeight;
            Crouching = true;
        }
        else if (!want && Crouching)
        {
            var standUp = new Rectangle(X, Y - (StandHeight - CrouchHeight), Width, StandHeight);
            // With something overhead, the body stays crouched even after Down is released.
            if (!room.Map.IsSolid(standUp))
            {
                Y = standUp.Y;
                Height = StandHeight;
                Crouching = false;
            }
        }
    }

    public bool Invulnerable { get { return _invulnerable > 0; } }

    public void Update(PlayerControls input, Room room)
    {
        // The latched results are cleared first, so each one reports only this tick.
        HardLanding = 0f;
        Shot = null;
        Dropped = null;
        Healed = 0f;
        HealthAlreadyFull = false;
        if (_shootPose > 0) _shootPose--;
        // A downed body and a stunned one both run physics, just with no input.
        if (Down) input = null;
        if (_invulnerable > 0) _invulnerable--;

        if (_stun > 0)
        {
            _stun--;
            input = null;   // mid-reaction - no saving or catching yourself
        }

        // Inventory keys - edge-triggered like jump, so holding one doesn't
        // spin through the whole list.
        if (Inventory != null && input != null)
        {
            if (input.PrevItemPressed) Inventory.Cycle(-1);
            if (input.NextItemPressed) Inventory.Cycle(1);
            if (input.DropPressed && Inventory.SelectedItem != ItemKind.None)
            {
                var thrown = Inventory.TakeSelected(out var context);
                Dropped = (thrown, new PointF(X + Width / 2f, Y + Height), context);
            }
            // A medpatch restores up to 40, so at 80 health it heals 20. At full health it is
            // kept, and only HealthAlreadyFull is set.
            if (input.ActionPressed && Inventory.SelectedItem == ItemKind.MedPatch)
            {
                if (Health >= MaxHealth)
                {
                    HealthAlreadyFull = true;       // keep it, say something first
                }
                else
                {
                    Inventory.TakeSelected();
                    float before = Health;
                    Health = System.Math.Min(MaxHealth, Health + 40f);
                    Healed = Health - before;
                }
            }
        }

        // Holding fire blocks grabbing a ladder.
        bool shooting = Armed && input != null && input.ActionHeld;

        // Grab a ladder only with W or S - catching one in passing otherwise
        // would pull a player who is standing on it (or walking past it) up or
        // down without their say.
        if (!Climbing && !Crouching && input != null && !shooting && (input.Up || input.Down) && TryGrabLadder(input.Up, room))
        {
            Climbing = true;
            _shootPose = 0;
        }

        // Climbing skips crouch, firing, gravity, belts and landing damage. _airTop resets so that
        // a fall off the ladder is measured from where the climb ended.
        if (Climbing)
        {
            _drift = 0f;
            Climb(input, room);
            _airTop = Y;
            return;
        }

        UpdateCrouch(input, room);
        TryFire(input);

        int direction = 0;
        if (input != null)
        {
            if (input.Left) direction -= 1;
            if (input.Right) direction += 1;
        }
        if (direction != 0) Facing = direction;

        // Shooting on the ground commits the feet - the body stands its
        // ground while the arm fires, which keeps the pose readable.
        bool shootFixed = _shootPose > 0 && OnGround;
        float target = shootFixed ? 0f : direction * (Crouching ? CrawlSpeed : RunSpeed) * SpeedFactor;
        // Braking in the shoot pose uses double acceleration: the Wren stops from 1.6 in four
        // ticks.
        VX = Approach(VX, target, shootFixed ? Acceleration * 2f : Acceleration);

        // Buffered, edge-triggered jump with coyote time.
        _coyote = OnGround ? CoyoteTicks : System.Math.Max(0, _coyote - 1);
        _jumpBuffer = input != null && input.JumpPressed ? JumpBufferTicks : System.Math.Max(0, _jumpBuffer - 1);

        // If the stand-up box is blocked, the body stays crouched and the jump below does not
        // fire. The buffer keeps counting down meanwhile.
        if (_jumpBuffer > 0 && _coyote > 0 && Crouching)
        {
            // jumping out of a crouch first stands the body up, if there's room
            var standUp = new Rectangle(X, Y - (StandHeight - CrouchHeight), Width, StandHeight);
            if (!room.Map.IsSolid(standUp))
            {
                Y = standUp.Y;
                Height = StandHeight;
                Crouching = false;
            }
        }
        if (_jumpBuffer > 0 && _coyote > 0 && !Crouching)
        {
            VY = -JumpSpeed;
            Drain(DrainPerJump);
            Sfx.PlayAt("jump", Center);
            _jumpBuffer = 0;
            // Both are cleared so that one press and one ledge give exactly one jump.
            _coyote = 0;
        }

        // Releasing the jump early cuts the arc short for tap-vs-hold control; a hop with
        // no control (hurt, stunned) keeps its arc.
        if (VY < 0f && input != null && !input.JumpHeld)
            VY *= JumpCutFactor;

        VY = System.Math.Min(VY + Gravity, MaxFall);

        // A belt adds a sideways shove, which fades while airborne.
        float belt = OnGround ? room.BeltSpeedUnder(Bounds) : 0f;
        // On the ground the drift is set straight from the belt, scaled by BeltPush. Airborne, it
        // decays by 1.5% per tick, to about 40% after 60 ticks.
        _drift = OnGround ? belt * BeltPush : _drift * AirDriftKeep;
        if (System.Math.Abs(_drift) < 0.01f) _drift = 0f;
        _remX += VX + _drift;
        _remY += VY;
        // Truncation rounds toward zero, so each remainder keeps its sign and stays under one
        // pixel. 1.7 moves 1 and keeps 0.7; -1.7 moves -1 and keeps -0.7.
        int moveX = (int)System.Math.Truncate(_remX);
        int moveY = (int)System.Math.Truncate(_remY);
        _remX -= moveX;
        _remY -= moveY;

        var hit = new MoveHit();
        var resolved = room.Map.MoveAndCollide(Bounds, moveX, moveY, out hit, false);

        // A moving lift can become the standing surface on the tick the player
        // crosses its shelf - resume from the shelf, otherwise the body passes
        // through and falls out of the shaft permanently.
        if (VY >= 0f && room.LandOnLift(resolved.X, Width, Y + Height, resolved.Bottom, out var liftTop))
        {
            // HitY is set so velocity and remainder clear below, as on solid ground.
            resolved.Y = liftTop - Height;
            hit.HitY = true;
        }

        // Hollis pays for every step that actually covered ground.
        if (OnGround)
        {
            // Measured before X takes the resolved position. A blocked step covers nothing;
            // otherwise the stride is the smaller of the speed and the distance actually moved
            // plus belt drift. Pushing against a wall therefore neither drains Hollis nor plays
            // footsteps.
            float stride = hit.HitX ? 0f : System.Math.Min(System.Math.Abs(VX), System.Math.Abs(resolved.X - X) + System.Math.Abs(_drift));
            _runDistance += stride;
            Drain(stride * DrainPerPixelWalked);
            if (stride > 0f) Footsteps();
        }

        X = resolved.X;
        Y = resolved.Y;

        if (hit.HitX) { VX = 0f; _remX = 0f; }
        if (hit.HitY) { VY = 0f; _remY = 0f; }

        var wasOnGround = OnGround;
        OnGround = room.IsGround(Bounds);
        // Standing never carries downward speed into the next tick.
        if (OnGround && VY > 0f)
        {
            VY = 0f;
            _remY = 0f;
        }

        if (!OnGround)
        {
            // Min keeps the smallest Y, which is the highest point of this time in the air.
            _airTop = System.Math.Min(_airTop, Y);
            return;
        }
        // Must run before _airTop resets below, because Landed measures the fall from it.
        if (!wasOnGround) Landed(room.Map.TileHeight);
        _airTop = Y;
    }

    // Horizontal probe offsets from the body's centre when looking for a
    // ladder: the centre first, then a little to either side.
    private static readonly int[] LadderReach = { 0, -6, 6 };

    // Up searches the whole height of the body for any segment, down only the
    // tile right under the feet.
    private bool TryGrabLadder(bool up, Room room)
    {
        int tileH = room.Map.TileHeight;
        int column = -1, row = -1;
        foreach (int reach in LadderReach)
        {
            int c = (X + Width / 2 + reach) / room.Map.TileWidth;
            if (up)
            {
                // The row check stops at the first, highest ladder tile the body overlaps.
                for (int r = Y / tileH; r <= (Y + Height - 1) / tileH && row < 0; r++)
                    if (room.IsLadder(c, r)) row = r;
            }
            else if ((Y + Height) % tileH == 0 && room.IsLadder(c, (Y + Height) / tileH))
            {
                // body stands exactly on top of the ladder
                row = (Y + Height) / tileH;
            }
            if (row >= 0)
            {
                column = c;
                break;
            }
        }
        if (row < 0) return false;

        int snappedX = room.LadderCenterX(column, row) - Width / 2;
        // A ladder whose snapped position overlaps solid tiles can't be grabbed.
        if (room.Map.IsSolid(new Rectangle(snappedX, Y, Width, Height))) return false;
        X = snappedX;
        if (!up) Y += 1;   // one pixel down so IsGround can't also be true here and clip back out next tick
        VX = VY = 0f;
        _remX = _remY = 0f;
        OnGround = false;
        return true;
    }

    private void Climb(PlayerControls input, Room room)
    {
        if (input != null && input.JumpPressed)
        {
            Climbing = false;
            // Letting go with a horizontal input kicks off in that direction.
            int leap = (input.Right ? 1 : 0) - (input.Left ? 1 : 0);
            if (leap != 0) Facing = leap;
            // Letting go keeps 60% of the jump, so the Wren leaves at 2.94 upward.
            VX = leap * RunSpeed;
            VY = -JumpSpeed * 0.6f;
            return;
        }

        float dy = 0f;
        if (input != null && input.Up) dy = -ClimbSpeed * SpeedFactor;
        // Down wins when both are held.
        if (input != null && input.Down) dy = ClimbSpeed * SpeedFactor;
        // sub-pixel climb input accumulates across ticks - never silently dropped
        _remY += dy;
        int moveY = (int)System.Math.Truncate(_remY);
        _remY -= moveY;
        var climbHit = new MoveHit();
        var resolvedClimbMove = room.Map.MoveAndCollide(Bounds, 0, moveY, out climbHit, true);
        // Uses the resolved move, so climbing into a ceiling neither animates nor drains.
        _climbDistance += System.Math.Abs(resolvedClimbMove.Y - Y);
        Drain(System.Math.Abs(resolvedClimbMove.Y - Y) * DrainPerPixelClimbed);
        Y = resolvedClimbMove.Y;

        int tileX = (X + Width / 2) / room.Map.TileWidth;
        int tileH = room.Map.TileHeight;
        // checked between the feet and the head
        bool onLadder = false;
        for (int r = Y / tileH; r <= (Y + Height - 1) / tileH; r++)
            if (room.IsLadder(tileX, r)) onLadder = true;

        // Climbing only ends off the top or bottom of the ladder, or on reaching the floor while climbing down.
        if (!onLadder || (climbHit.Landed && dy > 0f))
        {
            Climbing = false;
            _remY = 0f;
            OnGround = room.IsGround(Bounds);
        }
    }

    private static float Approach(float value, float target, float amount)
    {
        // Never overshoots the target.
        if (value < target) return System.Math.Min(value + amount, target);
        if (value > target) return System.Math.Max(value - amount, target);
        return value;
    }

    // Blink while recently hurt (classic damage flicker) - the invulnerability
    // window, not stun, so the player sees exactly how long they're safe.
    public void Draw(int scrollX, int scrollY, bool highlight)
    {
        // Hidden on alternate four-tick spans of invulnerability. A downed body never flickers.
        if (_invulnerable > 0 && (_invulnerable / 4) % 2 == 1 && !Down) return;   // classic damage flicker
        var (x, y) = (X - scrollX, Y - scrollY);

        if (Sprite != null)
        {
            // Hollis's glow is the live battery level (green, then yellow, then red) - the Wren has no battery, so none.
            SDL.SDL_Color? light = UsesBattery ? ChargeColor(Battery) : null;
            // A one-pixel bob that toggles every 3 pixels crawled.
            int quiverOffset = Crawling ? ((int)(_runDistance / 3f) % 2) : 0; // a slight bob while crawling
            Sprite.Draw(CurrentFrame(), x + Width / 2, y + Height - quiverOffset, light);
            // A bright marker above the sprite's head, drawn over the sprite
            // so it reads against dark terrain - the classic "you are here" marker.
            if (highlight && !Down)
            {
                // The marker sits 3 pixels above the top of the sprite cell.
                int dotX = x + Width / 2, dotY = y + Height - Sprite.Cell - 3;
                Palette.Fill(dotX - 1, dotY, 3, 1, Palette.White);
                Palette.Fill(dotX, dotY + 1, 1, 1, Palette.White);
            }
            return;
        }

        // placeholder: no sprite strip to draw, keep every player visible
        // purely in code so the room stays testable without art.
        Palette.Fill(x, y, Width, Height, Color);

        // A simple visor block so facing direction reads at a glance.
        Palette.Fill(Facing > 0 ? x + Width - 3 : x + 1, y + 3, 2, 2, Palette.Black);

        if (highlight)
            Palette.Outline(x - 1, y - 1, Width + 2, Height + 2, Palette.White);
    }

    private int CurrentFrame()
    {
        // Climbing alternates frames 11 and 12 every 5 pixels climbed.
        if (Climbing) return CharacterSprite.Climb + ((int)(_climbDistance / PixelsPerClimbFrame) % 2);
        // Standing still resets the run distance and the last step, so the next run starts on the
        // first run frame and sounds a footstep at once.
        int frame;
        bool pose = Sprite.HasShooting;
        if (Down && OnGround && Sprite.HasDown) frame = CharacterSprite.Down;
        else if (pose && _shootPose > 0) frame = Crouching ? CharacterSprite.CrouchShoot
            : _aim == Aim.Up ? CharacterSprite.ShootUp
            : _aim == Aim.Diagonal ? CharacterSprite.ShootDiagonal
            : CharacterSprite.Shoot;
        else if (pose && Crouching) frame = CharacterSprite.Crouch;
        else if (!OnGround) frame = VY < 0f ? CharacterSprite.Jump : CharacterSprite.Fall;
        else if (System.Math.Abs(VX) > 0.2f) frame = CharacterSprite.RunRight + ((int)(_runDistance / PixelsPerRunFrame) % CharacterSprite.RunFrames);
        else { frame = CharacterSprite.StandRight; _runDistance = 0f; _lastStep = -1; }
        // Left-facing frames sit LeftOffset later in the strip.
        return Facing >= 0 ? frame : frame + Sprite.LeftOffset;
    }

    private void Footsteps()
    {
        if (StepSound == null || System.Math.Abs(VX) <= 0.2f || Crouching) return;   // crawling stays quiet
        // The step index changes every 24 pixels run (6 per frame, 4 frames per step), and each
        // index sounds once.
        int step = (int)(_runDistance / PixelsPerRunFrame / RunFramesPerStep);
        if (step == _lastStep) return;
        _lastStep = step;
        Sfx.PlayAt(StepSound, new PointF(X + Width / 2f, Y + Height));
    }
}

public sealed class CharacterSprite
{
    // Storyboard: Drawing/jpg/arcadeassets_character_animations.jpg -
    // one row of squares per character, frames left to right; the left-facing
    // twin's frame = right-facing index + LeftOffset.
    public const int StandRight = 0;
    public const int RunRight = 1, RunFrames = 8;
    public const int Jump = 9, Fall = 10, Climb = 11;
    public const int Down = 13;
    public const int Crouch = 14;
    public const int CrouchShoot = 15;
    public const int Shoot = 16;
    public const int ShootDiagonal = 17;
    public const int ShootUp = 18;

    private static CharacterSprite _wren, _hollis;
    /// <summary>
    /// The tried flags stop a failed load, which gives null, from being retried on every access.
    /// </summary>
    private static bool _wrenTried, _hollisTried;

    private readonly nint _texture;
    private readonly int _frames;
    private readonly System.Collections.Generic.List<Point>[] _lights;

    public int Cell { get; }

    // dots hidden in the sprite's own cells for things an outline atlas can't
    // show by itself - a status light, say - drawn in code on the right
    // frame instead of baked into the image, so there's still exactly one
    // art file per character.
    public static readonly (byte r, byte g, byte b) LightKey = (90, 230, 120);

    /// <summary>
    /// The strip holds the right-facing frames followed by their left-facing twins in the same
    /// order.
    /// </summary>
    public int LeftOffset { get { return _frames / 2; } }

    // a strip with only ordinary frames (no Down/shoot columns) lacks these
    // states; CurrentFrame only uses them on a strip known to include them.
    public bool HasDown { get { return LeftOffset > Down; } }
    public bool HasShooting { get { return LeftOffset > ShootUp; } }

    private CharacterSprite(nint texture, int frames, int cell, System.Collections.Generic.List<Point>[] lights)
    {
        Cell = cell;
        _lights = lights;
        _texture = texture;
        _frames = frames;
    }

    public static CharacterSprite Wren { get { if (!_wrenTried) { _wrenTried = true; _wren = Load("sprites/wren.png"); } return _wren; } }
    public static CharacterSprite Hollis { get { if (!_hollisTried) { _hollisTried = true; _hollis = Load("sprites/hollis.png"); } return _hollis; } }

    public static CharacterSprite Load(string file)
    {
        // Sprites load through GameAssets - a packed asset alone, nothing
        // written out at runtime.
        if (!GameAssets.Exists(file))
        {
            System.Console.WriteLine($"Sprite {file} is not embedded (see tools/draw_*.py); using a placeholder box.");
            return null;
        }
        var (texture, size) = new SdlImageLoader(LastLaunchGame.SdlRenderer).LoadImage(GameAssets.Resource(file));
        // Width must be a whole number of square cells. A strip 16 pixels tall and 608 wide gives
        // 38 frames, 19 per facing, so both optional sets are present.
        if (texture == System.IntPtr.Zero || size.Height <= 0 || size.Width % size.Height != 0)
        {
            System.Console.WriteLine($"Sprite {file} could not be loaded or is not a strip of square cells; using a placeholder box.");
            return null;
        }
        int cell = size.Height, frames = size.Width / size.Height;
        return new CharacterSprite(texture, frames, cell, FindLights(file, cell, frames));
    }

    // one list per frame - every solid pixel of LightKey in that frame's cell.
    private static System.Collections.Generic.List<Point>[] FindLights(string file, int cell, int frames)
    {
        var lights = new System.Collections.Generic.List<Point>[frames];
        for (int i = 0; i < frames; i++) lights[i] = new System.Collections.Generic.List<Point>();
        try
        {
            var image = StbImageSharp.ImageResult.FromMemory(GameAssets.ReadBytes(file), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            for (int f = 0; f < frames; f++)
                for (int y = 0; y < cell; y++)
                    for (int x = 0; x < cell; x++)
                    {
                        // Byte offset into the RGBA buffer: four bytes per pixel, row by row
                        // across the whole strip.
                        int i = (y * image.Width + f * cell + x) * 4;
                        // Only fully opaque pixels of the exact key colour count.
                        if (image.Data[i] == LightKey.r && image.Data[i + 1] == LightKey.g && image.Data[i + 2] == LightKey.b && image.Data[i + 3] == 255)
                            lights[f].Add(new Point(x, y));
                    }
        }
        catch (System.Exception ex)
        {
            // A failure leaves every frame with an empty list. The sprite still draws, just
            // without lights.
            System.Console.WriteLine($"Could not read status lights from {file}: {ex.Message}");
        }
        return lights;
    }

    // Draws frame N of the strip, centred on (feetCenterX, feetY) - so the
    // feet always land on the same spot regardless of the sprite's cell
    // size.
    // light: optional emphasis color for the lights above.
    public void Draw(int frame, int feetCenterX, int feetY, SDL.SDL_Color? light = null)
    {
        // An out-of-range frame draws nothing.
        if (frame < 0 || frame >= _frames) return;
        var source = new SDL.SDL_Rect { x = frame * Cell, y = 0, w = Cell, h = Cell };
        var dest = new SDL.SDL_Rect { x = feetCenterX - Cell / 2, y = feetY - Cell, w = Cell, h = Cell };
        SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, _texture, ref source, ref dest);
        // Light points are offsets from the cell's top-left corner and are drawn over the sprite.
        if (light.HasValue && _lights[frame].Count > 0)
        {
            var color = light.Value;
            SDL.SDL_SetRenderDrawColor(LastLaunchGame.SdlRenderer, color.r, color.g, color.b, 255);
            foreach (var p in _lights[frame])
                SDL.SDL_RenderDrawPoint(LastLaunchGame.SdlRenderer, dest.x + p.X, dest.y + p.Y);
        }
    }
}
