/*
 * Ties a sprite to a map: position reads through from the sprite, and Update just raises OnUpdate
 * for subscribers.
 */
using System;

namespace ELVIRO;

public class BaseTileMapObject
{
	public event EventHandler OnUpdate;
	public BaseTileMapObject() { }

	public BaseTileMapObject(SpriteBase sprite)
	{
		this.Sprite = sprite;
	}

	public SpriteBase Sprite { get; set; }

	public bool Visible { get; internal set; }

	public int X => Sprite.X;
	public int Y => Sprite.Y;
	public void Update()
	{
		OnUpdate?.Invoke(this, EventArgs.Empty);
	}
}
