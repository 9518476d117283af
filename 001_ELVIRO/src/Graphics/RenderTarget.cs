using System;
using System.Drawing;
using SDL2;

namespace ELVIRO
{
    /// <summary>
    /// An off-screen drawing surface: everything drawn between <see cref="Begin"/> and <see cref="End"/>
    /// lands on <see cref="Texture"/> instead of on the window.
    ///
    /// Because the target is a real surface, a <see cref="Camera"/> can zoom it with <see cref="DrawZoomed"/>, while
    /// anything drawn straight onto the window afterwards is left as it was.
    ///
    /// <para>
    /// <b>It is a window asset.</b> Create it once it has a renderer, use it, and <see cref="Dispose"/> it yourself.
    /// Rebuilding one every frame recreates the GPU target.
    /// </para>
    /// </summary>
    public sealed class RenderTarget : IDisposable
    {
        private readonly IntPtr _renderer;
        private IntPtr _texture;

        /// <summary>The render target that was in effect before <see cref="Begin"/>, restored by <see cref="End"/>.</summary>
        private IntPtr _previous;

        private bool _active;

        /// <summary>Creates a target of the given size for the <see cref="Renderer"/> singleton.</summary>
        public RenderTarget(int width, int height, bool smooth = false)
            : this(Renderer.Instance.SDLRenderer, width, height, smooth) { }

        /// <summary>Creates a target of the given size for the given SDL renderer.</summary>
        /// <param name="sdlRenderer">The renderer the target belongs to. One target is only ever valid on the renderer
        /// that created it.</param>
        /// <param name="width">Width of the target, in window pixels.</param>
        /// <param name="height">Height of the target, in window pixels.</param>
        /// <param name="smooth">Linear filtering rather than nearest. Leave it off for a pixel-art scene: any filtering softens the
        /// edges of what it draws.</param>
        /// <remarks>
        /// If the renderer cannot draw to textures (the software renderer cannot), the target is left without one:
        /// <see cref="Begin"/> returns false and drawing does nothing, so scene code needs no capability check of its own.
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException">Width or height is less than one.</exception>
        public RenderTarget(IntPtr sdlRenderer, int width, int height, bool smooth = false)
        {
            if (width < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "A render target must be at least 1 pixel wide.");
            }
            if (height < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(height), "A render target must be at least 1 pixel high.");
            }

            // Set before the support check, so Width and Height hold even on a target that never
            // gets a texture.
            _renderer = sdlRenderer;
            Width = width;
            Height = height;

            if (!Supported(sdlRenderer))
            {
                Console.WriteLine("RenderTarget: this renderer cannot draw to textures; drawing straight to the window.");
                return; //Valid but unusable: Begin returns false and everything else does nothing.
            }

            // The format carries an alpha channel, so a transparent Clear survives into the
            // composite. TARGET access is what lets SDL_SetRenderTarget draw into it.
            _texture = SDL.SDL_CreateTexture(sdlRenderer, SDL.SDL_PIXELFORMAT_ARGB8888, (int)SDL.SDL_TextureAccess.SDL_TEXTUREACCESS_TARGET, width, height);
            if (_texture == IntPtr.Zero)
            {
                // A failed creation is treated like an unsupported renderer: the object stays
                // valid but unusable.
                Console.WriteLine($"RenderTarget: could not create a {width} x {height} target ({SDL.SDL_GetError()}).");
                return;
            }

            SDL.SDL_SetTextureScaleMode(_texture, smooth ? SDL.SDL_ScaleMode.SDL_ScaleModeLinear : SDL.SDL_ScaleMode.SDL_ScaleModeNearest);
            // Blending makes the alpha left by Clear show whatever lies beneath when the target is
            // composited.
            SDL.SDL_SetTextureBlendMode(_texture, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
        }

        /// <summary>Width of the target, in window pixels.</summary>
        public int Width { get; }

        /// <summary>Height of the target, in window pixels.</summary>
        public int Height { get; }

        /// <summary>The target's texture, or <c>IntPtr.Zero</c> when the renderer cannot draw to textures.</summary>
        public IntPtr Texture => _texture;

        /// <summary>False when the renderer could not create one; scene code should fall back to drawing to the window.</summary>
        public bool IsAvailable => _texture != IntPtr.Zero;

        /// <summary>True between <see cref="Begin"/> and <see cref="End"/>.</summary>
        public bool IsActive => _active;

        /// <summary>True if the given renderer can draw to textures at all (it cannot on the software renderer).</summary>
        public static bool Supported(IntPtr sdlRenderer)
            => sdlRenderer != IntPtr.Zero && SDL.SDL_RenderTargetSupported(sdlRenderer) == SDL.SDL_bool.SDL_TRUE;

