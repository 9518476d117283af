/*
 * Opens the controls screen from the title and works it with key presses and a virtual game
 * controller, checking Bindings after each step: a key swap, a cleared cell, a pad button caught
 * by a listening cell, a tab reset, a Player 2 key, and a General pad button that both players'
 * Move left give up. Escape saves and returns to the title. The test checks that three files now
 * exist, then loads the assembly a second time in its own context. There Bindings starts afresh
 * and has to read the Player 2 key back from those files. Clearing the saved data first keeps
 * earlier runs from supplying them.
 */
using System.Collections;
using System.Runtime.Loader;
using ELVIRO;
using SDL2;
using Xunit;
using static SDL2.SDL.SDL_Scancode;

namespace LastLaunch.Tests;

/// <summary>The controls screen (A4), opened from the title as the player does.</summary>
public class ControlsTests
{
    [Fact]
    public void A4_TheControlsScreenRebindsKeysAndPadInputsAcrossItsTabsAndWhatItSavesIsReadAtTheNextStart()
    {
        Headless.ClearData();
        var game = FrontEndTests.AtTitle();
        var p1 = Bindings.Rows(BindingTab.Player1);
        SDL.SDL_SetHint(SDL.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, "1");   // the headless window has no focus
        // A virtual game controller with 6 axes, 15 buttons and no hats, opened below so its
        // button changes reach the game.
        int pad = SDL.SDL_JoystickAttachVirtual((int)SDL.SDL_JoystickType.SDL_JOYSTICK_TYPE_GAMECONTROLLER, 6, 15, 0);
        IntPtr joystick = SDL.SDL_JoystickOpen(pad);
        try
        {
            game.Press(SDL_SCANCODE_H);                                    // Help opens the controls
            Assert.IsType<ControlsState>(game.CurrentState);

            game.Press(SDL_SCANCODE_RETURN);
            // Row 0 held A and row 1 held D, so giving row 0 the key D moves A onto row 1.
            game.Press(SDL_SCANCODE_D);                                    // Move right's key: the two swap
            Assert.Equal((int)SDL_SCANCODE_D, Bindings.Get(p1[0], false, 0)!.Value.Code);
            Assert.Equal((int)SDL_SCANCODE_A, Bindings.Get(p1[1], false, 0)!.Value.Code);
            game.Press(SDL_SCANCODE_DELETE);                               // clears the cell
            Assert.Null(Bindings.Get(p1[0], false, 0));

            game.Press(SDL_SCANCODE_RIGHT);
            game.Press(SDL_SCANCODE_RIGHT);
            game.Press(SDL_SCANCODE_RETURN);                               // the first pad cell listens
            var l3 = SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSTICK;
            // A press is the button going down and then up, with a Tick after each so the game
            // handles one event before the next.
            SDL.SDL_JoystickSetVirtualButton(joystick, (int)l3, 1);
            game.Tick();
            SDL.SDL_JoystickSetVirtualButton(joystick, (int)l3, 0);
            game.Tick();
            Assert.Equal(InputBinding.GamepadButton(l3, 0), Bindings.Get(p1[0], true, 0)!.Value);

            game.Press(SDL_SCANCODE_UP);
            // Up takes the cursor from the first row to the reset entry, which restores row 0's
            // key A and its pad button D-pad left.
            game.Press(SDL_SCANCODE_RETURN);                               // reset this tab
            Assert.Equal((int)SDL_SCANCODE_A, Bindings.Get(p1[0], false, 0)!.Value.Code);
            Assert.Equal(InputBinding.GamepadButton(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT, 0), Bindings.Get(p1[0], true, 0)!.Value);

            game.Press(SDL_SCANCODE_E);                                    // the PLAYER 2 tab
            game.Press(SDL_SCANCODE_DOWN);
            game.Press(SDL_SCANCODE_LEFT);
            game.Press(SDL_SCANCODE_LEFT);
            game.Press(SDL_SCANCODE_RETURN);
            game.Press(SDL_SCANCODE_F5);
            Assert.Equal((int)SDL_SCANCODE_F5, Bindings.Get(Bindings.Rows(BindingTab.Player2)[0], false, 0)!.Value.Code);

            game.Press(SDL_SCANCODE_E);                                    // GENERAL: Pause's first pad cell
            game.Press(SDL_SCANCODE_RIGHT);
            game.Press(SDL_SCANCODE_RIGHT);
            game.Press(SDL_SCANCODE_RETURN);
            var left = SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT;
            SDL.SDL_JoystickSetVirtualButton(joystick, (int)left, 1);
            game.Tick();
            SDL.SDL_JoystickSetVirtualButton(joystick, (int)left, 0);
            game.Tick();
            // The last argument of GamepadButton tells the pads apart: 0 for Player 1's binding, 1
            // for Player 2's.
            var start = SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START;   // both players' Move left take Pause's button
            Assert.Equal(InputBinding.GamepadButton(start, 0), Bindings.Get(p1[0], true, 0)!.Value);
            Assert.Equal(InputBinding.GamepadButton(start, 1), Bindings.Get(Bindings.Rows(BindingTab.Player2)[0], true, 0)!.Value);
            game.Press(SDL_SCANCODE_ESCAPE);                               // saves and goes back
            Assert.IsType<TitleState>(game.CurrentState);
        }
        finally
        {
            SDL.SDL_JoystickClose(joystick);
            SDL.SDL_JoystickDetachVirtual(pad);
            game.Tick();
            game.Stop();
            // Every tab is reset so later tests start from the default bindings; the saved files
            // stay for the check below.
            foreach (var tab in Enum.GetValues<BindingTab>()) Bindings.ResetTab(tab);
        }

        foreach (string file in new[] { "controls_p1.json", "controls_p2.json", "controls_general.json" })
            Assert.True(File.Exists(Path.Combine(Bindings.Folder, file)));

        // The next start: a fresh copy of the program reads its bindings from the files.
        var next = new AssemblyLoadContext("next start", isCollectible: true);
        try
        {
            // The copy loaded in this context has its own Bindings and BindingTab types, distinct
            // from the test's, so they are reached by name and reflection and never cast.
            var bindings = next.LoadFromAssemblyPath(typeof(Bindings).Assembly.Location).GetType(typeof(Bindings).FullName!)!;
            var tab = Enum.ToObject(bindings.Assembly.GetType(typeof(BindingTab).FullName!)!, (int)BindingTab.Player2);
            var row = ((IList)bindings.GetMethod(nameof(Bindings.Rows))!.Invoke(null, [tab])!)[0];
            var cell = bindings.GetMethod(nameof(Bindings.Get))!.Invoke(null, [row, false, 0])!;
            // The cell's Code property is read by reflection because the cell's type comes from
            // the other context.
            Assert.Equal((int)SDL_SCANCODE_F5, cell.GetType().GetProperty(nameof(InputBinding.Code))!.GetValue(cell));
        }
        finally { next.Unload(); }
    }
}
