using System;
using System.Collections.Generic;

namespace Network.Core.Shared
{
	/// <summary>
	/// Work handed to the network's own loop: it runs on the thread that calls Service.
	/// </summary>
	public class ThreadTask
	{
		readonly Action mAction;

		public ThreadTask(Action action)
		{
			mAction = action;
		}

		public void Execute()
		{
			mAction();
		}
	}

	/// <summary>
	/// Base of a network connection: passes received remote calls to its processor and runs
	/// queued tasks from Service while started.
	/// </summary>
	public abstract class NetworkBase
	{
		IRCallProcessor mRCallProcessor;
		readonly Queue<ThreadTask> mTasks = new Queue<ThreadTask>();

		bool mStarted;

		public void SetRCallProcessor(IRCallProcessor processor)
		{
			mRCallProcessor = processor;
		}

		public virtual void Start()
		{
			mStarted = true;
		}

		public virtual void Stop()
		{
			mStarted = false;
			lock (mTasks)
			{
				mTasks.Clear();
			}
		}

		public virtual void Service()
		{
			while (mStarted)
			{
				ThreadTask task;
				lock (mTasks)
				{
					if (mTasks.Count == 0)
						break;
					task = mTasks.Dequeue();
				}
				task.Execute();
			}
		}

		protected abstract void CloseConnection();

		protected void EnqueueTask(ThreadTask task)
		{
			lock (mTasks)
			{
				mTasks.Enqueue(task);
			}
		}

		protected void OnRCall(IEndPoint endPoint, byte[] data)
		{
			if (mRCallProcessor != null)
				mRCallProcessor.ProcessRCall(endPoint, data);
			else
				Log.e("No remote call processor for {0} bytes", data != null ? data.Length : 0);
		}
	}
}
