/*
 * Wraps one or more SDL textures as a positioned, rotatable sprite that can be drawn, faded,
 * clicked and highlighted. Constructors load frames through an image loader into a texture list,
 * and Image picks which texture to render from the animation manager's current animator when one
 * exists, falling back to CurrentFrame. Update is the per-event entry point: it hit-tests the
 * mouse, advances any fade using SDL tick deltas, then advances animation. Alpha is kept in one
 * byte and pushed to every texture whenever it changes, so loads, fades and the Alpha setter
 * agree. Each Draw overload renders the current texture, draws the hover outline and raises
 * OnDraw.
 */
using System;
using System.Collections.Generic;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;

namespace ELVIRO
{
    public class SpriteBase : ISpriteBase, IDrawable
    {
        // Dependencies
        private readonly IAnimationManager _animationManager;
        private readonly IImageLoader _imageLoader;
        protected readonly IntPtr _renderer;
        /// <summary>
        /// Set only by the size-based and collider-taking constructors; elsewhere it stays null and
        /// the null-conditional calls in Move and Rotate skip the hitbox update.
        /// </summary>
        private readonly ICollider _collider;

        // Fields
        private int _x;
        private int _y;
        private int _angle;
        private int _width;
        private int _height;
        private bool _isFading;
        /// <summary>
        /// 255 means fading in; any other value is treated as fading out by ProcessFade.
        /// </summary>
        private int _fadeTarget;
        private float _fadeSpeed;
        /// <summary>
        /// Fractional alpha carried between updates, since one step's change is often under 1 and
        /// the byte _alpha alone would lose it.
        /// </summary>
        private float _fadeAlpha;
        /// <summary>
        /// SDL tick count in milliseconds of the last fade step; reset when a fade starts so the
        /// first step doesn't count idle time.
        /// </summary>
        private uint _lastUpdateTime;
        /// <summary>
        /// Set by mouse motion over the sprite when HighlightOnMouseOver is on; Highlight draws a
        /// white rectangle while it is true.
        /// </summary>
        private bool _outline;
        // Alpha applied to every frame; re-applied to a newly loaded frame (see LoadFrame).
        private byte _alpha = 255;

        // ── ISpriteBase ───────────────────────────────────────────────────────────

        // Properties
        public virtual int X => _x;
        public virtual int Y => _y;
        public int Width => _width;
        public int Height => _height;
        public double Angle => _angle;
        public bool HighlightOnMouseOver { get; set; }
        public byte Alpha { get => _alpha; set { _alpha = value; UpdateTextureAlpha(); } }

        // Events
        public event EventHandler<bool> OnFadeComplete;
        public event EventHandler<System.Drawing.Point> OnLeftClick;
        public event EventHandler<System.Drawing.Point> OnRightClick;
        public event EventHandler OnDraw;

        // Animation — delegate to AnimationManager
        public int CurrentFrame { get; set; }
        /// <summary>
        /// Counts loaded textures, not animator frames.
        /// </summary>
        public int FrameCount => _textures.Count;
        public IntPtr Image
        {
            get
            {
                // For reasons other than saner functions; need to keep CurrentFrame around so classes that use it still function.
                var anim = _animationManager.GetCurrentAnimator();
                // An animator's frame takes precedence over CurrentFrame; either index must lie
                // within 0..FrameCount-1 or the list indexer throws.
                int index = anim != null ? anim.CurrentFrame : CurrentFrame;
                return _textures[index];
            }
        }
        public IAnimationManager AnimationManager => _animationManager;

        // Textures (SpriteSheet reads them through Image)
        protected readonly List<IntPtr> _textures = new List<IntPtr>();

        // -----------------------------------------------------------------------
        // Constructors
        // -----------------------------------------------------------------------
        public SpriteBase(IntPtr renderer, int width, int height)
        {
            _renderer = renderer;
            _width = width;
            _height = height;
            _animationManager = new AnimationManager();
            // Width and height come from the caller here; the texture list starts empty until
            // frames are loaded or shared ones are added.
            _collider = new HitboxCollider(renderer);
            _imageLoader = new SdlImageLoader(renderer);
            _lastUpdateTime = SDL.SDL_GetTicks();
        }

