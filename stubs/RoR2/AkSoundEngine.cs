// Stand-in for Wwise's AkSoundEngine: keeps the RTPC values set instead of driving a sound engine.
using System.Collections.Generic;

public static class AkSoundEngine
{
    // Stand-in only: each RTPC's last value, by name.
    public static readonly Dictionary<string, float> RtpcValues = new Dictionary<string, float>();

    public static void SetRTPCValue(string name, float value)
    {
        RtpcValues[name] = value;
        UnityEngine.Debug.Log($"AkSoundEngine: RTPC {name} = {value:0.##}"); // Volume_MSX is the game music's level (0-100)
    }
}
