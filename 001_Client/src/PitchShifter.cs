/*
 * Gives the AudioSource a random pitch between pitchRange.Min and pitchRange.Max, once, at Start.
 */
using PigeonCoopToolkit.Utillities;
using UnityEngine;

public class PitchShifter : MonoBehaviour
{
    public Range pitchRange;
    public AudioSource src;
    // Use this for initialization
    void Start()
    {
        src.pitch = Random.Range(pitchRange.Min, pitchRange.Max);


    }
}
