/*
 * Animates a fixed number of stars over the display and draws one shared sprite at each. Each star
 * holds a screen position plus Z, which serves as its per-update speed in pixels. Update moves
 * every star in the one direction chosen at construction, wrapping stars that leave an edge to the
 * opposite edge; the CENTER_OUT type instead moves stars along their angle theta and re-launches
 * any that leave the screen from the centre. The constructor runs Initialize, so stars are placed
 * before the first Update.
 */
using System;
using ELVIRO.Interfaces;
using SDL2;

namespace ELVIRO
{
    // A starfield scrolling in one fixed direction for the whole run, for a proper
    // left-to-right / right-to-left / center-out / etc. sweep.
    public class StarField : IStarField, IDrawable
    {
        /// <summary>
        /// One entry per star; X and Y are pixel positions, Z the step size, theta the heading in
        /// radians used by the polar movement.
        /// </summary>
        private readonly Point3DVector[] _starfield;
        private readonly SpriteBase _sprite;
        private readonly Random _rnd;
        private readonly STARFIELD_TYPE _type;
        private readonly int _minSpeed;
        private readonly int _maxSpeed;
        private readonly int _voidSize;
        private readonly int _numStars;

        public StarField(STARFIELD_TYPE ftype, SpriteBase sprite, int numStars, int minSpeed, int maxSpeed, int voidSize)
        {
            // The array length and the loops in Draw and Update all rely on the same star count.
            _starfield = new Point3DVector[numStars];
            _type = ftype;
            _numStars = numStars;
            _maxSpeed = maxSpeed;
            _voidSize = voidSize;
            _minSpeed = minSpeed;
            _sprite = sprite;
            _rnd = new Random();
            Initialize();
        }

        private void Initialize()
        {
            float centerWidth = Renderer.Instance.DisplayWidth / 2;
            float centerHeight = Renderer.Instance.DisplayHeight / 2;

            for (int idx = 0; idx < _numStars; ++idx)
            {
                // Z comes from Random.Next with an exclusive upper bound, so minSpeed 1 and
                // maxSpeed 4 give speeds 1, 2 or 3.
                _starfield[idx] = new()
                {
                    X = _rnd.Next(Renderer.Instance.DisplayWidth),
                    Y = _rnd.Next(Renderer.Instance.DisplayHeight),
                    Z = _rnd.Next(_minSpeed, _maxSpeed),
                };

                // The heading points from the screen centre through the star's position, so stars
                // fly radially outward.
                if (_type == STARFIELD_TYPE.CENTER_OUT)
                    _starfield[idx].theta = (float)Math.Atan2(_starfield[idx].Y - centerHeight, _starfield[idx].X - centerWidth);

                // Runs for every type, moving each star one step along theta from its start.
                OffsetPolarStarIncrement(_starfield[idx], 1);
            }
        }

        public void Draw()
        {
            // Each call to the sprite's Draw(x, y) also moves the shared sprite, which ends at the
            // last star's position.
            for (int i = 0; i < _numStars; i++)
                _sprite.Draw((int)_starfield[i].X, (int)_starfield[i].Y);
        }

        // A star sent back out from the centre is not checked again: one that lands off the screen
        // is sent out anew on the next update, so a void wider than the screen can't recurse forever.
        private void OffsetPolarStarIncrement(Point3DVector v, int multiplier = 1, bool respawn = true)
        {
            // Step length is Z times the multiplier: a normal update moves Z pixels, a re-launch
            // moves much further.
            v.X += (float)Math.Cos(v.theta) * v.Z * multiplier;
            v.Y += (float)Math.Sin(v.theta) * v.Z * multiplier;
            // Positions exactly on the display width or height still count as on screen.
            if (respawn && (v.X < 0 || v.X > Renderer.Instance.DisplayWidth || v.Y < 0 || v.Y > Renderer.Instance.DisplayHeight))
            {
                v.X = Renderer.Instance.DisplayWidth / 2;
                v.Y = Renderer.Instance.DisplayHeight / 2;
                // A random heading between -3.14 and 3.13 radians in steps of 0.01, nearly a full
                // turn.
                v.theta = (float)((_rnd.Next(628) - 314) / 100d);
                // Pushes the re-launched star out from the centre so new stars don't clump there.
                // Example: Z 3, void size 50 and a random 100 move it 3 * 150 = 450 pixels;
                // respawn false limits this to one level of recursion.
                OffsetPolarStarIncrement(v, _voidSize + _rnd.Next(Renderer.Instance.DisplayWidth), false);
            }
        }

