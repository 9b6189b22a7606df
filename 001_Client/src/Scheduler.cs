/*
 * Runs actions once after a delay or repeatedly at an interval against Unity game time, checked by
 * Update each frame. Records can be removed by owner object or all at once.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public partial class Scheduler
{
    private List<ScheduleRecord> scheduleItems = new List<ScheduleRecord>();

    public void Schedule(Action action, float delay)
    {
        internalSchedule(action, delay, ScheduleRecordType.Once);
    }

    public void ScheduleUpdate(Action action, float interval)
    {
        internalSchedule(action, interval, ScheduleRecordType.Repeated);
    }

    public void UnscheduleAllByTarget(object target)
    {
        int size = scheduleItems.Count;
        // The index advances only when nothing is removed, so adjacent matches are not skipped.
        for (int i = 0; i < size;)
        {
            if (scheduleItems[i].Target == target)
            {
                scheduleItems.RemoveAt(i);
                size--;
            }
            else
            {
                i++;
            }
        }
    }
    
    public void UnscheduleAll()
    {
        scheduleItems.Clear();
    }

    public void Update()
    {
        for (int i = 0; i < scheduleItems.Count;)
        {
            var item = scheduleItems[i];
            // A repeating item runs at most once per Update and its due time moves forward one
            // interval, so after a long frame it catches up over later frames; with interval 0 it
            // runs on every Update.
            if (item.Time <= Time.time)
            {
                item.Action();

                if (item.Type == ScheduleRecordType.Once)
                {
                    scheduleItems.Remove(item);
                    continue;
                }
                else
                {
                    item.Time += item.Delay;
                }
            }

            i++;
        }
    }

    private void internalSchedule(Action action, float delay, ScheduleRecordType type)
    {
        Unschedule(action, false);

        // A zero or negative delay runs the action at once; a one-shot is then not stored, while a
        // repeating action is also stored.
        if (delay <= 0)
        {
            action();
            if (type == ScheduleRecordType.Repeated)
            {
                var record = ScheduleRecord.ArgumentLess(action, delay, type);
                scheduleItems.Add(record);
            }
        }
        else
        {
            var record = ScheduleRecord.ArgumentLess(action, delay, type);
            scheduleItems.Add(record);
        }
    }
}
