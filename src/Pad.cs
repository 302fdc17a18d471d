/*
 * Wraps ZInput gamepad reads behind two settings, one for casting magic and one for driving
 * windows, and stops every read after the first exception. Alt acts as a modifier layer. Compute
 * caches, once per frame, whether Alt is held and whether casting is possible, and CastPressed,
 * WindowPressed and BlockNamed all build on that cache. BlockNamed clears the game's result for
 * our buttons while that layer is on, and the Reading flag keeps the class's own reads out of it.
 * The rest turns button names into labels, with PlayStation or generic names, for hint text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr;

// Gamepad input for casting and the magic windows, read through ZInput.
public static class Pad
{
    public const string A = "JoyButtonA";
    public const string B = "JoyButtonB";
    public const string X = "JoyButtonX";
    public const string Y = "JoyButtonY";
    public const string Up = "JoyDPadUp";
    public const string Right = "JoyDPadRight";
    public const string Down = "JoyDPadDown";
    public const string Left = "JoyDPadLeft";
    public const string LB = "JoyLBumper";
    public const string RB = "JoyRBumper";
    public const string RStick = "JoyRStick";
    public const string LStick = "JoyLStick";
    public const string Alt = "JoyAltKeys";

    // Set while we read ZInput ourselves, so BlockNamed lets those reads through.
    public static bool Reading;
    /// <summary>
    /// Becomes true in Broken and is never reset, so Usable stays false from then on.
    /// </summary>
    private static bool _broken;

    // Once ZInput has failed, nothing here reads it again, so the warning is logged only once.
    public static bool Enabled => Usable && GaldrConfig.GamepadMagic != null && GaldrConfig.GamepadMagic.Value;
    public static bool CursorEnabled => Usable && GaldrConfig.GamepadCursor != null && GaldrConfig.GamepadCursor.Value;
    /// <summary>
    /// Enabled and CursorEnabled also read false rather than throwing while their config entries
    /// are null.
    /// </summary>
    private static bool Usable => !_broken && !Plugin.IsHeadless();

    // The gamepad is in use and the mouse is not.
    public static bool Exclusive
    {
        get
        {
            if (!Usable) return false;
            try { return ZInput.IsGamepadActive() && !ZInput.IsMouseActive(); }
            catch (Exception e) { Broken(e); return false; }
        }
    }

    /// <summary>
    /// Unlike Exclusive, this ignores the mouse but requires the magic setting; CastName and
    /// WindowName use it to choose between key and pad labels.
    /// </summary>
    public static bool Active
    {
        get
        {
            if (!Enabled) return false;
            try { return ZInput.IsGamepadActive(); }
            catch (Exception e) { Broken(e); return false; }
        }
    }

    private static void Broken(Exception e)
    {
        if (_broken) return;
        _broken = true;
        // Gamepad reading stops rather than disabling the mod, which keyboard magic does not depend on.
        Plugin.Log.LogWarning("Gamepad: ZInput is not readable, gamepad magic is off: " + e.Message);
    }

    public static bool Held(string name) => Enabled && Read(name, 0);
    public static bool Pressed(string name) => Enabled && Read(name, 1);
    public static bool Released(string name) => Enabled && Read(name, 2);
    // For driving a UI, which depends only on its own setting.
    public static bool UiHeld(string name) => CursorEnabled && Read(name, 0);
    public static bool UiPressed(string name) => CursorEnabled && Read(name, 1);
    public static bool UiReleased(string name) => CursorEnabled && Read(name, 2);
    // Either setting on.
    public static bool AnyHeld(string name) => (Enabled || CursorEnabled) && Read(name, 0);
    public static bool AnyPressed(string name) => (Enabled || CursorEnabled) && Read(name, 1);
    public static bool AnyReleased(string name) => (Enabled || CursorEnabled) && Read(name, 2);

    /// <summary>
    /// Sticks need only Usable, not either setting. Reading is saved and restored around the call
    /// as in Read.
    /// </summary>
    public static Vector2 Stick(bool left)
    {
        if (!Usable) return Vector2.zero;
        bool was = Reading;
        Reading = true;
        try { return left ? ZInput.GetJoyLeftStick() : ZInput.GetJoyRightStick(); }
        catch (Exception e) { Broken(e); return Vector2.zero; }
        finally { Reading = was; }
    }

    /// <summary>
    /// how selects the query: 1 is GetButtonDown, 0 is GetButton, and any other value is
    /// GetButtonUp. Reading is set for the call and restored in finally, so a BlockNamed postfix
    /// reached from these ZInput calls returns at its Reading check instead of hiding the button
    /// from us.
    /// </summary>
    private static bool Read(string name, int how)
    {
        bool was = Reading;
        Reading = true;
        try
        {
            return how switch
            {
                1 => ZInput.GetButtonDown(name),
                0 => ZInput.GetButton(name),
                _ => ZInput.GetButtonUp(name)
            };
        }
        catch (Exception e) { Broken(e); return false; }
        finally { Reading = was; }
    }

    // Per frame: several magic components read these in the same frame.
    private static int _modFrame = -1;
    private static bool _mod, _held;

    /// <summary>
    /// Only the first call in a frame does the work; later calls in that frame return the cached
    /// flags. Both flags reset to false each frame and stay false when magic is off, the player is
    /// missing or dead, a magic window or game window is open, or the player is placing a piece.
    /// _mod also needs m.Data.native to be 0 or more.
    /// </summary>
    private static void Compute()
    {
        if (_modFrame == Time.frameCount) return;
        _modFrame = Time.frameCount;
        _mod = _held = false;
        if (!Enabled) return;
        var m = MagicController.Instance;
        var p = Player.m_localPlayer;
        if (m == null || m.Data == null || p == null || p.IsDead() || m.UiOpen) return;
        // If InPlaceMode throws, the check is skipped and Compute goes on.
        try { if (p.InPlaceMode()) return; } catch { }
        // The game's own windows and ours keep the buttons for themselves.
        if (MagicController.GameUiBlocksInput() || BookWindow.IsOpen || SettingsWindow.IsOpen || SurveyWindow.IsOpen) return;
        _held = Held(Alt);
        _mod = _held && m.Data.native >= 0;
    }

    // Alt held while casting is possible.
    public static bool Modifier { get { Compute(); return _mod; } }
    // Alt held, whatever the data says.
    public static bool ModifierAny { get { Compute(); return _held; } }
    /// <summary>
    /// Y counts as a cast only while Modifier holds, and BlockNamed hides the same press from the
    /// game.
    /// </summary>
    public static bool CastPressed() => Modifier && Pressed(Y);
    // Opening the tree needs only Alt held.
    public static bool WindowPressed() => ModifierAny && !VoiceHelp.Asking && Pressed(RStick);

    /// <summary>
    /// Maps a button name to its lowercased action path. A missing or failing definition is cached
    /// as an empty string and never looked up again.
    /// </summary>
    private static readonly Dictionary<string, string> PathOf = new Dictionary<string, string>();

    private static string Path(string name)
    {
        if (PathOf.TryGetValue(name, out string p)) return p;
        p = "";
        try { var d = ZInput.instance != null ? ZInput.instance.GetButtonDef(name) : null; if (d != null) p = (d.GetActionPath(true) ?? "").ToLowerInvariant(); }
        catch { }
        PathOf[name] = p;
        return p;
    }

    // Postfix that hides our buttons from the game while Alt is held.
    public static void BlockNamed(string name, ref bool __result)
    {
        // Returns when the game already saw false, during our own reads, and for Alt itself, so
        // the game still receives the modifier.
        if (!__result || Reading || string.IsNullOrEmpty(name) || name == Alt) return;
        try
        {
            if (!ModifierAny) return;
            // Our path set is built on first use and kept. Matching by path rather than name also
            // covers other button names bound to the same input. Buttons with no path are left
            // out.
            if (_ours == null)
            {
                _ours = new HashSet<string>();
                foreach (var b in new string[] { A, X, Y, Up, Right, Down, Left, RStick })
                {
                    string pa = Path(b);
                    if (pa.Length > 0) _ours.Add(pa);
                }
                _rstick = Path(RStick);
            }
            string path = Path(name);
            if (path.Length == 0) return;
            // With Modifier on, every path in the set is hidden. With Alt held but casting
            // impossible, only the right stick is hidden, because WindowPressed needs only
            // ModifierAny. Example: D-pad up with Alt held and native at -1 still reaches the
            // game. Any exception leaves the game's result as it was.
            if (Modifier ? _ours.Contains(path) : path == _rstick) __result = false;
        }
        catch { }
    }

    private static HashSet<string> _ours;
    private static string _rstick;

    /// <summary>
    /// PS4 and PS5 pads get PlayStation labels; a throw counts as not PlayStation.
    /// </summary>
    private static bool PlayStation
    {
        get
        {
            try { var t = ZInput.ConnectedGamepadType; return t == GamepadType.PS4 || t == GamepadType.PS5; }
            catch { return false; }
        }
    }

    public static string Name(string button)
    {
        bool ps = PlayStation;
        switch (button)
        {
            case A: return ps ? Lang.T("pad.ps_cross") : "A";
            case B: return ps ? Lang.T("pad.ps_circle") : "B";
            case X: return ps ? Lang.T("pad.ps_square") : "X";
            case Y: return ps ? Lang.T("pad.ps_triangle") : "Y";
            case LB: return ps ? "L1" : "LB";
            case RB: return ps ? "R1" : "RB";
            case LStick: return Lang.T("pad.lstick");
            case Up: return Lang.T("pad.up");
            case Right: return Lang.T("pad.right");
            case Down: return Lang.T("pad.down");
            case Left: return Lang.T("pad.left");
            case RStick: return Lang.T("pad.rstick");
            // The binding's path tells whether Alt is a bumper or a trigger.
            case Alt:
                // Example: a path containing "shoulder" is labelled LB, or L1 on PlayStation; any
                // other path is labelled LT or L2.
                string p = Path(Alt);
                bool bumper = p.Contains("shoulder") || p.Contains("bumper");
                return bumper ? (ps ? "L1" : "LB") : (ps ? "L2" : "LT");
            default: return button;
        }
    }
    public static string Combo(string button) => Name(Alt) + " + " + Name(button);

    /// <summary>
    /// Without an active pad, the configured key's name is shown instead of the pad combination.
    /// </summary>
    public static string CastName()
    {
        if (!Active) return SettingsWindow.KeyName(GaldrConfig.CastKey.Value);
        return Combo(Y);
    }

    public static string WindowName()
    {
        if (!Active) return SettingsWindow.KeyName(GaldrConfig.TreeKey.Value);
        return Combo(RStick);
    }

    // What the window's buttons are, for the hint lines that name the pages' controls.
    public static string WindowScheme() => Lang.F("pad.windows", new object[] { Name(A), Name(B), Name(LB), Name(RB), Name(Y) });

    // The alt layer, for the window legend and the standing help line.
    public static string Scheme() => Lang.F("pad.scheme", new object[] { Name(Alt), Name(Y), Name(Up) + ", " + Name(Right) + ", " + Name(Down) + ", " + Name(Left), Name(X), Name(A), Name(RStick) });

    public static readonly string[] Slots = { Up, Right, Down, Left, X };
}
