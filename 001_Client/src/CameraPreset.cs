/*
 * Holds a named camera setup of field of view, distance and two angles as a ScriptableObject
 * asset. Clone and Create build new instances through ScriptableObject.CreateInstance and fill the
 * five fields, so a copy can be changed without touching its source.
 */
using UnityEngine;

public class CameraPreset : ScriptableObject
{
    public string Name;

    public float Fov;
    public float Distance;
    public float Alfa;
    public float Beta;

    public CameraPreset(CameraPreset preset)
    {
        Name = preset.Name;
        Fov = preset.Fov;
        Distance = preset.Distance;
        Alfa = preset.Alfa;
        Beta = preset.Beta;
    }

    public CameraPreset Clone()
    {
        CameraPreset tmp = ScriptableObject.CreateInstance<CameraPreset>();
        tmp.Name = Name;
        tmp.Fov = Fov;
        tmp.Distance = Distance;
        tmp.Alfa = Alfa;
        tmp.Beta = Beta;

        return tmp;
    }

    public static CameraPreset Create(string name, float fov, float distance, float alfa, float beta)
    {
        CameraPreset tmp = ScriptableObject.CreateInstance<CameraPreset>();
        tmp.Name = name;
        tmp.Fov = fov;
        tmp.Distance = distance;
        tmp.Alfa = alfa;
        tmp.Beta = beta;

        return tmp;
    }
}
