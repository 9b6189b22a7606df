using System;

public partial class Scheduler
{
    /// <summary>
    /// Removes the entries of this action; with all set to false only the first one.
    /// </summary>
    public void Unschedule(Action action, bool all = true)
    {
        for (int i = 0; i < scheduleItems.Count;)
        {
            if (scheduleItems[i].Action == action)
            {
                scheduleItems.RemoveAt(i);
                if (!all)
                {
                    return;
                }
            }
            else
            {
                i++;
            }
        }
    }
}