        public SpriteBase(IntPtr renderer, IntPtr[] sharedTextures, int width, int height)
            : this(renderer, width, height)
        {
            if (sharedTextures == null) throw new ArgumentNullException(nameof(sharedTextures));
            // Shared textures are appended as given; unlike LoadFrame, no alpha mod is applied to
            // them here.
            _textures.AddRange(sharedTextures);
        }

        public SpriteBase(IntPtr renderer, string imagePath)
        {
            _renderer = renderer;
            _animationManager = new AnimationManager();
            _imageLoader = new SdlImageLoader(renderer);
            _lastUpdateTime = SDL.SDL_GetTicks();
            // Width and height are taken from the loaded image.
            LoadFrame(imagePath);
        }

        public SpriteBase(IntPtr renderer, ResourceInfo imagePath)
        {
            _renderer = renderer;
            _animationManager = new AnimationManager();
            _imageLoader = new SdlImageLoader(renderer);
            _lastUpdateTime = SDL.SDL_GetTicks();
            LoadFrame(imagePath);
        }

        public SpriteBase(IntPtr renderer, ResourceInfo[] imagePaths)
        {
            _renderer = renderer;
            _animationManager = new AnimationManager();
            _imageLoader = new SdlImageLoader(renderer);
            _lastUpdateTime = SDL.SDL_GetTicks();
            // Each loaded frame overwrites Width and Height, so the sprite ends up sized to the
            // last path in the array.
            foreach (var path in imagePaths) LoadFrame(path);
        }

        public SpriteBase(IntPtr renderer, string[] imagePaths)
        {
            _renderer = renderer;
            _animationManager = new AnimationManager();
            _imageLoader = new SdlImageLoader(renderer);
            _lastUpdateTime = SDL.SDL_GetTicks();
            LoadFrames(imagePaths);
        }

        public SpriteBase(IntPtr renderer, string imagePath, HitboxCollider collider)
        {
            _renderer = renderer;
            _animationManager = new AnimationManager();
            _imageLoader = new SdlImageLoader(renderer);
            _collider = collider;
            _lastUpdateTime = SDL.SDL_GetTicks();
            LoadFrame(imagePath);
        }

        // -----------------------------------------------------------------------
        // Frame loading
        // -----------------------------------------------------------------------
        public virtual void LoadFrames(string[] imagePaths)
        {
            foreach (var path in imagePaths)
            {
                // LoadFrame already stores the size; either way the last image's size wins.
                var size = LoadFrame(path);
                _width = size.Width;
                _height = size.Height;
            }
        }

        public virtual System.Drawing.Size LoadFrame(string imagePath)
        {
            var (texture, size) = _imageLoader.LoadImage(imagePath);
            _width = size.Width;
            _height = size.Height;
            _textures.Add(texture);
            // A new frame arrives at full SDL alpha; apply the current fade/opacity to it.
            SDL.SDL_SetTextureAlphaMod(texture, _alpha);
            return size;
        }

        // -----------------------------------------------------------------------
        // Frame loading — ResourceInfo (embedded-resource path)
        // -----------------------------------------------------------------------
        public virtual void LoadFrames(ResourceInfo[] imagePaths)
        {
            foreach (var path in imagePaths)
            {
                var size = LoadFrame(path);
                _width = size.Width;
                _height = size.Height;
            }
        }

        public virtual System.Drawing.Size LoadFrame(ResourceInfo imagePath)
        {
            // Same flow as the string overload; only the loader's source differs.
            var (texture, size) = _imageLoader.LoadImage(imagePath); // routes via embedded path
            _width = size.Width;
            _height = size.Height;
            _textures.Add(texture);
            SDL.SDL_SetTextureAlphaMod(texture, _alpha);
            return size;
        }

        // -----------------------------------------------------------------------
        // Alpha / animation helpers
        // -----------------------------------------------------------------------
        private void UpdateTextureAlpha()
        {
            // Applies the current byte alpha to every frame, so switching frames never shows a
            // different opacity.
            foreach (var t in _textures)
                SDL.SDL_SetTextureAlphaMod(t, _alpha);
        }