        /// <summary>
        /// Starts drawing into the target. Everything drawn on the renderer from here, until <see cref="End"/>, goes
        /// into the target.
        /// </summary>
        /// <returns>False if the renderer cannot be pointed at the target, in which case nothing was redirected.</returns>
        /// <remarks>
        /// It captures whatever target was already in effect and <see cref="End"/> restores it. Only the target is
        /// captured, not the renderer's clip rectangle, scale, viewport or draw colour.
        /// <para>Pair the two calls exactly. Drawing without <see cref="End"/> redirects the <i>whole frame</i>, which
        /// reads as the engine having frozen.</para>
        /// </remarks>
        /// <exception cref="InvalidOperationException">Called while the previous Begin is still open: a nested Begin
        /// would put the outer target into <see cref="_previous"/>.</exception>
        public bool Begin()
        {
            // Checked before the texture, but a target without a texture never becomes active, so
            // it returns false rather than throwing.
            if (_active)
            {
                throw new InvalidOperationException("RenderTarget.Begin called twice without End.");
            }
            if (_texture == IntPtr.Zero)
            {
                return false;
            }

            // Capture the current target before switching, since End puts it back; read
            // afterwards, it would already be this texture. IntPtr.Zero here means the window.
            _previous = SDL.SDL_GetRenderTarget(_renderer);
            if (SDL.SDL_SetRenderTarget(_renderer, _texture) != 0)
            {
                Console.WriteLine($"RenderTarget: could not draw to the target ({SDL.SDL_GetError()}).");
                return false;
            }

            // Set only once the switch has succeeded, so after a failed Begin, End does nothing
            // and cannot move the renderer onto a stale _previous.
            _active = true;
            return true;
        }

        /// <summary>
        /// Stops drawing into the target, putting the renderer back onto whatever it was drawing to before.
        /// </summary>
        /// <remarks>
        /// Safe to call when the target never began, so a scene can put this in a <c>finally</c> without checking
        /// <see cref="IsActive"/> first.
        /// </remarks>
        public void End()
        {
            if (!_active)
            {
                return;
            }

            // The renderer goes back to the target captured by Begin, which lets one target's
            // Begin and End sit inside another's.
            SDL.SDL_SetRenderTarget(_renderer, _previous);
            // _previous only means anything while the target is open.
            _previous = IntPtr.Zero;
            _active = false;
        }

        /// <summary>
        /// Fills the whole target with a colour, dropping anything left over from the last frame.
        /// </summary>
        /// <remarks>Does nothing outside <see cref="Begin"/>, because clearing then would clear the window.</remarks>
        /// <param name="color">The colour to clear to. Transparent rather than the scene's background, when what is drawn
        /// over it is meant to show through.</param>
        public void Clear(SDL.SDL_Color color)
        {
            if (!_active)
            {
                return;
            }

            // The renderer's draw colour stays set to this colour after the clear.
            SDL.SDL_SetRenderDrawColor(_renderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderClear(_renderer);
        }

        /// <summary>
        /// Copies a region of the target onto a region of the current render target.
        /// </summary>
        /// <param name="source">The region of the target to copy, in target pixels.</param>
        /// <param name="destination">Where to draw it, in window pixels.</param>
        /// <remarks>
        /// Does nothing when the target never got a texture, or while it is still open, since drawing an open target
        /// means copying the surface onto itself.
        /// </remarks>
        public void Draw(Rectangle source, Rectangle destination)
        {
            if (_texture == IntPtr.Zero || _active)
            {
                return;
            }

            // The source is in target pixels and the destination in pixels of whatever target is
            // current; SDL stretches one onto the other, with the scale mode set in the
            // constructor.
            var from = new SDL.SDL_Rect { x = source.X, y = source.Y, w = source.Width, h = source.Height };
            var to = new SDL.SDL_Rect { x = destination.X, y = destination.Y, w = destination.Width, h = destination.Height };
            SDL.SDL_RenderCopy(_renderer, _texture, ref from, ref to);
        }

        /// <summary>
        /// Composites the whole target onto the window.
        /// </summary>
        /// <param name="x">Left edge at which to draw the target, in window pixels.</param>
        /// <param name="y">Top edge at which to draw the target, in window pixels.</param>
        public void Draw(int x, int y)
        {
            // One to one, with no stretching: a 320 x 180 target drawn at (10, 20) covers 10 to
            // 330 across and 20 to 200 down.
            Draw(new Rectangle(0, 0, Width, Height), new Rectangle(x, y, Width, Height));
        }

        /// <summary>
        /// Composites the part of the target the camera sees onto the camera's view, which is how the camera zooms it.
        /// </summary>
        /// <param name="camera">The camera whose source region and view size the copy uses.</param>
        /// <exception cref="ArgumentNullException">The camera is null.</exception>
        public void DrawZoomed(Camera camera)
        {
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }

            // The copy always starts at the window origin, and the zoom is the ratio between the
            // two rectangles: a 160 x 90 source in a 320 x 180 view draws each target pixel as 2 x
            // 2.
            Draw(camera.SourceRect, new Rectangle(0, 0, camera.ViewWidth, camera.ViewHeight));
        }

        /// <summary>
        /// Releases the texture. Also ends the target if it was left open.
        /// </summary>
        /// <remarks>
        /// Safe to call twice, since the handle is cleared after destroying it.
        /// </remarks>
        public void Dispose()
        {
            // End first, so the renderer is pointed back at its previous target before the texture
            // it may still be drawing into is destroyed.
            End();
            if (_texture != IntPtr.Zero)
            {
                SDL.SDL_DestroyTexture(_texture);
                // With the handle cleared, IsAvailable turns false and Begin and Draw do nothing
                // from here on.
                _texture = IntPtr.Zero;
            }
        }
    }
}
