using SDL2;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ELVIRO
{
    public class ScrollingSprite : SpriteBase //The ScrollingSprite class acts like an image that scrolls by a set speed each time the Update method is called. Supports both horizontal and vertical scrolling.
    {
        // These control how fast the sprite scrolls, its current position, current displayed frame, and scroll direction.
        private int _scrollSpeed;      // Speed of scrolling (pixels per update)
        private int _scrollOffset;     // Offset (how far the sprite has scrolled)
        private int _currentFrame;     // Currently displayed frame in the list of textures
        private ScrollDirection _scrollDirection; // Direction of scrolling (left, right, up, down)
        private bool _isPaused;
        private int _screenWidth;
        private int _screenHeight;
        public int ScreenWidth
        {
            get => _screenWidth;
            set => _screenWidth = value > 0 ? value : throw new ArgumentException("ScreenWidth must be positive.");
        }

        public int ScreenHeight
        {
            get => _screenHeight;
            set => _screenHeight = value > 0 ? value : throw new ArgumentException("ScreenHeight must be positive.");
        }

        // This keeps track of the width and height of each frame (since they may vary)
        private List<int> _frameWidths = new List<int>();
        private List<int> _frameHeights = new List<int>();

        //Initialization functions
        public ScrollingSprite(nint renderer, string[] imagePaths, int scrollSpeed, ScrollDirection scrollDirection)
            : base(renderer, imagePaths)
        {
            _scrollSpeed = scrollSpeed;
            _scrollOffset = 0;
            _currentFrame = 0;
            _scrollDirection = scrollDirection;
            _isPaused = false;
            // This constructor takes the display size without the positive check the other
            // constructors make.
            _screenWidth = Renderer.Instance.DisplayWidth;
            _screenHeight = Renderer.Instance.DisplayHeight;
        }

        public ScrollingSprite(nint renderer, string imagePath, int scrollSpeed, ScrollDirection scrollDirection, int screenWidth, int screenHeight)
            : base(renderer, imagePath)
        {
            _scrollSpeed = scrollSpeed;
            _scrollOffset = 0;
            _currentFrame = 0;
            _scrollDirection = scrollDirection;
            _isPaused = false;
            _screenWidth = screenWidth > 0 ? screenWidth : throw new ArgumentException("ScreenWidth must be positive.");
            _screenHeight = screenHeight > 0 ? screenHeight : throw new ArgumentException("ScreenHeight must be positive.");
        }

        public ScrollingSprite(nint renderer, ResourceInfo imagePath, int scrollSpeed, ScrollDirection scrollDirection, int screenWidth, int screenHeight)
            : base(renderer, imagePath)
        {
            _scrollSpeed = scrollSpeed;
            _scrollOffset = 0;
            _currentFrame = 0;
            _scrollDirection = scrollDirection;
            _isPaused = false;
            _screenWidth = screenWidth > 0 ? screenWidth : throw new ArgumentException("ScreenWidth must be positive.");
            _screenHeight = screenHeight > 0 ? screenHeight : throw new ArgumentException("ScreenHeight must be positive.");
        }

        //Loads an image into a new texture frame and records its size. 
        public override Size LoadFrame(ResourceInfo imagePath)
        {
            Size size = base.LoadFrame(imagePath);
            _frameWidths.Add(size.Width);
            _frameHeights.Add(size.Height);
            return size;
        }
        public override Size LoadFrame(string imagePath)
        {
            Size size = base.LoadFrame(imagePath);
            _frameWidths.Add(size.Width);
            _frameHeights.Add(size.Height);
            return size;
        }

        /// <summary>
        /// Each path goes through the LoadFrame override so that every texture gets its size
        /// recorded.
        /// </summary>
        public override void LoadFrames(string[] imagePaths)
        {
            foreach (string path in imagePaths)
            {
                LoadFrame(path);
            }
        }

        public override void Update(SDL.SDL_Event e)
        {
            base.Update(e);
            if (_isPaused) return;
            _scrollOffset += _scrollSpeed;
            // Scrolling right or down, the next frame comes in from the left or top, in place after its own size.
            int frame = (_scrollDirection == ScrollDirection.Right || _scrollDirection == ScrollDirection.Down) ? (_currentFrame + 1) % _textures.Count : _currentFrame;
            // For example, scrolling Left at speed 4 over a 320-px frame, the offset reaches 320
            // after 80 updates; the frame then advances and the offset restarts at 0.
            int frameDimension = (_scrollDirection == ScrollDirection.Left || _scrollDirection == ScrollDirection.Right)
                ? _frameWidths[frame]
                : _frameHeights[frame];

            if (_scrollOffset >= frameDimension)
            {
                // Resetting to 0 drops any overshoot beyond frameDimension.
                _scrollOffset = 0;
                _currentFrame = (_currentFrame + 1) % _textures.Count; // Loop back to the first frame
            }
        }

        //Draws the current image at the sprite's X and Y coordinates. 
        public override void Draw()
        {
            // The modulo wraps the last frame back to the first. With a single texture, both draws
            // show the same frame.
            int currentFrameWidth = _frameWidths[_currentFrame];
            int currentFrameHeight = _frameHeights[_currentFrame];
            int nextFrameWidth = _frameWidths[(_currentFrame + 1) % _textures.Count];
            int nextFrameHeight = _frameHeights[(_currentFrame + 1) % _textures.Count];

            SDL.SDL_Rect sourceRect1 = new SDL.SDL_Rect { x = 0, y = 0, w = currentFrameWidth, h = currentFrameHeight };
            SDL.SDL_Rect sourceRect2 = new SDL.SDL_Rect { x = 0, y = 0, w = nextFrameWidth, h = nextFrameHeight };
            SDL.SDL_Rect destinationRect1, destinationRect2;

            switch (_scrollDirection)
            {
                case ScrollDirection.Left:
                    destinationRect1 = new SDL.SDL_Rect { x = X - _scrollOffset, y = Y, w = currentFrameWidth, h = currentFrameHeight };
                    // The next frame follows directly after the current one, so the two tile
                    // seamlessly as they move left.
                    destinationRect2 = new SDL.SDL_Rect { x = X - _scrollOffset + currentFrameWidth, y = Y, w = nextFrameWidth, h = nextFrameHeight };
                    break;

                case ScrollDirection.Right:
                    destinationRect1 = new SDL.SDL_Rect { x = X + _scrollOffset, y = Y, w = currentFrameWidth, h = currentFrameHeight };
                    // Scrolling right, the next frame sits just before the current one and slides
                    // in from the left.
                    destinationRect2 = new SDL.SDL_Rect { x = X + _scrollOffset - nextFrameWidth, y = Y, w = nextFrameWidth, h = nextFrameHeight };
                    break;

                case ScrollDirection.Up:
                    destinationRect1 = new SDL.SDL_Rect { x = X, y = Y - _scrollOffset, w = currentFrameWidth, h = currentFrameHeight };
                    destinationRect2 = new SDL.SDL_Rect { x = X, y = Y - _scrollOffset + currentFrameHeight, w = nextFrameWidth, h = nextFrameHeight };
                    break;

                case ScrollDirection.Down:
                    destinationRect1 = new SDL.SDL_Rect { x = X, y = Y + _scrollOffset, w = currentFrameWidth, h = currentFrameHeight };
                    destinationRect2 = new SDL.SDL_Rect { x = X, y = Y + _scrollOffset - nextFrameHeight, w = nextFrameWidth, h = nextFrameHeight };
                    break;

                default:
                    throw new ArgumentOutOfRangeException(); 
            }
            // With a null center, SDL rotates each rect about its own centre, so a non-zero Angle
            // turns the two halves separately.
            SDL.SDL_RenderCopyEx(_renderer, GetFrame(_currentFrame), ref sourceRect1, ref destinationRect1, Angle, IntPtr.Zero, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            SDL.SDL_RenderCopyEx(_renderer, GetFrame((_currentFrame + 1) % _textures.Count), ref sourceRect2, ref destinationRect2, Angle, IntPtr.Zero, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
        }

            public void SetScrollSpeed(int speed)
            {
                _scrollSpeed = speed;
            }

            public void SetScrollDirection(ScrollDirection direction)
            {
                _scrollDirection = direction;
            }

            public void Pause()
            {
                _isPaused = true;
            }

            public void Unpause()
            {
                _isPaused = false;
            }


        public IntPtr GetFrame(int index) //Gets the texture at the given frame index. 
        {
            if ((index >= 0) && (index < _textures.Count))
            {
                return _textures[index];
            }
            else
            {
                return IntPtr.Zero; // Return no texture if the index is out of bounds
            }
        }
    }
}