        public void Update(SDL.SDL_Event e)
        {
            for (int i = 0; i < _numStars; i++)
            {
                // Straight types add or subtract Z on one axis; diagonal types do both, and each
                // axis wraps on its own.
                switch (_type)
                {
                    case STARFIELD_TYPE.TOP_DOWN:
                        _starfield[i].Y = _starfield[i].Y + _starfield[i].Z;
                        // Wraps to the opposite edge rather than re-randomizing, so each star
                        // keeps its column and speed.
                        if (_starfield[i].Y > Renderer.Instance.DisplayHeight) _starfield[i].Y = 0;
                        break;
                    case STARFIELD_TYPE.BOTTOM_UP:
                        _starfield[i].Y = _starfield[i].Y - _starfield[i].Z;
                        if (_starfield[i].Y < 0) _starfield[i].Y = Renderer.Instance.DisplayHeight;
                        break;
                    case STARFIELD_TYPE.LEFT_RIGHT:
                        _starfield[i].X = _starfield[i].X + _starfield[i].Z;
                        if (_starfield[i].X > Renderer.Instance.DisplayWidth) _starfield[i].X = 0;
                        break;
                    case STARFIELD_TYPE.RIGHT_LEFT:
                        _starfield[i].X = _starfield[i].X - _starfield[i].Z;
                        if (_starfield[i].X < 0) _starfield[i].X = Renderer.Instance.DisplayWidth;
                        break;
                    case STARFIELD_TYPE.DIAG_DOWN_LEFT:
                        _starfield[i].Y = _starfield[i].Y + _starfield[i].Z;
                        if (_starfield[i].Y > Renderer.Instance.DisplayHeight) _starfield[i].Y = 0;
                        _starfield[i].X = _starfield[i].X - _starfield[i].Z;
                        if (_starfield[i].X < 0) _starfield[i].X = Renderer.Instance.DisplayWidth;
                        break;
                    case STARFIELD_TYPE.DIAG_DOWN_RIGHT:
                        _starfield[i].Y = _starfield[i].Y + _starfield[i].Z;
                        if (_starfield[i].Y > Renderer.Instance.DisplayHeight) _starfield[i].Y = 0;
                        _starfield[i].X = _starfield[i].X + _starfield[i].Z;
                        if (_starfield[i].X > Renderer.Instance.DisplayWidth) _starfield[i].X = 0;
                        break;
                    case STARFIELD_TYPE.DIAG_UP_LEFT:
                        _starfield[i].Y = _starfield[i].Y - _starfield[i].Z;
                        if (_starfield[i].Y < 0) _starfield[i].Y = Renderer.Instance.DisplayHeight;
                        _starfield[i].X = _starfield[i].X - _starfield[i].Z;
                        if (_starfield[i].X < 0) _starfield[i].X = Renderer.Instance.DisplayWidth;
                        break;
                    case STARFIELD_TYPE.DIAG_UP_RIGHT:
                        _starfield[i].Y = _starfield[i].Y - _starfield[i].Z;
                        if (_starfield[i].Y < 0) _starfield[i].Y = Renderer.Instance.DisplayHeight;
                        _starfield[i].X = _starfield[i].X + _starfield[i].Z;
                        if (_starfield[i].X > Renderer.Instance.DisplayWidth) _starfield[i].X = 0;
                        break;
                    case STARFIELD_TYPE.CENTER_OUT:
                        // Same path as Initialize: move by Z along theta and re-launch from the
                        // centre when off screen.
                        OffsetPolarStarIncrement(_starfield[i], 1);
                        break;
                }
            }
        }
    }
}
