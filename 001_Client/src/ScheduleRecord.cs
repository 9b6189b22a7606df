/*
 * One Scheduler entry: an action, its delay, a repeat type and the next due time, which is set at
 * creation to the delay plus the current game time.
 */
using System;

using UnityEngine;

public class ScheduleRecord
{
    public float Time;

    public float Delay;

    public object Target
    {
        get;
        private set;
    }

    public Action Action
    {
        get;
        private set;
    }

    public ScheduleRecordType Type
    {
        get;
        private set;
    }

    private ScheduleRecord(Action a, float delay, ScheduleRecordType type)
    {
        Delay = delay;
        Time = delay + UnityEngine.Time.time;

        // The delegate's target object lets Scheduler remove every record that belongs to one
        // owner.
        Target = a.Target;
        Action = a;
        Type = type;
    }

    public static ScheduleRecord ArgumentLess(Action a, float delay, ScheduleRecordType type)
    {
        return new ScheduleRecord(a, delay, type);
    }

    public override string ToString()
    {
        return string.Format("Target: {0} action: {1}", Target, Action);
    }
}
