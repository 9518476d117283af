namespace ELVIRO.Graphics3D
{
    /// <summary>
    /// One vertex for a game-supplied RenderGeometry mesh, mirroring SDL_Vertex. Position is in window
    /// pixels with the origin at the top left. TexCoord is normalized ([0,1]) when textured and ignored otherwise.
    /// </summary>
    public struct GeometryVertex
    {
        /// <summary>
        /// Field order and types must match SDL_Vertex's layout, since this struct stands in for
        /// it.
        /// </summary>
        public SDL2.SDL.SDL_FPoint Position;
        public SDL2.SDL.SDL_Color Color;
        public SDL2.SDL.SDL_FPoint TexCoord;
    }
}
