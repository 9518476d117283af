using System;
using System.Collections.Generic;
using ELVIRO;
using SDL2;

namespace LastLaunch;

/// <summary>
/// A picture behind a room that moves with the camera at a fraction of its speed.
/// The image is cropped to 16:9 and scaled so that it covers the screen over the
/// room's whole pan.
/// </summary>
public sealed class FarImage
{
    public const float MaxZoom = 1.5f;

    public const float DefaultParallax = 0.1f;

    /// <summary>
    /// Misses are stored as null too, so a missing picture is looked up and reported only once.
    /// </summary>
    static readonly Dictionary<string, FarImage> Loaded = new(StringComparer.OrdinalIgnoreCase);

    readonly IntPtr _texture;
    SDL.SDL_Rect _source;

    FarImage(IntPtr texture, SDL.SDL_Rect source) { _texture = texture; _source = source; }

    /// <summary>Loads a picture once and keeps it, missing or not.</summary>
    public static FarImage? Get(string asset)
    {
        if (Loaded.TryGetValue(asset, out var image)) return image;
        var made = Load(asset);
        Loaded[asset] = made;
        return made;
    }

    static FarImage? Load(string asset)
    {
        if (!GameAssets.Exists(asset))
        {
            Console.WriteLine($"Far image {asset} is not embedded; the room keeps its plain background.");
            return null;
        }
        var (texture, size) = new SdlImageLoader(LastLaunchGame.SdlRenderer)
            .LoadImage(GameAssets.Resource(asset));
        if (texture == IntPtr.Zero || size.Width <= 0 || size.Height <= 0)
        {
            Console.WriteLine($"Far image {asset} could not be loaded; the room keeps its plain background.");
            return null;
        }
        // This picture is scaled when drawn, so it is filtered linearly rather than
        // nearest-neighbour.
        try
        {
            SDL.SDL_SetTextureScaleMode(texture, SDL.SDL_ScaleMode.SDL_ScaleModeLinear);
        }
        catch (EntryPointNotFoundException)
        {
            // An older SDL has no such call: leave it nearest like the rest of the art.
        }
        // Cropped to the middle 16:9 (384x216) of the picture.
        int wide = size.Width, high = size.Height;
        // Aspect ratios are compared by cross-multiplying, all in integers. For 1920x1200,
        // 1920*216 = 414720 is less than 1200*384 = 460800. So the full width is kept, and 1080
        // rows are taken from the middle, starting at row 60.
        var source = wide * LastLaunchGame.PlayfieldHeight > high * LastLaunchGame.PlayfieldWidth
            ? new SDL.SDL_Rect { x = (wide - high * LastLaunchGame.PlayfieldWidth / LastLaunchGame.PlayfieldHeight) / 2, y = 0, w = high * LastLaunchGame.PlayfieldWidth / LastLaunchGame.PlayfieldHeight, h = high }
            : new SDL.SDL_Rect { x = 0, y = (high - wide * LastLaunchGame.PlayfieldHeight / LastLaunchGame.PlayfieldWidth) / 2, w = wide, h = wide * LastLaunchGame.PlayfieldHeight / LastLaunchGame.PlayfieldWidth };
        return new FarImage(texture, source);
    }

    /// <summary>
    /// Draws the picture on a view larger than the screen that pans at
    /// <paramref name="parallax"/> times the camera's speed. The speed is capped so the
    /// view still covers the screen over the whole pan of a
    /// (<paramref name="roomWidth"/>, <paramref name="roomHeight"/>) room.
    /// </summary>
    public void Draw(int scrollX, int scrollY, int roomWidth, int roomHeight, float parallax, int marginX = 0, int marginY = 0)
    {
        // A room no bigger than the screen has no pan on that axis. If both axes are like that,
        // the scale stays 1.
        float ranX = Math.Max(0, roomWidth - LastLaunchGame.PlayfieldWidth), ranY = Math.Max(0, roomHeight - LastLaunchGame.PlayfieldHeight);
        float zoom = Math.Max(0, parallax);
        // 192 and 108 are half the screen's width and height. The picture never pans more than
        // half a screen, so the scale stays at or below 1.5.
        if (ranX > 0) zoom = Math.Min(zoom, 192 / ranX);
        if (ranY > 0) zoom = Math.Min(zoom, 108 / ranY);
        // The view outgrows the screen by the pan on whichever axis needs more. A 1152-wide room
        // pans 768. At parallax 0.1 the picture moves 76.8, giving a scale of 1.2 and a view 460.8
        // wide.
        float scale = 1 + Math.Max(ranX * zoom / LastLaunchGame.PlayfieldWidth, ranY * zoom / LastLaunchGame.PlayfieldHeight);
        float viewW = LastLaunchGame.PlayfieldWidth * scale, viewH = LastLaunchGame.PlayfieldHeight * scale;
        // The view's own lead over the screen's, centred on both axes.
        float leadX = viewW - LastLaunchGame.PlayfieldWidth - ranX * zoom, leadY = viewH - LastLaunchGame.PlayfieldHeight - ranY * zoom;
        // The camera, held inside the room.
        float camX = Math.Clamp(scrollX, 0, ranX), camY = Math.Clamp(scrollY, 0, ranY);
        // Past the room's edges, the camera's excess shifts the picture one to one with the world.
        float originX = -(leadX / 2 + camX * zoom) + (camX - scrollX);
        float originY = -(leadY / 2 + camY * zoom) + (camY - scrollY);
        var destination = new SDL.SDL_FRect { x = originX, y = originY, w = viewW, h = viewH };
        SDL.SDL_RenderCopyF(LastLaunchGame.SdlRenderer, _texture, ref _source, ref destination);
    }
}
