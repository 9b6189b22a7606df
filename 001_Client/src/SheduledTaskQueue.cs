/*
 * Runs queued tasks one at a time in first-in, first-out order. Each Process call starts the head
 * task if needed, updates it, and removes it once done. It moves on to the next task only while
 * tasks keep finishing within the same call.
 */
using System.Collections.Generic;
using UnityEngine;
using Client.CoreLoop;

public class SheduledTaskQueue
{
	List<SheduledTask> tasks = new List<SheduledTask>();

	public SheduledTaskQueue() { }

	public void AddTask(SheduledTask task)
	{
		tasks.Add(task);
	}

	public void Process(CoreLoopStateMachine sm)
	{
		int cnt = tasks.Count;
		if(cnt == 0)
			return;

		while (tasks.Count > 0)
		{
			SheduledTask task = tasks[0];
			if (!task.IsStarted)
			{
				task.Start(sm);
			}

			if (task.IsStarted)
			{
				task.Update();
			}

			if (task.IsDone)
			{
				tasks.RemoveAt(0);
			}
			else break;
		}
	}
}
