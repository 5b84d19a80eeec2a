/*
 * Central table of debug key bindings, grouped by the mode that uses them: application, gameplay,
 * free camera, emotes, thief, sniper and menus. The query methods take the same shape as Unity's
 * Input.GetKeyDown, GetKeyUp and GetKey. SnatchGameCamera reads its toggle, motion and
 * field-of-view keys through them rather than through Input directly. Bindings are compile-time
 * constants, so a change here needs every caller recompiled.
 */
using UnityEngine;

// local key map
public static class DebugKey
{
    public static bool GetKeyDown(KeyCode code, bool shifted = false)
    {
        return false;
    }

    public static bool GetKeyUp(KeyCode code)
    {
        return false;
    }

    public static bool GetKey(KeyCode code)
    {
        return false;
    }

    //////////////////////////////////////////////////////////////////////
    // application
    public const KeyCode AppPause = KeyCode.F1;
    public const KeyCode ToggleSlowMotion = KeyCode.F2;
    public const KeyCode ToggleFastForward = KeyCode.F3;
    public const KeyCode ToggleDeadlineToFPS = KeyCode.F10;

    //////////////////////////////////////////////////////////////////////
    // gameplay
    public const KeyCode GameToggleTimeFactor = KeyCode.T;
    public const KeyCode GameToggleJammer = KeyCode.Y;
    public const KeyCode GameLeaveNetworkRoom = KeyCode.Delete;
    public const KeyCode GameSendOnDebugKey = KeyCode.F5;
    public const KeyCode GameDecreaseRoundTimer = KeyCode.X;

    //////////////////////////////////////////////////////////////////////
    // photographer

    public const KeyCode SnatchGameCamera = KeyCode.Alpha8;
    public const KeyCode SnatchCameraFwd = KeyCode.Keypad8;
    public const KeyCode SnatchCameraBack = KeyCode.Keypad2;
    public const KeyCode SnatchCameraLeft = KeyCode.Keypad4;
    public const KeyCode SnatchCameraRight = KeyCode.Keypad6;
    /// <summary>
    /// Field of view changes at a fixed rate while these are held, clamped to SnatchGameCamera's
    /// limits.
    /// </summary>
    public const KeyCode SnatchCameraIncFoV = KeyCode.KeypadPlus;
    public const KeyCode SnatchCameraDecFov = KeyCode.KeypadMinus;

    // sniper & third person emotes

    public const KeyCode EmotePlayer1 = KeyCode.Alpha5;
    public const KeyCode EmotePlayer2 = KeyCode.Alpha6;
    public const KeyCode EmotePlayer3 = KeyCode.Alpha7;
    public const KeyCode EmotePlayer4 = KeyCode.Alpha8;
    public const KeyCode EmotePlayer5 = KeyCode.Alpha9;


    //////////////////////////////////////////////////////////////////////
    // thief

    // thief testing
    public const KeyCode InflictBulletOnDecoys = KeyCode.D;
    public const KeyCode MinimalHUD = KeyCode.BackQuote;

    // increments
    public const KeyCode ThiefGadget1 = KeyCode.Alpha1;
    public const KeyCode ThiefGadget2 = KeyCode.Alpha2;
    public const KeyCode ThiefGadget3 = KeyCode.Alpha3;
    public const KeyCode ThiefToExit = KeyCode.Q;
    public const KeyCode ThiefMiniMe = KeyCode.M;
    public const KeyCode ThiefStaminaBoost = KeyCode.S;
    public const KeyCode ThiefHealthBoost = KeyCode.V;
    public const KeyCode ThiefImmobiliseTeam = KeyCode.B;
    public const KeyCode ThiefKillTeam = KeyCode.K;
    public const KeyCode ThiefLobotomiseTeam = KeyCode.L;

    // inflictions
    public const KeyCode ThiefInflictCollision = KeyCode.O;
    public const KeyCode ThiefInflictBullet = KeyCode.H;
    public const KeyCode ThiefInflictBagShot = KeyCode.W;
    public const KeyCode ThiefInflictHeadshot = KeyCode.I;
    public const KeyCode ThiefInflictExplosion = KeyCode.E;
    public const KeyCode ThiefInflictUndergroundExplosion = KeyCode.U;
    public const KeyCode ThiefInflictDisguiseDamage = KeyCode.G;
    public const KeyCode ThiefInflictDisease = KeyCode.Z;
    public const KeyCode ThiefInflictBombCharge = KeyCode.C;

    // triggers
    public const KeyCode ThiefDeployDecoy = KeyCode.R;
    public const KeyCode ThiefToggleFrozen = KeyCode.Alpha0;
    public const KeyCode ThiefDodge = KeyCode.J;
    public const KeyCode ThiefTipToe = KeyCode.F;

    // abilities
    public const KeyCode ThiefPanic = KeyCode.N;
    public const KeyCode ThiefTeleportToggle = KeyCode.P;
    public const KeyCode ThiefDropTimeBombs = KeyCode.A;
    public const KeyCode ThiefTaunt = KeyCode.Space;
    public const KeyCode ThiefExit = KeyCode.X;

    //////////////////////////////////////////////////////////////////////
    // sniper

    // increments
    public const KeyCode SniperGadget1 = KeyCode.Alpha1;
    public const KeyCode SniperGadget2 = KeyCode.Alpha2;
    public const KeyCode SniperGadget3 = KeyCode.Alpha3;

    // triggers
    public const KeyCode SniperFire = KeyCode.F;
    /// <summary>
    /// Reverse, set and forward selection sit on F7, F8 and F9, with set between the other two.
    /// </summary>
    public const KeyCode SniperGadgetSelectRev = KeyCode.F7;
    public const KeyCode SniperGadgetSelectFwd = KeyCode.F9;
    public const KeyCode SniperGadgetSelectSet = KeyCode.F8;

    // addons
    public const KeyCode SniperToggleHeatVision = KeyCode.H;
    public const KeyCode SniperKillThieves = KeyCode.K;
    public const KeyCode SniperKillAThief = KeyCode.L;
    public const KeyCode SniperScreenShake = KeyCode.S;
    public const KeyCode SniperImmobiliseTeam = KeyCode.B;
    public const KeyCode SniperDeployDecoy = KeyCode.R;


    //////////////////////////////////////////////////////////////////////
    // menus
    public const KeyCode MenusFastForward = KeyCode.T;
    public const KeyCode MenusToggleDevMessages = KeyCode.D;
    public const KeyCode MenusToggleSpinner = KeyCode.S;
    public const KeyCode MenusRankUp = KeyCode.U;

}
