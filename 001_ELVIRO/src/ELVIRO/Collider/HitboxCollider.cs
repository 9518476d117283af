using SDL2;
using static SDL2.SDL;
using ELVIRO.Interfaces;

namespace ELVIRO
{
    public class HitboxCollider : ICollider
    {
        // A 2x2 rectangle centered on the origin by default.
        public HitboxCollider(nint renderer) : this(renderer, 2f, 2f) { }

        public HitboxCollider(nint renderer, float width, float height)
        {
            _renderer = renderer;
            _hitBox = ConvexPolygon.CreateRectangle(width, height);
        }

        public ConvexPolygon HitBox { get { return _hitBox; } }

        // Off by default.
        public bool ShowHitboxes { get; set; }

        public bool IsColliding(HitboxCollider collider)
        {
            return collider != null && _hitBox.IsColliding(collider.HitBox);
        }

        /// <summary>Replaces the shape outright, e.g. with an irregular sprite's polygon.</summary>
        public void Set(ConvexPolygon hitBox)
        {
            if (hitBox == null) throw new System.ArgumentNullException(nameof(hitBox));
            _hitBox = hitBox;
        }

        public void AddVertex(float x, float y)
        {
            _hitBox.AddVertex(x, y);
        }

        // Draws the outline in white.
        public void Draw()
        {
            _hitBox.Draw(_renderer);
        }

        // Angles are integer degrees.
        public void UpdateHitbox(int centerX, int centerY, int angle)
        {
            _hitBox.SetTransform(centerX, centerY, angle);
        }

        readonly nint _renderer;
        private ConvexPolygon _hitBox;
    }
}