        public void FadeIn(float speed)
        {
            _isFading = true;
            _fadeTarget = 255;
            // Direction comes from which method was called, so a negative speed is folded to
            // positive.
            _fadeSpeed = Math.Abs(speed);
            // The fade starts from the present opacity, so a fade-out interrupted halfway fades
            // back in from there.
            _fadeAlpha = _alpha;
            _lastUpdateTime = SDL.SDL_GetTicks();
        }

        public void FadeOut(float speed)
        {
            _isFading = true;
            _fadeTarget = 0;
            _fadeSpeed = Math.Abs(speed);
            _fadeAlpha = _alpha;
            _lastUpdateTime = SDL.SDL_GetTicks();
        }

        public virtual void Update(SDL.SDL_Event e)
        {
            // The hover outline and clicks are resolved before the fade and animation advance for
            // this event.
            ProcessEvents(e);
            ProcessFade();
            _animationManager.Update();
        }

        private void ProcessEvents(SDL.SDL_Event e)
        {
            // Edges are inclusive: a 32-wide sprite at X = 10 accepts x from 10 through 42.
            bool hit = e.motion.x >= X && e.motion.x <= X + Width
                    && e.motion.y >= Y && e.motion.y <= Y + Height;

            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_MOUSEMOTION:
                    // Cleared on every motion event, so the outline drops when the pointer leaves
                    // and stays off while highlighting is disabled.
                    _outline = false;
                    if (HighlightOnMouseOver) _outline = hit;
                    break;

                case SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN:
                    // Only a press inside the bounds fires; the button event's own coordinates are
                    // passed to the handler.
                    if (hit)
                    {
                        if (e.button.button == SDL.SDL_BUTTON_LEFT)
                            OnLeftClick?.Invoke(this, new(e.button.x, e.button.y));
                        else if (e.button.button == SDL.SDL_BUTTON_RIGHT)
                            OnRightClick?.Invoke(this, new(e.button.x, e.button.y));
                    }
                    break;
            }
        }

        private void ProcessFade()
        {
            if (!_isFading) return;

            bool isFadingOut;
            // Unchecked lets the uint tick subtraction wrap, so the difference stays correct if
            // the counter rolls over between steps.
            unchecked
            {
                uint now = SDL.SDL_GetTicks();
                // Example: speed 255 and 20 ms since the last step give delta 0.02 and a change of
                // 5.1 alpha, so a full fade takes about one second.
                float delta = (now - _lastUpdateTime) / 1000f;
                _lastUpdateTime = now;

                float alphaChange = _fadeSpeed * delta;

                if (_fadeTarget == 255)
                {
                    isFadingOut = false;
                    _fadeAlpha = Math.Min(255f, _fadeAlpha + alphaChange);
                }
                else
                {
                    isFadingOut = true;
                    _fadeAlpha = Math.Max(0f, _fadeAlpha - alphaChange);
                }
                // Truncates, so 127.9 becomes 127; fade-in clamps to exactly 255f and fade-out to
                // 0f, so the target byte is reachable.
                _alpha = (byte)_fadeAlpha;
            }

            UpdateTextureAlpha();

            // OnFadeComplete gets true after a fade-out and false after a fade-in; the fade flag
            // is cleared first, so a handler may start a new fade.
            if (_alpha == _fadeTarget)
            {
                _isFading = false;
                OnFadeComplete?.Invoke(this, isFadingOut);
            }
        }

        public virtual void Move(int x, int y)
        {
            _x = x;
            _y = y;
            // Keeps the hitbox, when there is one, at the sprite's position and angle.
            _collider?.UpdateHitbox(_x, _y, _angle);
        }

        public void CenterOnScreen()
        {
            // Example: an 800x600 display and a 64x32 sprite give Move(368, 284).
            Move(Renderer.Instance.DisplayWidth / 2 - Width / 2, Renderer.Instance.DisplayHeight / 2 - Height / 2);
        }

        public void Rotate(int angle)
        {
            // The remainder keeps the sign: 450 becomes 90, -450 becomes -90.
            _angle = angle % 360;
            _collider?.UpdateHitbox(_x, _y, _angle);
        }

