namespace ELVIRO.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using SDL2;

    /// <summary>
    /// Health contract: Amount holds the health, and the documented rule for Update is that 0 means
    /// no longer alive. Death and respawn are announced through the two events.
    /// </summary>
    public interface IAlive
    {
        /// <summary>
        /// Represents current alive status of object (is it alive)
        /// </summary>
        bool Alive { get; }

        /// <summary>
        /// Current amount of health of the object.
        /// </summary>
        int Amount { get; set; }

        /// <summary>
        /// Represents current alive status of object (is it dead)
        /// </summary>
        bool Dead { get; }

        /// <summary>
        /// Time to respawn delegate. Whether it's time to respawn the object.
        /// </summary>
        bool TimeToRespawn { get; }

        /// <summary>
        /// Occurs when the object dies.
        /// </summary>
        event EventHandler OnDeath;

        /// <summary>
        /// Occurs when the object respawns.
        /// </summary>
        event EventHandler OnRespawn;

        /// <summary>
        /// Object dies.
        /// </summary>
        void Kill();

        /// <summary>
        /// Object respawns (after dying)
        /// </summary>
        void Respawn();

        /// <summary>
        /// Updates (health) status of object. Amount will show how much health there is. 0 means object is no longer alive.
        /// </summary>
        /// <param name="healthAmount">The amount.</param>
        void Update(int healthAmount);
    }

    /// <summary>
    /// Holds FrameAnimators added in turn and switches between them with an integer index.
    /// </summary>
    public interface IAnimationManager
    {
        void AddAnimation(FrameAnimator animator);

        void SetAnimator(int index);

        void RestartAnimation();

        bool Update();

        FrameAnimator GetCurrentAnimator();
    }

    /// <summary>
    /// IsColliding takes the concrete HitboxCollider, not ICollider, so another implementation of
    /// this interface cannot be passed to it.
    /// </summary>
    public interface ICollider
    {
        /// <summary>
        /// Gets or sets a value indicating whether to [show hitboxes].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show hitboxes]; otherwise, <c>false</c>.
        /// </value>
        bool ShowHitboxes { get; set; }

        /// <summary>
        /// Determines whether the specified collider is colliding.
        /// </summary>
        /// <param name="collider">Any HitboxCollider object. Typically one for each sprite.</param>
        /// <returns>True if Colliding, false if not.</returns>
        bool IsColliding(HitboxCollider collider);

        /// <summary>
        /// Sets the hit box.
        /// </summary>
        /// <param name="hitBox">The hit box.</param>
        void Set(ConvexPolygon hitBox);

        /// <summary>
        /// Adds a vertex to the collision shape.
        /// </summary>
        /// <param name="x">The x position (relative to this instance's placement).</param>
        /// <param name="y">The y position (relative to this instance's placement).</param>
        void AddVertex(float x, float y);

        /// <summary>
        /// Draws the hit box.
        /// </summary>
        void Draw();

        /// <summary>
        /// Updates the hit box.
        /// </summary>
        /// <param name="centerX">The center x.</param>
        /// <param name="centerY">The center y.</param>
        /// <param name="angle">The angle.</param>
        void UpdateHitbox(int centerX, int centerY, int angle);
    }

    /// <summary>
    /// Update receives the raw SDL event, so each drawable reads input itself.
    /// </summary>
    public interface IDrawable
    {
        void Draw();

        void Update(SDL.SDL_Event e);
    }

    /// <summary>
    /// Frame timing is counted in ticks (AnimationDelay), and the played frames are bounded by the
    /// start and end of GetFrameRange.
    /// </summary>
    public interface IFrameAnimator
    {
        /// <summary>
        /// Animation delay in ticks.
        /// </summary>
        int AnimationDelay { get; }

        int CurrentFrame { get; }

        bool Loop { get; set; }

        bool TimeForNextFrame { get; }

        /// <summary>
        /// Returns (StartFrame, EndFrame)
        /// </summary>
        (int StartFrame, int EndFrame) GetFrameRange();

        void Restart();

        void SetAnimationDelay(int animationDelay);

        void SetCurrentFrame(int frame);

        void SetFrameRange(int startFrame, int endFrame);

        bool Update();
    }

    public interface IFrameCounter
    {
        int FPS { get; }

        void CountFrame();
    }

    public interface IFrameLimiter
    {
        bool TimeToRun();
    }

    /// <summary>
    /// Rendering and logic have separate loops and separate FPS setters. ChangeGameState takes a
    /// Type plus constructor arguments, not a state instance.
    /// </summary>
    public interface IGameBase
    {
        SDL.SDL_Event CurrentEvent { get; }
        IGameState CurrentState { get; set; }

        int FPS { get; }

        event EventHandler<EventArgs> OnGameExit;

        event EventHandler<StateEventArgs>? OnStateChanged;

        void ChangeGameState(Type gameState, object sender, object[]? constructorParms);

        void ExitGame();

        void RenderLoop();

        void LogicLoop();

        bool Initialize();

        void PreRender(object sender, SDL.SDL_Event e);

        void OnRender(object sender);

        void SetRenderFPS(int FPS);

        void SetLogicFPS(int FPS);

        void StartGame();
    }

    public interface IGameFont
    {
        void DrawText(string text, int x, int y, bool centered = false, float scale = 1.0f);
    }

    /// <summary>
    /// PreviousState is null for the first state. StatusCode is how game state management reads a
    /// state's outcome.
    /// </summary>
    public interface IGameState
    {
        /// <summary>
        /// Occurs when [on state changed].
        /// </summary>
        event EventHandler<StateEventArgs>? OnStateChanged;

        event EventHandler<object>? OnResumeState;

        /// <summary>
        /// Initializes the state; called when the state begins.
        /// </summary>
        void Initialize();

        void Render(object sender);

        void GameLogic(object sender, SDL.SDL_Event e);

        void Terminate();

        /// <summary>
        /// Gets the status code. Used in state management of games.
        /// </summary>
        /// <value>
        /// The status code.
        /// </value>
        StateStatusCodes StatusCode { get; }

        /// <summary>
        /// Gets the previous state. Null if nothing previous state.
        /// </summary>
        /// <value>
        /// The previous state.
        /// </value>
        IGameState? PreviousState { get; }

        /// <summary>
        /// Gets the name of the state.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        string Name { get; }
    }

    /// <summary>
    /// Returns the loaded image handle together with its pixel size. It takes either a file path or
    /// a ResourceInfo.
    /// </summary>
    public interface IImageLoader
    {
        (IntPtr Image, Size Size) LoadImage(string imagePath);
        (IntPtr Image, Size Size) LoadImage(ResourceInfo imagePath);
    }

    public interface IMouseInput
    {
        /// <summary>
        /// State of buttons.
        /// </summary>
        uint Buttons { get; }

        int Clip { get; }

        /// <summary>
        /// Gets a value indicating whether [left mouse button pressed].
        /// </summary>
        bool LeftMouse { get; }

        /// <summary>
        /// Gets a value indicating whether [middle mouse button pressed].
        /// </summary>
        bool MiddleMouse { get; }

        /// <summary>
        /// Gets a value indicating whether [right mouse button pressed].
        /// </summary>
        bool RightMouse { get; }

        int Wheel { get; }

        /// <summary>
        /// Gets the position of the X-axis.
        /// </summary>
        int X { get; }

        /// <summary>
        /// Gets the position of the y coordinate.
        /// </summary>
        int Y { get; }

        /// <summary>
        /// Updates this instance based on state.
        /// </summary>
        void ReadMouse(SDL.SDL_Event e);
    }

    public interface IRenderer
    {
        IntPtr SDLRenderer { get; }

        int DisplayHeight { get; }

        int DisplayWidth { get; }

        void ClearScreen(byte r, byte g, byte b, byte a);

        /// <summary>
        /// By default no window flags are set, and the renderer is accelerated with vsync on. The
        /// other overload also takes a title.
        /// </summary>
        void Initialize(
            int displayWidth,
            int displayHeight,
            SDL.SDL_WindowFlags SDLWindowFlags = 0,
            SDL.SDL_RendererFlags renderFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC);

        void Initialize(
            string title,
            int displayWidth,
            int displayHeight,
            SDL.SDL_WindowFlags SDLWindowFlags = 0,
            SDL.SDL_RendererFlags renderFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC);

        void Shutdown();
    }
    
    public interface ISpriteBase
    {
        void Draw();
        
        /// <summary>
        /// A call with only x, y and srcRect binds to this overload, not the scaled one below. C#
        /// prefers the candidate that needs no default to be filled in.
        /// </summary>
        void Draw(int x, int y, SDL.SDL_Rect srcRect);
        
        void Draw(int x, int y, SDL.SDL_Rect srcRect, float scale = 1f);
        
        void Fill(int x, int y, int width, int height, SDL.SDL_Color color);
        
        /// <summary>
        /// Loads a frame. Image's center will conform with current MidSprite.
        /// </summary>
        /// <param name="imagePath">The image path.</param>
        /// <returns>The size of the image.</returns>
        /// <exception cref="System.Exception">ImageLoader NOT LOADED.</exception>
        /// <exception cref="System.FileNotFoundException">Cannot locate file</exception>
        Size LoadFrame(string imagePath);
        
        /// <summary>
        /// First Image defines center of all images.
        /// Actually MidSprite.X and MidSprite.Y only defines the center for first image at Initialize(). Afterwards, it's that
        /// Sprite is rotated around MidSprite.X and MidSprite.Y.
        /// </summary>
        /// <param name="imagePaths">The image paths.</param>
        /// <exception cref="System.Exception">ImageLoader NOT LOADED.</exception>
        /// <exception cref="System.FileNotFoundException">Cannot locate file</exception>
        void LoadFrames(string[] imagePaths);
        
        void Move(int x, int y);
        
        /// <summary>
        /// Rotates the sprite by the specified angle. Angle goes from 0 to 360 degrees (ie. they are degrees).
        /// </summary>
        /// <param name="angle">The angle.</param>
        void Rotate(int angle);

        System.Drawing.Rectangle GetBoundingBox();

        /// <summary>
        /// Gets the angle of the image.
        /// </summary>
        /// <value>
        /// The angle.
        /// </value>
        double Angle { get; }
        
        /// <summary>
        /// Gets the height of the image.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        int Height { get; }
        
        /// <summary>
        /// Gets the current image.
        /// </summary>
        /// <value>
        /// The image.
        /// </value>
        IntPtr Image { get; }
        
        /// <summary>
        /// Gets the width of the image.
        /// </summary>
        /// <value>
        /// The width.
        /// </value>
        int Width { get; }
        
        /// <summary>
        /// Gets (X/left) position of image (relative starting point drawn at).
        /// </summary>
        /// <value>
        /// The x.
        /// </value>
        int X { get; }
        
        /// <summary>
        /// Gets the (Y/top) position of image (relative starting point drawn at).
        /// </summary>
        /// <value>
        /// The y.
        /// </value>
        int Y { get; }
    }

    /// <summary>
    /// TryGetTileRect and SetTileRect report through their bool result, so callers should check it
    /// before using the rectangle.
    /// </summary>
    public interface ISpriteSheet
    {
        /// <summary>
        /// Gets the mid sprite point for current sprites placed in the current sheet.
        /// </summary>
        /// <value>
        /// The mid sprite.
        /// </value>
        Point MidSprite { get; }

        /// <summary>
        /// Gets or sets a value indicating whether a hitbox is shown for each sprite.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show hitbox]; otherwise, <c>false</c>.
        /// </value>
        bool ShowHitbox { get; set; }
        
        /// <summary>
        /// Gets or sets the tiles.
        /// </summary>
        /// <value>
        /// The tiles.
        /// </value>
        List<BaseTile> Tiles { get; set; }

        void Draw(int x, int y, int frameIndex);

        int SheetWidth { get; }

        int SheetHeight { get; }

        bool TryGetTileRect(int frameIndex, out int x, out int y, out int width, out int height);

        bool SetTileRect(int frameIndex, int x, int y, int width, int height);
    }

    public interface IStarField
    {
        void Draw();
    }

    /// <summary>
    /// GetTileAt returns a tile value as an int, while ScreenToTile returns the tile's map
    /// coordinates as a Point.
    /// </summary>
    public interface ITileMap
    {
        int DisplayHeight { get; }

        int DisplayWidth { get; }

        int MapHeight { get; }

        int MapWidth { get; }

        int MapXOffset { get; }

        int MapYOffset { get; }

        float Scale { get; }

        int TileHeight { get; }

        int TileWidth { get; }

        void AddMapObject(BaseTileMapObject mapObject);

        void CenterOnTile(int mapX, int mapY);

        bool AutoCenter { get; }

        int GetTileAt(int screenX, int screenY);

        void HighlightTile(int screenX, int screenY);

        void Initialize();

        void MapLogic();

        void MoveX(int offset);

        void MoveY(int offset);

        void Render(IntPtr renderer, int x, int y);

        Point ScreenToTile(int screenX, int screenY);

        void SetLocation(int x, int y);
    }

    /// <summary>
    /// StartDelay can be changed after creation, while the position is read-only.
    /// </summary>
    public interface IWayPoint
    {
        int StartDelay { get; set; }

        int X { get; }

        int Y { get; }
    }
}
