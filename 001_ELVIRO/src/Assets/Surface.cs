/*
 * Takes ownership of an SDL surface handle and frees it exactly once, from Dispose or otherwise
 * from the finalizer.
 */
using System;
using SDL2;

namespace ELVIRO
{
    public class Surface : IDisposable
    {
        private IntPtr _surface;

        public IntPtr Handle => _surface;

        public Surface(IntPtr surface)
        {
            // A zero handle is rejected up front, so Handle is non-zero until disposal.
            if (surface == IntPtr.Zero)
                throw new ArgumentException("SDL surface cannot be zero.", nameof(surface));
            _surface = surface;
        }

        // -----------------------------------------------------------------------
        // IDisposable
        // -----------------------------------------------------------------------
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            // Freed even from the finalizer (disposing false) because the surface is unmanaged;
            // zeroing the handle prevents a second free.
            if (_surface != IntPtr.Zero)
            {
                SDL.SDL_FreeSurface(_surface);
                _surface = IntPtr.Zero;
            }
            _disposed = true;
        }

        ~Surface()
        {
            Dispose(false);
        }
    }
}