        private void Highlight(SDL.SDL_Rect dst)
        {
            if (_outline)
            {
                // Sets the renderer's draw colour, which stays set for later draw calls.
                SDL.SDL_SetRenderDrawColor(_renderer, 255, 255, 255, 255);
                SDL.SDL_RenderDrawRect(_renderer, ref dst);
            }
        }

        public virtual void Draw()
        {
            // Draws at the stored position without calling Move, so the hitbox is left as is.
            DrawAt(X, Y);
        }

        public void DrawAt(int x, int y)
        {
            var rect = new SDL.SDL_Rect { x = x, y = y, w = Width, h = Height };
            // No source rect, so the whole texture is stretched to Width x Height and rotated
            // about its centre.
            SDL.SDL_RenderCopyEx(_renderer, Image, IntPtr.Zero, ref rect, Angle, IntPtr.Zero, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            Highlight(rect);
            OnDraw?.Invoke(this, EventArgs.Empty);
        }

        public void Draw(int x, int y)
        {
            // Uses the texture's top-left Width x Height region; the later Move repeats the
            // position the inner Draw already set.
            var srcRect = new SDL.SDL_Rect { x = 0, y = 0, w = Width, h = Height };
            Draw(x, y, srcRect);
            Move(x, y);
        }

        public void Draw(int x, int y, SDL.SDL_Rect srcRect)
        {
            // Position and hitbox are updated first so dstRect reads the new X and Y; the output
            // keeps the source rect's size.
            Move(x, y);
            var dstRect = new SDL.SDL_Rect { x = X, y = Y, w = srcRect.w, h = srcRect.h };
            SDL.SDL_RenderCopyEx(_renderer, Image, ref srcRect, ref dstRect, Angle, IntPtr.Zero, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            Highlight(dstRect);
            OnDraw?.Invoke(this, EventArgs.Empty);
        }

        // Size-scaled draw: the source frame is stretched by `scale` (1.0 = native size, 1.5 =
        // 150%). Output dimensions are the source frame's own W/H computed in float then truncated.
        public void Draw(int x, int y, SDL.SDL_Rect srcRect, float scale = 1f)
        {
            Move(x, y);
            // Example: a 33 px wide source at scale 1.5 gives 49.5, truncated to 49.
            var dstRect = new SDL.SDL_Rect
            {
                x = X,
                y = Y,
                w = (int)(srcRect.w * scale),
                h = (int)(srcRect.h * scale)
            };
            SDL.SDL_RenderCopyEx(_renderer, Image, ref srcRect, ref dstRect, Angle, IntPtr.Zero, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            Highlight(dstRect);
            OnDraw?.Invoke(this, EventArgs.Empty);
        }

        public void DrawPivoted(int x, int y, SDL.SDL_Point rotationCenter)
        {
            var srcRect = new SDL.SDL_Rect { x = 0, y = 0, w = Width, h = Height };
            var dstRect = new SDL.SDL_Rect { x = x, y = y, w = Width, h = Height };
            // SDL takes rotationCenter relative to dstRect's top-left; unlike the other overloads
            // this does not call Move, so X, Y and the hitbox stay unchanged.
            SDL.SDL_RenderCopyEx(_renderer, Image, ref srcRect, ref dstRect, Angle, ref rotationCenter, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            Highlight(dstRect);
            OnDraw?.Invoke(this, EventArgs.Empty);
        }

        public void Fill(int x, int y, int width, int height, SDL.SDL_Color color)
        {
            // Independent of the sprite's textures: fills the given rectangle in the given colour
            // and leaves that colour set on the renderer.
            SDL.SDL_SetRenderDrawColor(_renderer, color.r, color.g, color.b, color.a);
            var rect = new SDL.SDL_Rect { x = x, y = y, w = width, h = height };
            SDL.SDL_RenderFillRect(_renderer, ref rect);
        }

        public System.Drawing.Rectangle GetBoundingBox()
        {
            // Ignores Angle; the box is the unrotated rectangle at X, Y.
            return new System.Drawing.Rectangle(X, Y, Width, Height);
        }
    }
}
