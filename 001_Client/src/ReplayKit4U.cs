/*
 * Static facade for recording and broadcasting controls. Every query returns false, every action
 * does nothing, and the microphone setter discards its value; only Delegate holds state.
 */
using System;
using UnityEngine;

public static class ReplayKit4U
{
    public static IReplayKit4UDelegate Delegate;
    #region Broadcast Methods
    public static bool IsBroadcastingAvailable
    {
        get { return false; }
    }
    public static void PresentBroadcasting() { }

    public static void StartBroadcasting() { }

    public static void PauseBroadcasting() { }

    public static void StopBroadcasting() { }

    public static bool IsBroadcasting { get { return false; } }
    #endregion
    #region Recording Methods
    public static bool IsRunning { get { return false; } }

    public static bool IsMicrophoneEnabled { get { return false; } set { } }
    #endregion
}
