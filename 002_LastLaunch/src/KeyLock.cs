using System;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

/// A lockable passage or machine: unlocked by default, or locked to the generic key pass or to a type's
/// pass. The pass is used automatically by the owner; a refused attempt makes the lock blink for a while.
public sealed class KeyLock
{
  /// How long the refused blink lasts.
  public const int RefusedTicks = 45;

  private string _key;

  public bool Locked { get; private set; }
  /// null = the generic key pass; otherwise a type's pass.
  public string Key => _key;
  /// The refused blink, counted down in Update.
  public int Refused { get; private set; }

  /// `key` names the pass type. "*" means any type and reads as the generic pass.
  public void Lock(string key)
  {
    // Null or blank text reads as the generic pass. Trimming lets " red " match "red".
    key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    _key = key == "*" ? null : key;
    Locked = true;
  }

  /// Something else did it.
  public void Unlock() => Locked = false;

  public bool TryUnlock(bool passFits)
  {
    // An unlocked lock always lets through and never blinks.
    if (!Locked) return true;
    // Each refused try restarts the full blink.
    if (!passFits) { Refused = RefusedTicks; return false; }
    Locked = false;
    return true;
  }

  public void Update()
  {
    // The blink stops at zero.
    if (Refused > 0) Refused--;
  }

  /// The colour of the pass, from Inventory's table.
  public SDL.SDL_Color Colour => Inventory.KeyColour(_key);

  /// The lamp under a locked door or panel. A lock on the generic pass only shows it when `evenWithoutKey` is set.
  public void DrawLight(Rectangle pad, int scrollX, int scrollY, bool evenWithoutKey)
  {
    // A lock on a type's pass always shows its lamp.
    if (!Locked || (_key == null && !evenWithoutKey)) return;
    int x = pad.X - scrollX;
    int y = pad.Bottom - scrollY;
    // A 3-pixel dark strip under the pad, with a 1-pixel colour line inset by one.
    Palette.Fill(x, y, pad.Width, 3, Palette.Ink);
    Palette.Fill(x + 1, y + 1, pad.Width - 2, 1, Colour);
  }

  /// The refusal line. `carrier` is true for the Pilot's own line, false for Wren's.
  public static string NeedsMessage(string what, string key, bool carrier)
  {
    string pass = key == null ? "A KEY PASS" : "THE " + Inventory.NameOf(ItemKind.KeyPass, key);
    return what + (carrier ? ": NEEDS " : ": WREN NEEDS ") + pass;
  }
}
